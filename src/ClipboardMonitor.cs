using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>Содержимое буфера обмена: текст, картинка (PNG) или список файлов.</summary>
    internal sealed class ClipData
    {
        public string Text;
        public byte[] Png;
        public string[] Files;

        public bool IsEmpty { get { return string.IsNullOrEmpty(Text) && (Png == null || Png.Length == 0) && Files == null; } }

        /// <summary>Что-то вроде отпечатка: по нему видно, менялся ли буфер.</summary>
        internal string Signature()
        {
            if (Files != null) return "F" + string.Join("\n", Files);
            if (Png != null && Png.Length > 0) return "P" + Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Png));
            return "T" + Text;
        }
    }

    /// <summary>
    /// Следит за буфером обмена этого ПК. Changed is raised on the UI thread for local changes only:
    /// what PostWrite put there is remembered and not reported back, so two PCs never echo a copy.
    /// The clipboard is polled, which works the same with and without clipboard notifications.
    /// </summary>
    internal sealed class ClipboardMonitor
    {
        private readonly SynchronizationContext _ui;
        private readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = 500 };
        private string _last;

        public event Action<ClipData> Changed;

        /// <summary>Create on the UI thread: reads and writes are posted back to it.</summary>
        public ClipboardMonitor()
        {
            _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var now = Read();
            _last = now == null ? null : now.Signature();
            _poll.Tick += (s, e) => Check();
            _poll.Start();
        }

        private void Check()
        {
            var data = Read();
            if (data == null) return;
            string sig = data.Signature();
            if (sig == _last) return;
            _last = sig;
            if (data.IsEmpty) return;
            var h = Changed;
            if (h != null) h(data);
        }

        /// <summary>Текущее содержимое; null — буфер занят другой программой. UI thread only.</summary>
        public ClipData Read()
        {
            try
            {
                // What the Get calls give counts: under Mono the Contains calls say yes to another program's text.
                var data = new ClipData();
                var list = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null;
                var img = list == null && Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
                if (list != null)
                {
                    data.Files = new string[list.Count];
                    list.CopyTo(data.Files, 0);
                }
                else if (img != null)
                {
                    using (img)
                    using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); data.Png = ms.ToArray(); }
                }
                else if (Clipboard.ContainsText()) data.Text = Clipboard.GetText();
                return data;
            }
            catch (ExternalException) { return null; }
            // Mono: после файлов из этой программы чужой текст читается как сериализованный объект.
            catch (System.Runtime.Serialization.SerializationException) { return null; }
        }

        /// <summary>Положить в буфер данные с другого ПК; можно звать из любого потока.</summary>
        public void PostWrite(ClipData data)
        {
            if (data == null || data.IsEmpty) return;
            _ui.Post(_ =>
            {
                try
                {
                    // Remembered first, so the next poll sees no local change.
                    _last = data.Signature();
                    if (data.Files != null)
                    {
                        var list = new StringCollection();
                        list.AddRange(data.Files);
                        Clipboard.SetFileDropList(list);
                    }
                    else if (data.Png != null && data.Png.Length > 0)
                        using (var img = Image.FromStream(new MemoryStream(data.Png))) Clipboard.SetImage(img);
                    else SetText(data.Text);
                }
                catch (ExternalException) { }
            }, null);
        }

        /// <summary>
        /// Текст в буфер без формата System.String: Mono помечает его сериализуемым и потом падает,
        /// читая текст, скопированный другой программой.
        /// </summary>
        internal static void SetText(string text)
        {
            var d = new DataObject();
            d.SetData(DataFormats.UnicodeText, false, text);
            d.SetData(DataFormats.Text, false, text);
            Clipboard.SetDataObject(d, true);
        }
    }
}
