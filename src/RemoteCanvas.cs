/*
 * Keeps the latest remote frame in one bitmap and turns the user's input on the control into
 * events in that frame's pixel coordinates. ApplyFrame decodes incoming blocks and draws them into
 * the frame under a lock. It touches the control only through BeginInvoke, so it can run off the
 * UI thread. OnPaint, Snapshot and the coordinate mapping take the same lock, so none of them sees
 * a bitmap that is being replaced. Mouse, wheel and file-drop input goes through ToRemote, which
 * undoes the fit scaling that DestRect computes. A drop or button press is reported only once a
 * frame exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RaldeVia
{
    // Отрисовка удалённого экрана и сбор ввода. Изображение может быть шире окна:
    // FitToWindow вписывает его с сохранением пропорций, иначе оно рисуется 1:1.
    internal sealed class RemoteCanvas : Control
    {
        /// <summary>
        /// Raw window message codes handled in WndProc or let past the message filter in
        /// OnHandleCreated.
        /// </summary>
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_MOUSEHWHEEL = 0x020E;
        private const int WM_DROPFILES = 0x0233;
        private const int WM_COPYDATA = 0x004A;
        private const int WM_COPYGLOBALDATA = 0x0049;
        /// <summary>
        /// Action value passed to ChangeWindowMessageFilterEx to let a message through.
        /// </summary>
        private const uint MSGFLT_ALLOW = 1;

        public event Action<int, int> RemoteMouseMove;     // в координатах удалённого экрана
        /// <summary>
        /// The button number runs from 0 to 4, as mapped in SendButton.
        /// </summary>
        public event Action<int, bool, int, int> RemoteMouseButton; // кнопка, down, x, y
        public event Action<int, bool> RemoteWheel;        // дельта, горизонтальное
        public event Action RemoteSizeChanged;
        public event Action<string[], int, int> RemoteFileDrop; // файлы, x, y

        /// <summary>
        /// Guards _fb for ApplyFrame, OnPaint, Snapshot, ToLocal and ToRemote.
        /// </summary>
        private readonly object _sync = new object();
        private Bitmap _fb;   // кадр удалённого экрана, обновляется блоками
        private bool _fit = true;

        public RemoteCanvas()
        {
            // With Opaque and AllPaintingInWmPaint set, no background erase happens, so OnPaint
            // must fill every pixel itself. Selectable and TabStop let the control take keyboard
            // focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(32, 32, 36);
            TabStop = true;
        }

        public bool FitToWindow
        {
            get { return _fit; }
            set { _fit = value; Invalidate(); }
        }

        public Size RemoteSize { get { lock (_sync) return _fb == null ? Size.Empty : _fb.Size; } }

        /// <summary>
        /// Decodes every block before taking the lock, so the lock is held only while copying
        /// pixels. If one block fails to decode, the exception propagates, the copies made so far
        /// are disposed and _fb stays unchanged.
        /// </summary>
        public void ApplyFrame(int width, int height, List<ViewerSession.FrameRect> rects)
        {
            bool resized = false;
            Rectangle dirty = Rectangle.Empty;
            List<KeyValuePair<ViewerSession.FrameRect, Bitmap>> images = new List<KeyValuePair<ViewerSession.FrameRect, Bitmap>>(rects.Count);
            try
            {
                foreach (ViewerSession.FrameRect r in rects)
                {
                    // FromStream держит поток внутри Bitmap, поэтому картинка
                    // обязана быть цельной копией и освободить затем поток.
                    using (MemoryStream ms = new MemoryStream(r.Data))
                    using (Image src = Image.FromStream(ms))
                        images.Add(new KeyValuePair<ViewerSession.FrameRect, Bitmap>(r, new Bitmap(src)));
                }

                lock (_sync)
                {
                    // A size change replaces the frame with a blank bitmap. The old one is
                    // disposed inside the lock, so a concurrent paint never draws a disposed
                    // bitmap.
                    if (_fb == null || _fb.Width != width || _fb.Height != height)
                    {
                        Bitmap old = _fb;
                        _fb = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        if (old != null) old.Dispose();
                        resized = true;
                    }

                    using (Graphics g = Graphics.FromImage(_fb))
                    {
                        // SourceCopy overwrites destination pixels instead of blending them, and
                        // the 1:1 copy with NearestNeighbor adds no smoothing.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        foreach (KeyValuePair<ViewerSession.FrameRect, Bitmap> kv in images)
                        {
                            ViewerSession.FrameRect r = kv.Key;
                            Rectangle dest = new Rectangle(r.X, r.Y, r.W, r.H);
                            g.DrawImage(kv.Value, dest, 0, 0, r.W, r.H, GraphicsUnit.Pixel);
                            // Keeps one bounding box of all blocks. For example, (0,0,64,64) and
                            // (128,0,64,64) give (0,0,192,64), gap included.
                            dirty = dirty.IsEmpty ? dest : Rectangle.Union(dirty, dest);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when decoding throws, so no decoded copy leaks.
                foreach (KeyValuePair<ViewerSession.FrameRect, Bitmap> kv in images) kv.Value.Dispose();
            }

            // BeginInvoke needs a window handle. Without one the frame is still stored and shows
            // on the first paint.
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                // A new frame size changes DestRect for the whole control, so everything is
                // repainted and listeners get a chance to relayout.
                if (resized)
                {
                    if (RemoteSizeChanged != null) RemoteSizeChanged();
                    Invalidate();
                    return;
                }
                Rectangle r = ToLocal(dirty);
                // The extra 2 px covers rounding in the scaled mapping and bilinear bleed at the
                // block edges.
                r.Inflate(2, 2);
                Invalidate(r);
            }));
        }

        // Копия кадра, уменьшенная по ширине — для превью во вкладках сессий.
        public Bitmap Snapshot(int maxWidth)
        {
            // The caller owns the returned bitmap. The result is null before the first frame. For
            // example, 1920x1080 with maxWidth 320 gives 320x180. A frame narrower than maxWidth
            // keeps its width and is not enlarged, and Max keeps the height at least 1.
            lock (_sync)
            {
                if (_fb == null) return null;
                int w = Math.Min(maxWidth, _fb.Width);
                int h = Math.Max(1, _fb.Height * w / _fb.Width);
                Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(_fb, new Rectangle(0, 0, w, h));
                }
                return bmp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            lock (_sync)
            {
                // Before any frame has arrived, only a centered waiting message is drawn.
                if (_fb == null)
                {
                    g.Clear(BackColor);
                    TextRenderer.DrawText(g, "Ожидание изображения…", Font, ClientRectangle,
                        Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }

                Rectangle dest = DestRect();

                // Полосы вокруг картинки заливаются цветом фона.
                using (SolidBrush bg = new SolidBrush(BackColor))
                using (Region rest = new Region(e.ClipRectangle))
                {
                    // Only the clip area outside the image is filled, so with the Opaque style the
                    // bars get painted and the image pixels are not drawn twice.
                    rest.Exclude(dest);
                    g.FillRegion(bg, rest);
                }

                // Bilinear smooths a scaled image; NearestNeighbor keeps exact pixels at 1:1.
                bool scaling = dest.Width != _fb.Width || dest.Height != _fb.Height;
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = scaling ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                // Смещение в половину пикселя заставляет GDI+ брать пиксели по центрам.
                g.PixelOffsetMode = PixelOffsetMode.Half;

                // area is the part of the clip that lies on the image, in control pixels. The lines
                // below map it back into frame pixels.
                Rectangle area = Rectangle.Intersect(e.ClipRectangle, dest);
                if (area.IsEmpty) return;

                // dest is non-empty here, because an empty dest makes area empty and returns above.
                // For example, a 1920 frame in a 960 dest gives sx = 2, so a clip starting 100 px
                // into dest reads from frame x = 200.
                double sx = (double)_fb.Width / dest.Width;
                double sy = (double)_fb.Height / dest.Height;
                // The source rectangle in frame pixels that matches area.
                RectangleF from = new RectangleF((float)((area.X - dest.X) * sx), (float)((area.Y - dest.Y) * sy),
                                                 (float)(area.Width * sx), (float)(area.Height * sy));
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetWrapMode(WrapMode.TileFlipXY);   // без wrap крайняя строка может тянуться за край
                    g.DrawImage(_fb, area, from.X, from.Y, from.Width, from.Height, GraphicsUnit.Pixel, ia);
                }
            }
        }

        // Прямоугольник, куда вписано изображение, в координатах контрола.
        private Rectangle DestRect()
        {
            // Callers hold _sync. For example, a client of 800x600 with a 1920x1080 frame gives f
            // = min(0.4167, 0.5556) = 0.4167 and a 800x450 image at y = 75. A zero-width or
            // zero-height client gives f = 0 and an empty rectangle.
            if (_fb == null) return Rectangle.Empty;
            if (!_fit) return new Rectangle(0, 0, _fb.Width, _fb.Height);
            double f = Math.Min((double)ClientSize.Width / _fb.Width, (double)ClientSize.Height / _fb.Height);
            if (f <= 0) return Rectangle.Empty;
            int w = (int)Math.Round(_fb.Width * f), h = (int)Math.Round(_fb.Height * f);
            return new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
        }

        /// <summary>
        /// Maps a frame rectangle to control pixels for invalidation. It reads dest and the frame
        /// size under the lock, then computes outside it. Floor on the left and top and Ceiling on
        /// the right and bottom only ever grow the result. For example, with fx = 0.5, frame x 3..7
        /// becomes 1..4.
        /// </summary>
        private Rectangle ToLocal(Rectangle remote)
        {
            Rectangle dest;
            Size fb;
            lock (_sync)
            {
                if (_fb == null) return Rectangle.Empty;
                dest = DestRect();
                fb = _fb.Size;
            }
            double fx = (double)dest.Width / fb.Width, fy = (double)dest.Height / fb.Height;
            return Rectangle.FromLTRB(dest.X + (int)Math.Floor(remote.Left * fx),
                                      dest.Y + (int)Math.Floor(remote.Top * fy),
                                      dest.X + (int)Math.Ceiling(remote.Right * fx),
                                      dest.Y + (int)Math.Ceiling(remote.Bottom * fy));
        }

        /// <summary>
        /// Returns false only when there is no frame or the image rectangle is empty. Points in the
        /// side bars are clamped to the nearest edge pixel. For example, dest (0,75,800,450) with a
        /// 1920x1080 frame maps (400,300) to x = 400*1920/800 = 960, y = 225*1080/450 = 540.
        /// </summary>
        private bool ToRemote(Point p, out int x, out int y)
        {
            lock (_sync)
            {
                x = y = 0;
                if (_fb == null) return false;
                Rectangle dest = DestRect();
                if (dest.Width <= 0 || dest.Height <= 0) return false;
                x = (int)((double)(p.X - dest.X) * _fb.Width / dest.Width);
                y = (int)((double)(p.Y - dest.Y) * _fb.Height / dest.Height);
                x = Math.Max(0, Math.Min(_fb.Width - 1, x));
                y = Math.Max(0, Math.Min(_fb.Height - 1, y));
                return true;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int x, y;
            if (ToRemote(e.Location, out x, out y) && RemoteMouseMove != null) RemoteMouseMove(x, y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focusing on a press makes later key input go to this control.
            if (!Focused) Focus();
            SendButton(e, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            SendButton(e, false);
        }

        private void SendButton(MouseEventArgs e, bool down)
        {
            int btn;
            switch (e.Button)
            {
                case MouseButtons.Left: btn = 0; break;
                case MouseButtons.Right: btn = 1; break;
                case MouseButtons.Middle: btn = 2; break;
                case MouseButtons.XButton1: btn = 3; break;
                case MouseButtons.XButton2: btn = 4; break;
                // Any other button value is not forwarded.
                default: return;
            }
            int x, y;
            if (ToRemote(e.Location, out x, out y) && RemoteMouseButton != null) RemoteMouseButton(btn, down, x, y);
        }

        // Приём файлов, перетащенных из Проводника, в том числе когда процесс запущен с повышенными правами.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers the window as a drop target; WM_DROPFILES then arrives in WndProc.
            Native.DragAcceptFiles(Handle, true);
            // UIPI blocks these messages from a lower-integrity Explorer to an elevated window
            // unless the filter allows them. The filter is per window, so it is set up again each
            // time a handle is created.
            Native.ChangeWindowMessageFilterEx(Handle, WM_DROPFILES, MSGFLT_ALLOW, IntPtr.Zero);
            Native.ChangeWindowMessageFilterEx(Handle, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
            Native.ChangeWindowMessageFilterEx(Handle, WM_COPYGLOBALDATA, MSGFLT_ALLOW, IntPtr.Zero);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DROPFILES)
            {
                string[] files;
                Point pt;
                try
                {
                    // DragQueryPoint gives the drop point in client coordinates, which is what
                    // ToRemote expects. DragFinish in finally frees the drop handle even if a
                    // query throws.
                    files = Native.QueryDropFiles(m.WParam);
                    Native.DragQueryPoint(m.WParam, out pt);
                }
                finally { Native.DragFinish(m.WParam); }
                int x, y;
                if (files.Length != 0 && ToRemote(pt, out x, out y) && RemoteFileDrop != null) RemoteFileDrop(files, x, y);
                return;
            }
            if (m.Msg == WM_MOUSEWHEEL || m.Msg == WM_MOUSEHWHEEL)
            {
                // The signed wheel delta is in the high word of wParam; the short cast keeps its
                // sign. The long cast also works for a 64-bit IntPtr. For example, 0xFF880000
                // gives -120.
                int delta = (short)((long)m.WParam >> 16);
                if (RemoteWheel != null) RemoteWheel(delta, m.Msg == WM_MOUSEHWHEEL);
                // Returning without calling base keeps the wheel from scrolling a parent locally.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Every key, including Tab and the arrow keys, reaches the key events instead of dialog
        /// navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void Dispose(bool disposing)
        {
            // The frame is disposed under the lock, so no paint or ApplyFrame uses it at the same
            // time.
            if (disposing) lock (_sync) { if (_fb != null) _fb.Dispose(); _fb = null; }
            base.Dispose(disposing);
        }
    }
}
