/*
 * Keeps the connection history in memory and mirrors it to a tab-separated UTF-8 file plus one
 * JPEG thumbnail per ID. The single instance loads the file when it is first accessed. Every
 * change rewrites the whole file through Save, which then raises Changed. Remove also clears saved
 * passwords and the thumbnail for that ID. Touch evicts the oldest entries that are not favorites
 * once the list exceeds the cap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace RaldeVia
{
    // История подключений: ID, время, имя устройства. Лежит в AppData, чтобы не зависеть от места установки.
    internal sealed class RecentEntry
    {
        public string Id;
        public string Name;
        /// <summary>
        /// DateTime.MinValue marks an entry imported without a connection: it sorts last in All and
        /// FormatTime shows it as empty.
        /// </summary>
        public DateTime Last;
        public bool Favorite;          // закреплено
        public string Alias;           // заданное мной имя; если пусто — имя устройства

        /// <summary>
        /// Returns Alias when it is non-empty, otherwise Name, and an empty string when Name is
        /// null.
        /// </summary>
        public string Title
        {
            get { return string.IsNullOrEmpty(Alias) ? (Name ?? "") : Alias; }
        }
    }

    internal sealed class RecentStore
    {
        /// <summary>
        /// Only Touch enforces this cap; Import adds entries without checking it, so the count can
        /// stay above 50 until the next Touch.
        /// </summary>
        private const int MaxEntries = 50;

        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia", "recent");
        private static readonly string ListFile = Path.Combine(Dir, "recent.txt");

        private static RecentStore _instance;
        public static RecentStore Instance { get { return _instance ?? (_instance = new RecentStore()); } }

        public event Action Changed;

        private readonly List<RecentEntry> _entries = new List<RecentEntry>();
        /// <summary>
        /// Maps an ID to its decoded thumbnail, or to null when there is no file or it could not be
        /// read.
        /// </summary>
        private readonly Dictionary<string, Image> _thumbs = new Dictionary<string, Image>();

        private RecentStore()
        {
            try
            {
                if (!File.Exists(ListFile)) return;
                foreach (var line in File.ReadAllLines(ListFile, Encoding.UTF8))
                {
                    // The columns are ID, ticks, name, favorite flag and alias; Save writes them
                    // in that order.
                    var p = line.Split('\t');
                    long ticks;
                    // Lines with fewer than three columns, an invalid ID or non-numeric ticks are
                    // skipped without an error.
                    if (p.Length >= 3 && Protocol.Wire.IsValidId(p[0]) && long.TryParse(p[1], out ticks))
                        _entries.Add(new RecentEntry
                        {
                            Id = p[0],
                            Last = new DateTime(ticks, DateTimeKind.Local),
                            Name = p[2],
                            // старый файл без этих колонок читается как было: по дате, без закрепов
                            Favorite = p.Length > 3 && p[3] == "1",
                            Alias = p.Length > 4 ? p[4] : "",
                        });
                }
            }
            catch { }
        }

        // Добавляет ID, которых в истории ещё нет, без времени подключения.
        public void Import(IEnumerable<string> ids)
        {
            bool added = false;
            foreach (var raw in ids)
            {
                // Find also sees entries added earlier in this loop, so a duplicate inside ids is
                // added only once.
                if (!Protocol.Wire.IsValidId(raw) || Find(raw) != null) continue;
                _entries.Add(new RecentEntry { Id = raw, Name = "", Last = DateTime.MinValue });
                added = true;
            }
            if (added) Save();
        }
        /// <summary>
        /// Returns a sorted copy, newest first, so callers can enumerate it while the store
        /// changes.
        /// </summary>
        public IList<RecentEntry> All { get { return _entries.OrderByDescending(e => e.Last).ToList(); } }

        // Закреплённые никогда не вытесняются лимитом истории.
        public List<RecentEntry> Favorites
        {
            get { return _entries.Where(e => e.Favorite).OrderByDescending(e => e.Last).ToList(); }
        }

        public void SetFavorite(string id, bool favorite)
        {
            var e = Find(id);
            // When nothing changes, Save is not called and Changed is not raised.
            if (e == null || e.Favorite == favorite) return;
            e.Favorite = favorite;
            Save();
        }

        public void SetAlias(string id, string alias)
        {
            var e = Find(id);
            if (e == null) return;
            alias = Clean(alias).Trim();
            if (alias.Length > 64) alias = alias.Substring(0, 64);
            // Example: Name "Office" and input " Office " trim to "Office", which equals Name, so
            // an empty alias is stored and Title still shows "Office".
            if (alias == (e.Name ?? "")) alias = ""; // совпадает с именем — излишек, храним пусто
            if (alias == (e.Alias ?? "")) return;
            e.Alias = alias;
            Save();
        }

        // Табуляция и перевод строки — разделители файла, в имени их быть не должно.
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        // Поиск для подсказки ввода: по началу ID (без пробелов), по алиасу и имени.
        // Результат пересчитывается каждый раз, поэтому свежие совпадения — сверху, как задумано.
        public List<RecentEntry> Search(string text)
        {
            text = (text ?? "").Trim();
            string digits = Protocol.Wire.NormalizeId(text);
            // Also true for empty text. When it is true, names and aliases are not searched, so
            // "12" matches only IDs that start with its digits.
            bool onlyDigits = text.Replace(" ", "").All(char.IsDigit);
            // Empty text matches every entry. Title covers the alias, and the separate Name check
            // keeps matching the device name when an alias hides it.
            return All.Where(e => text.Length == 0
                || (digits.Length > 0 && e.Id.StartsWith(digits))
                || (!onlyDigits && ((e.Name ?? "").IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || e.Title.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0))).ToList();
        }

        public void Touch(string id, string name)
        {
            var e = Find(id);
            // A new entry keeps a null Name until a non-empty name arrives; Title and Save treat
            // null as empty.
            if (e == null) { e = new RecentEntry { Id = id }; _entries.Add(e); }
            if (!string.IsNullOrEmpty(name)) e.Name = Clean(name);
            e.Last = DateTime.Now;

            // вытесняются только обычные записи, самые старые первыми; закреплённые не трогаем
            while (_entries.Count > MaxEntries)
            {
                var oldest = _entries.Where(x => !x.Favorite).OrderBy(x => x.Last).FirstOrDefault();
                // If every entry is a favorite, nothing can be evicted and the list stays above
                // the cap.
                if (oldest == null) break;
                // Each Remove saves on its own and also drops the password and thumbnail; Save at
                // the end writes the final state again.
                Remove(oldest.Id);
            }
            Save();
        }

        public void Remove(string id)
        {
            _entries.RemoveAll(e => e.Id == id);
            SavedPasswords.Forget(id);
            DropThumb(id);
            // The cached image is disposed before the file is deleted, so a later GetThumbnail
            // returns null instead of a stale image.
            try { File.Delete(ThumbPath(id)); } catch { }
            Save();
        }

        public void SaveThumbnail(string id, Bitmap thumb)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                using (var p = new EncoderParameters(1))
                {
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                    thumb.Save(ThumbPath(id), Jpeg, p);
                }
                // Drops the cached image so the next GetThumbnail reads the new file.
                DropThumb(id);
            }
            catch { }
        }

        public Image GetThumbnail(string id)
        {
            Image img;
            if (_thumbs.TryGetValue(id, out img)) return img;
            try
            {
                string p = ThumbPath(id);
                // Image.FromStream needs its stream for as long as the image lives, so the bytes
                // go into a MemoryStream rather than holding the file open.
                if (File.Exists(p)) img = Image.FromStream(new MemoryStream(File.ReadAllBytes(p)));
            }
            catch { img = null; }
            _thumbs[id] = img; // и "пусто" тоже кэшируем, чтобы не дёргать диск при отрисовке
            return img;
        }

        private RecentEntry Find(string id) { return _entries.FirstOrDefault(e => e.Id == id); }
        private void DropThumb(string id)
        {
            Image img;
            if (_thumbs.TryGetValue(id, out img)) { _thumbs.Remove(id); if (img != null) img.Dispose(); }
        }
        private static string ThumbPath(string id) { return Path.Combine(Dir, id + ".jpg"); }

        private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                // Entries are written in list order, not by date; All and Favorites sort on every
                // read.
                foreach (var e in _entries)
                    sb.Append(e.Id).Append('\t').Append(e.Last.Ticks).Append('\t').Append(e.Name ?? "")
                      .Append('\t').Append(e.Favorite ? "1" : "0").Append('\t').Append(e.Alias ?? "").AppendLine();
                File.WriteAllText(ListFile, sb.ToString(), Encoding.UTF8);
            }
            catch { }
            // Changed is raised after every write attempt, even when the write threw and was
            // swallowed.
            var h = Changed;
            if (h != null) h();
        }

        public static string FormatTime(DateTime t)
        {
            if (t == DateTime.MinValue) return ""; // запись добавлена без времени подключения
            DateTime today = DateTime.Today;
            // Example: a time today at 14:05 gives "сегодня, 14:05", and a time from yesterday
            // gives "вчера, " followed by the time.
            if (t.Date == today) return "сегодня, " + t.ToString("HH:mm");
            if (t.Date == today.AddDays(-1)) return "вчера, " + t.ToString("HH:mm");
            return t.ToString("dd.MM.yyyy");
        }
    }
}
