/*
 * Captures a screen area into a 32-bit top-down DIB and keeps a copy of the previous frame in
 * unmanaged memory. Capture, CaptureFrom and CapturePlaceholder each fill the DIB in their own
 * way, then call Process. Process compares 64-pixel tiles against the previous frame, saves the
 * current frame as the new reference and encodes the changed tiles, merged into rectangles. When
 * more than half of the tiles changed, it encodes the whole screen as one block instead. Blocks
 * sent as JPEG are flagged in _lossy, and Refine re-sends them and clears the flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RaldeVia
{
    // Пиксельный захват экрана: GDI BitBlt или готовые пиксели, сравнение плиток
    // с предыдущим кадром, наружу уходят только изменившиеся блоки в PNG или JPEG.
    internal sealed class ScreenCapturer : IDisposable
    {
        /// <summary>
        /// Tiles are 64 px squares; tiles on the right and bottom edges can be smaller.
        /// </summary>
        private const int Tile = 64;
        /// <summary>
        /// Compared by area: six full tiles. A 128x192 block goes to PNG, while a 256x128 block
        /// (32768) goes to JPEG.
        /// </summary>
        private const int PngMaxArea = 24576; // блоки не больше этой площади кодируются в PNG без потерь

        /// <summary>
        /// Values written to EncodedRect.Codec.
        /// </summary>
        private const byte CodecJpeg = 1;
        private const byte CodecPng = 2;

        public readonly Rectangle Bounds;
        /// <summary>
        /// 4 bytes per pixel. 32-bit rows are always DWORD-aligned, so a row has no padding.
        /// </summary>
        private readonly int _stride;
        private readonly int _tilesX, _tilesY;

        /// <summary>
        /// The DIB stays selected into _memDC while the object lives. _bits points at its pixels,
        /// and _oldObj is selected back on Dispose.
        /// </summary>
        private readonly IntPtr _memDC, _dib, _bits, _prev, _oldObj;
        private readonly bool[] _dirty;            // плитки, пришедшие с текущим кадром
        private readonly bool[] _lossy;            // плитки, отданные с потерями
        /// <summary>
        /// The memory from AllocHGlobal is not zeroed, so the first Process skips the comparison
        /// and sends every tile.
        /// </summary>
        private bool _first = true;

        private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        public ScreenCapturer(Rectangle bounds)
        {
            Bounds = bounds;
            _stride = bounds.Width * 4;
            // Ceiling division. For example, 1920x1080 gives 30x17 tiles, and the last tile row is
            // 56 px tall.
            _tilesX = (bounds.Width + Tile - 1) / Tile;
            _tilesY = (bounds.Height + Tile - 1) / Tile;
            _dirty = new bool[_tilesX * _tilesY];
            _lossy = new bool[_tilesX * _tilesY];

            Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
            bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            bi.biWidth = bounds.Width;
            bi.biHeight = -bounds.Height;   // строки сверху вниз
            bi.biPlanes = 1;
            bi.biBitCount = 32;

            // The screen DC is needed only to create a compatible DC, so it is released at once.
            IntPtr sdc = Native.GetDC(IntPtr.Zero);
            _memDC = Native.CreateCompatibleDC(sdc);
            Native.ReleaseDC(IntPtr.Zero, sdc);
            _dib = Native.CreateDIBSection(_memDC, ref bi, 0, out _bits, IntPtr.Zero, 0);
            if (_dib == IntPtr.Zero) throw new InvalidOperationException("Не удалось создать буфер экрана");
            _oldObj = Native.SelectObject(_memDC, _dib);
            _prev = Marshal.AllocHGlobal(_stride * bounds.Height);
        }

        public int Width { get { return Bounds.Width; } }
        public int Height { get { return Bounds.Height; } }

        /// <summary>
        /// True while any JPEG-sent tile has not yet been refined.
        /// </summary>
        public bool HasLossy { get { return Array.IndexOf(_lossy, true) >= 0; } }

        // Делает кадр из пикселей рабочего стола через GDI BitBlt.
        // null — BitBlt не справился, кадра нет (выключенный экран и тому подобное).
        public List<EncodedRect> Capture(bool forceFull, int quality)
        {
            IntPtr sdc = Native.GetDC(IntPtr.Zero);
            bool ok;
            try
            {
                // CAPTUREBLT добавляется только без композиции DWM.
                int rop = Native.IsCompositionEnabled()
                    ? Native.SRCCOPY
                    : Native.SRCCOPY | Native.CAPTUREBLT;
                // Copies the Bounds area of the screen to the DIB origin.
                ok = Native.BitBlt(_memDC, 0, 0, Bounds.Width, Bounds.Height, sdc, Bounds.X, Bounds.Y, rop);
            }
            finally { Native.ReleaseDC(IntPtr.Zero, sdc); }
            if (!ok) return null;
            return Process(forceFull, quality);
        }

        // Пиксели BGRX построчно сверху вниз, без вывернутости, stride = Width * 4
        // (формат DXGI_FORMAT_B8G8R8A8_UNORM).
        public List<EncodedRect> CaptureFrom(byte[] pixels, bool forceFull, int quality)
        {
            // The pixels array must hold at least _stride * Height bytes; Marshal.Copy throws
            // otherwise.
            Marshal.Copy(pixels, 0, _bits, _stride * Bounds.Height);
            return Process(forceFull, quality);
        }

        // Кадр-заглушка с заголовком и подсказкой, когда картинку сейчас не получить.
        public List<EncodedRect> CapturePlaceholder(string title, string hint, bool forceFull, int quality)
        {
            // Рисует прямо в буфер через Bitmap поверх той же памяти.
            using (Bitmap bmp = new Bitmap(Bounds.Width, Bounds.Height, _stride, PixelFormat.Format32bppRgb, _bits))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font t = new Font("Segoe UI Semibold", Math.Max(18f, Bounds.Height / 26f), GraphicsUnit.Pixel))
            using (Font s = new Font("Segoe UI", Math.Max(13f, Bounds.Height / 42f), GraphicsUnit.Pixel))
            {
                // Font sizes scale with the height: 1080 px gives a title of about 41.5 px and a
                // hint of about 25.7 px. The title sits at the bottom of the upper half, and the
                // hint starts just below the middle.
                g.Clear(Color.FromArgb(32, 32, 36));
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far };
                RectangleF area = new RectangleF(Bounds.Width * 0.1f, 0, Bounds.Width * 0.8f, Bounds.Height / 2f);
                g.DrawString(title, t, Brushes.White, area, center);
                center.LineAlignment = StringAlignment.Near;
                area.Y = Bounds.Height / 2f + s.Height * 0.6f;
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(170, 175, 185)))
                    g.DrawString(hint, s, dim, area, center);
                center.Dispose();
            }
            return Process(forceFull, quality);
        }

        // Общий хвост пиксельного захвата: сравнение плиток, слепки, упаковка.
        private List<EncodedRect> Process(bool forceFull, int quality)
        {
            // Какие плитки изменились.
            int changed = 0;
            // When forced, the comparison is skipped and every tile counts as changed.
            bool forceTiles = forceFull || _first;
            for (int ty = 0; ty < _tilesY; ty++)
                for (int tx = 0; tx < _tilesX; tx++)
                {
                    bool dirty = forceTiles || TileChanged(tx, ty);
                    _dirty[ty * _tilesX + tx] = dirty;
                    if (dirty) changed++;
                }
            _first = false;

            List<EncodedRect> results = new List<EncodedRect>();
            // An empty list, not null, means nothing changed; in that case the reference frame is
            // left as it was.
            if (changed == 0) return results;

            // Текущий кадр становится эталоном для следующего сравнения.
            Native.CopyMemory(_prev, _bits, (UIntPtr)(uint)(_stride * Bounds.Height));

            // For example, with 510 tiles, 256 changed tiles give one full-screen block. Every
            // tile then counts as lossy.
            if (changed * 2 > _dirty.Length)
            {
                results.Add(Encode(new Rectangle(0, 0, Bounds.Width, Bounds.Height), quality, false));
                for (int i = 0; i < _lossy.Length; i++) _lossy[i] = true;
                return results;
            }

            foreach (Rectangle r in MergeTiles(_dirty))
                results.Add(Encode(r, quality, false));
            return results;
        }

        // Перекодирует все плитки, отданные с потерями, и снимает с них отметку.
        // Вызывать из того же потока, что и Capture: _lossy общий.
        public List<EncodedRect> Refine(int quality)
        {
            List<EncodedRect> results = new List<EncodedRect>();
            // refine set to true always encodes as JPEG at the given quality and clears the flags
            // of the tiles it covers.
            foreach (Rectangle r in MergeTiles(_lossy)) results.Add(Encode(r, quality, true));
            for (int i = 0; i < _lossy.Length; i++) _lossy[i] = false;
            return results;
        }

        private unsafe bool TileChanged(int tx, int ty)
        {
            int x0 = tx * Tile, y0 = ty * Tile;
            // w is in bytes. Tile rows are not contiguous in memory, so they are compared one row
            // at a time, stopping at the first row that differs.
            int w = Math.Min(Tile, Bounds.Width - x0) * 4;
            int h = Math.Min(Tile, Bounds.Height - y0);
            byte* a = (byte*)_bits + y0 * _stride + x0 * 4;
            byte* b = (byte*)_prev + y0 * _stride + x0 * 4;
            for (int row = 0; row < h; row++)
                if (Native.memcmp((IntPtr)(a + row * _stride), (IntPtr)(b + row * _stride), (UIntPtr)(uint)w) != 0) return true;
            return false;
        }

        // Объединяет изменившиеся плитки в прямоугольники: сначала полосами, потом — одинаковые полосы под друг другом.
        private List<Rectangle> MergeTiles(bool[] mask)
        {
            List<Rectangle> runs = new List<Rectangle>();
            for (int ty = 0; ty < _tilesY; ty++)
                for (int tx = 0; tx < _tilesX; )
                {
                    // Collects horizontal runs of set tiles, one row at a time.
                    if (!mask[ty * _tilesX + tx]) { tx++; continue; }
                    int start = tx;
                    while (tx < _tilesX && mask[ty * _tilesX + tx]) tx++;
                    runs.Add(new Rectangle(start, ty, tx - start, 1));
                }

            List<Rectangle> merged = new List<Rectangle>();
            foreach (Rectangle r in runs)
            {
                // A run extends an earlier rectangle only if it has the same X and width and
                // starts right below it. For example, runs tx 2..4 in rows 0 and 1 become one
                // 3x2-tile rectangle.
                int i = merged.FindIndex(m => m.X == r.X && m.Width == r.Width && m.Bottom == r.Y);
                if (i >= 0) { Rectangle m = merged[i]; merged[i] = new Rectangle(m.X, m.Y, m.Width, m.Height + 1); }
                else merged.Add(r);
            }

            // Из координат плиток — в пиксели, с обрезкой по края экрана.
            List<Rectangle> result = new List<Rectangle>(merged.Count);
            foreach (Rectangle r in merged)
            {
                int x = r.X * Tile, y = r.Y * Tile;
                // Converts tiles to pixels and clips the result at the right and bottom edges.
                result.Add(new Rectangle(x, y, Math.Min(r.Width * Tile, Bounds.Width - x), Math.Min(r.Height * Tile, Bounds.Height - y)));
            }
            return result;
        }

        // refine: повторная отдача плитки, после которой она больше не считается отданной с потерями.
        private EncodedRect Encode(Rectangle r, int quality, bool refine)
        {
            // For example, a 64x64 block (4096) goes to PNG, and a full 1920x1080 screen goes to
            // JPEG.
            bool lossless = !refine && r.Width * r.Height <= PngMaxArea;
            // The Bitmap views the DIB memory in place through the full stride, so no copy is made
            // before saving. Format32bppRgb ignores the fourth byte.
            IntPtr p = _bits + r.Y * _stride + r.X * 4;
            using (Bitmap bmp = new Bitmap(r.Width, r.Height, _stride, PixelFormat.Format32bppRgb, p))
            using (MemoryStream ms = new MemoryStream())
            {
                if (lossless) bmp.Save(ms, ImageFormat.Png);
                else
                {
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                        bmp.Save(ms, JpegCodec, ep);
                    }
                }
                // A PNG block clears the lossy flag, a JPEG block sets it, and a refine pass
                // always clears it.
                MarkLossy(r, !lossless && !refine);
                return new EncodedRect { X = r.X, Y = r.Y, W = r.Width, H = r.Height, Codec = lossless ? CodecPng : CodecJpeg, Data = ms.ToArray() };
            }
        }

        private void MarkLossy(Rectangle r, bool lossy)
        {
            // Covers every tile the pixel rectangle touches. Rectangles from MergeTiles start on
            // tile boundaries.
            for (int ty = r.Y / Tile; ty * Tile < r.Bottom; ty++)
                for (int tx = r.X / Tile; tx * Tile < r.Right; tx++)
                    _lossy[ty * _tilesX + tx] = lossy;
        }

        public void Dispose()
        {
            // The original object is selected back first, because GDI must not delete a bitmap
            // that is still selected into a DC.
            Native.SelectObject(_memDC, _oldObj);
            Native.DeleteObject(_dib);
            Native.DeleteDC(_memDC);
            Marshal.FreeHGlobal(_prev);
        }
    }
}
