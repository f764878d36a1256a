/*
 * Draws a clickable list of saved computers, each row showing the formatted id, the title and a
 * favourite star, with a 16:9 thumbnail and last-use time in the full layout. Clicks are resolved
 * per row from the mouse Y and the star and name rectangles: the star toggles the favourite in
 * RecentStore, other areas raise Chosen. In the compact layout a click on the name waits one
 * double-click interval so a double click can open an inline editor instead, and the rename is
 * committed to RecentStore when the editor closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RaldeVia.Protocol;

namespace RaldeVia {
  // Список сохранённых компьютеров: с эскизом, именем (псевдонимом) и закладкой-избранным.
  // Щелчок — подключиться, двойной щелчок по имени — переименовать,
  // щелчок по звезде — отметить/снять избранное. В компактном варианте строка
  // однострочная: без эскиза и без времени.
  internal sealed class SuggestList : Control {
    /// <summary>
    /// Raised with the clicked entry; subscribers decide what choosing a computer means.
    /// </summary>
    public event Action<RecentEntry> Chosen;

    public SuggestList() : this(false) { }

    public SuggestList(bool compact) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
               ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      _compact = compact;
      _idFont = new Font("Segoe UI Semibold", compact ? 10F : 11F);
      BackColor = Theme.Card;
      Font = Theme.Base;
      Cursor = Cursors.Hand;
      // The delay equals the system double-click time, so a second click on the name always
      // arrives before the pending choice fires.
      _clickDelay.Interval = SystemInformation.DoubleClickTime;
      // Fires once per pending click: the timer stops itself and clears the pending entry before
      // raising Chosen, so one click never chooses twice.
      _clickDelay.Tick += (s, e) => {
        _clickDelay.Stop();
        var p = _clickPending; _clickPending = null;
        if (p != null && Chosen != null) Chosen(p);
      };
      if (compact) new ToolTip().SetToolTip(this,
        "Щелчок — подключиться, двойной щелчок по имени — переименовать");
    }

    private List<RecentEntry> _items = new List<RecentEntry>();
    /// <summary>
    /// Row index under the mouse, or -1 when the pointer is outside every row.
    /// </summary>
    private int _hover = -1;
    private int _selected = -1;
    private bool _hoverStar;
    private readonly bool _compact;
    private readonly Font _idFont;
    private RecentEntry _clickPending;            // одиночный щелчок (ждём таймер)
    private SuggestTextBox _editor;               // встроенное переименование на месте
    private string _editingId;
    private OutsideClick _outside;
    /// <summary>
    /// Set when a click on this list closes the editor, so the mouse-up that follows is ignored.
    /// </summary>
    private bool _swallowUp;
    private readonly Timer _clickDelay = new Timer();

    /// <summary>
    /// Row height in scaled pixels; every hit test divides Y by it and every rectangle is laid out
    /// from it.
    /// </summary>
    private int RowHeight { get { return Theme.Px(_compact ? 34 : 74); } }

    private Rectangle StarRect(int i) {
      int s = Theme.Px(28);
      // The star is a square near the right edge, centred vertically in row i.
      return new Rectangle(Width - s - Theme.Px(4), i * RowHeight + (RowHeight - s) / 2, s, s);
    }

    // Область имени (от id до звезды) — на ней работает щелчок и переименование.
    private Rectangle NameRect(int i) {
      string idText = Protocol.Wire.FormatId(_items[i].Id);
      // The name area starts just after the measured width of the id text, so its left edge
      // changes with the id.
      int left = Theme.Px(8) + TextRenderer.MeasureText(idText, _idFont).Width + Theme.Px(4);
      return new Rectangle(left, i * RowHeight, StarRect(i).Left - Theme.Px(4) - left, RowHeight);
    }

    public int PreferredHeight {
      // At least one row high, so an empty list still takes up a row of space.
      get { return Math.Max(1, _items.Count) * RowHeight; }
    }

    public RecentEntry Selected {
      get { return _selected >= 0 && _selected < _items.Count ? _items[_selected] : null; }
    }

    public void SetItems(List<RecentEntry> items) {
      // Selection is kept by Id, not by index: if the selected entry moves or disappears in the
      // new list, FindIndex follows it or gives -1.
      string keep = Selected != null ? Selected.Id : null;
      _items = items;
      _selected = keep == null ? -1 : _items.FindIndex(i => i.Id == keep);
      _hover = -1;
      Invalidate();
    }

    public void MoveSelection(int delta) {
      if (_items.Count == 0) return;
      // Wraps around both ends: with 5 items, moving -1 from index 0 gives (0 - 1 + 5) % 5 = 4;
      // with nothing selected, a positive delta selects the first item and a negative one the
      // last.
      _selected = _selected < 0 ? (delta > 0 ? 0 : _items.Count - 1)
                                : (_selected + delta + _items.Count) % _items.Count;
      Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      int i = e.Y / RowHeight;
      if (i >= _items.Count) i = -1;
      bool star = i >= 0 && StarRect(i).Contains(e.Location);
      // Repaints only when the hovered row or the star-hover state actually changes, not on every
      // mouse move.
      if (i != _hover || star != _hoverStar) { _hover = i; _hoverStar = star; Invalidate(); }
      base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
      _hover = -1; _hoverStar = false; Invalidate();
      base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      int i = e.Y / RowHeight;
      // Щелчок, закрывший редактор строки, выбора не делает.
      if (_swallowUp) { _swallowUp = false; return; }
      // While the editor is open, clicks on rows do nothing.
      if (_editor != null || e.Button != MouseButtons.Left || i < 0 || i >= _items.Count) return;
      var item = _items[i];
      if (StarRect(i).Contains(e.Location)) {
        RecentStore.Instance.SetFavorite(item.Id, !item.Favorite);
        Invalidate();
        return;
      }
      if (_compact && NameRect(i).Contains(e.Location)) {
        // Одиночный щелчок по имени подключает не сразу: ждём, не станет ли он началом двойного
        // (переименования). Остальные области строки работают без задержки.
        _clickPending = item; _clickDelay.Stop(); _clickDelay.Start();
        return;
      }
      if (Chosen != null) Chosen(item);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
      base.OnMouseDoubleClick(e);
      int i = e.Y / RowHeight;
      if (!_compact || e.Button != MouseButtons.Left || i < 0 || i >= _items.Count) return;
      if (!NameRect(i).Contains(e.Location)) return;
      // Cancels the pending single click so a double click never connects.
      _clickDelay.Stop(); _clickPending = null; // двойной щелчок — переименование, не подключение
      BeginRename(i);
    }

    private void BeginRename(int i) {
      var item = _items[i];
      var r = NameRect(i);
      _editingId = item.Id;
      _editor = new SuggestTextBox {
        Font = Font, Text = item.Title, BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.Card, ForeColor = Theme.Text,
        CaptureKey = k => k == Keys.Return || k == Keys.Escape
      };
      // The editor is placed over the name area and centred vertically in the row.
      _editor.Bounds = new Rectangle(r.X, r.Y + (r.Height - _editor.PreferredHeight) / 2,
                                     r.Width, _editor.PreferredHeight);
      _editor.KeyDown += (s, e) => {
        if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Escape) return;
        e.Handled = e.SuppressKeyPress = true;
        EndRename(e.KeyCode == Keys.Return);
      };
      // Losing focus commits the rename, the same as pressing Return.
      _editor.LostFocus += (s, e) => EndRename(true);
      // Created once and then only switched on and off; a click outside the editor commits the
      // rename, and when that click lands on this list the following mouse-up is swallowed.
      if (_outside == null) _outside = new OutsideClick(this, c => c == _editor,
        c => { if (c == this) _swallowUp = true; EndRename(true); });
      _outside.Enabled = true;
      Controls.Add(_editor);
      _editor.Focus();
      _editor.SelectAll();
    }

    private void EndRename(bool save) {
      var ed = _editor;
      if (ed == null) return;
      // Clearing the field first makes repeated calls return early, since removing the editor can
      // raise LostFocus and call this method again.
      _editor = null;
      _outside.Enabled = false;
      Controls.Remove(ed);
      // Disposal is posted for later because this may run inside one of the editor's own event
      // handlers.
      BeginInvoke(new Action(ed.Dispose));
      // The removed editor still holds its text, so the alias is saved after the control is taken
      // off the list.
      if (save) RecentStore.Instance.SetAlias(_editingId, ed.Text);
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.Clear(Theme.Card);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      int rowH = RowHeight;
      int pad = Theme.Px(8);
      int thumbH = rowH - pad * 2;
      // Thumbnails fill the row height less padding at a 16:9 ratio: a 58 px high box is 58 * 16 /
      // 9 = 103 px wide.
      int thumbW = thumbH * 16 / 9;
      for (int i = 0; i < _items.Count; i++) {
        var item = _items[i];
        var row = new Rectangle(0, i * rowH, Width, rowH);
        if (i == _selected || i == _hover) {
          using (var b = new SolidBrush(i == _selected ? Theme.AccentSoft : Theme.Hover))
            g.FillRectangle(b, row);
        }
        var star = StarRect(i);
        DrawStar(g, star, item.Favorite, i == _hover && _hoverStar);
        if (_compact) {
          // Без эскиза и без второй строки.
          string idText = Protocol.Wire.FormatId(item.Id);
          int idW = TextRenderer.MeasureText(idText, _idFont).Width;
          var idRect = new Rectangle(pad, row.Y, idW, rowH);
          TextRenderer.DrawText(g, idText, _idFont, idRect, Theme.Text, TextFormatFlags.VerticalCenter);
          var nameRect = new Rectangle(idRect.Right + Theme.Px(4), row.Y, star.Left - idRect.Right - Theme.Px(8), rowH);
          TextRenderer.DrawText(g, item.Title, Font, nameRect, Theme.TextMuted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
          if (i < _items.Count - 1)
            using (var pen = new Pen(Theme.Border))
              g.DrawLine(pen, pad, row.Bottom - 1, Width - pad, row.Bottom - 1);
          continue;
        }
        var box = new Rectangle(pad, row.Y + pad, thumbW, thumbH);
        var img = RecentStore.Instance.GetThumbnail(item.Id);
        using (var path = Theme.Rounded(box, Theme.Px(4))) {
          if (img != null) {
            var gs = g.Save();
            g.SetClip(path);
            // Fit may return a rectangle larger than the box; the rounded clip path trims the
            // overflow.
            g.DrawImage(img, Fit(img.Size, box));
            g.Restore(gs);
          } else {
            using (var b = new SolidBrush(Theme.Background)) g.FillPath(b, path);
            TextRenderer.DrawText(g, "нет снимка", Font,
              box, Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
          }
          using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
        }
        int left = box.Right + Theme.Px(12);
        int textW = star.Left - left - Theme.Px(4);
        int lineH = TextRenderer.MeasureText("Ag", Font).Height;
        int idH = TextRenderer.MeasureText("0", _idFont).Height;
        // The id line and two text lines are centred together within the row height.
        int y = row.Y + (rowH - idH - lineH * 2) / 2;
        TextRenderer.DrawText(g, Protocol.Wire.FormatId(item.Id), _idFont, new Rectangle(left, y, textW, idH), Theme.Text, TextFormatFlags.EndEllipsis);
        // An empty title is drawn as a dash so the row keeps its three-line layout.
        TextRenderer.DrawText(g, item.Title.Length == 0 ? "—" : item.Title, Font,
          new Rectangle(left, y + idH, textW, lineH), Theme.Text, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, RecentStore.FormatTime(item.Last), Font,
          new Rectangle(left, y + idH + lineH, textW, lineH), Theme.TextMuted, TextFormatFlags.EndEllipsis);
        if (i < _items.Count - 1)
          using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, pad, row.Bottom - 1, Width - pad, row.Bottom - 1);
      }
    }

    private static void DrawStar(Graphics g, Rectangle box, bool on, bool hot) {
      if (hot) using (var b = new SolidBrush(Theme.Pressed)) g.FillEllipse(b, box);
      float cx = box.X + box.Width / 2f;
      // The centre is moved down by 3% of the box height.
      float cy = box.Y + box.Height / 2f + box.Height * 0.03f;
      float outer = box.Width * 0.3f, inner = outer * 0.45f;
      var pts = new PointF[10];
      for (int k = 0; k < 10; k++) {
        // Ten points alternate between outer and inner radius, 36 degrees apart, starting straight
        // up at -90 degrees, which yields a five-pointed star.
        double a = -Math.PI / 2 + k * Math.PI / 5;
        float rr = k % 2 == 0 ? outer : inner;
        pts[k] = new PointF(cx + (float)(Math.Cos(a) * rr), cy + (float)(Math.Sin(a) * rr));
      }
      if (on) {
        using (var b = new SolidBrush(Theme.Accent)) g.FillPolygon(b, pts);
      } else {
        using (var pen = new Pen(hot ? Theme.Text : Theme.TextMuted, 1.3f * Theme.Factor) { LineJoin = LineJoin.Round })
          g.DrawPolygon(pen, pts);
      }
    }

    private static Rectangle Fit(Size img, Rectangle box) {
      // Scales to cover the box, not fit inside it: a 400x100 image in a 100x50 box gets k =
      // max(0.25, 0.5) = 0.5, giving 200x50 at x offset -50, centred.
      double k = Math.Max((double)box.Width / img.Width, (double)box.Height / img.Height);
      int w = (int)(img.Width * k), h = (int)(img.Height * k);
      return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
    }

    protected override void Dispose(bool disposing) {
      // Switching the outside-click watcher off here stops it from calling back into a disposed
      // list.
      if (disposing) { _idFont.Dispose(); _clickDelay.Dispose(); if (_outside != null) _outside.Enabled = false; }
      base.Dispose(disposing);
    }
  }
}
