using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RaldeVia;

// QR-код окна RaldeVia: ID и пароль одной строкой, чтобы оператор мог подключиться по фото.
internal static class QrCode
{
    private const string Prefix = "RV";

    /// <summary>
    /// "RV" + ID + ":" + password, upper case, so it stays within QR alphanumeric version 1 (20
    /// characters): with nine digits and an eight-character password that is exactly 20.
    /// </summary>
    public static string Payload(string id, string password) => (Prefix + id + ":" + password).ToUpperInvariant();

    public static bool[,] Modules(string payload) => QrCodec.Encode(payload);

    /// <summary>Картинка из буфера обмена; читать только в потоке интерфейса.</summary>
    public static Clip Grab()
    {
        Image? picture = null;
        try { if (Clipboard.ContainsImage()) picture = Clipboard.GetImage(); }
        catch (ExternalException) { }
        return new Clip(picture as Bitmap ?? (picture is null ? null : new Bitmap(picture)));
    }

    /// <summary>Ищет QR-код RaldeVia на картинке; null — не найден или чужой.</summary>
    public static Found? Recognize(Clip clip)
    {
        if (clip.Picture is null) return null;
        var bmp = clip.Picture;
        int w = bmp.Width, h = bmp.Height;
        var gray = new byte[w * h];
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                // Luma from BGRA; transparent pixels count as white paper.
                for (int x = 0; x < w; x++)
                    gray[y * w + x] = row[x * 4 + 3] < 128 ? (byte)255
                        : (byte)((row[x * 4 + 2] * 77 + row[x * 4 + 1] * 150 + row[x * 4] * 29) >> 8);
            }
        }
        finally { bmp.UnlockBits(data); }
        var text = QrCodec.Decode(gray, w, h);
        if (text is null || !text.StartsWith(Prefix)) return null;
        var parts = text.Substring(Prefix.Length).Split(':');
        if (parts.Length != 2 || !Protocol.Wire.IsValidId(parts[0])) return null;
        return new Found { Id = parts[0], Password = parts[1].Length > 0 ? parts[1] : null };
    }

    internal sealed class Clip
    {
        public readonly Bitmap? Picture;
        public Clip(Bitmap? picture) { Picture = picture; }
        public bool Empty => Picture is null;
    }

    internal sealed class Found
    {
        public string Id = "";
        public string? Password;
    }
}
