/*
 * Three owner-drawn controls paint themselves with Theme colors and fonts: a header band docked to
 * the top, a progress bar, and a group box reduced to a heading with a rule. Each enables user
 * painting with double buffering and redraw on resize, so OnPaint repaints the whole surface each
 * time. The header scales its geometry by the graphics DPI relative to 96. The bar's marquee mode
 * depends on a timer that repaints it every 40 ms once its window handle exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaltaLia {
/// <summary>공용 컨트롤 3종 — 머리띠.</summary>
internal sealed class HgHeader : Control {
  readonly string _title;
  /// <summary>
  /// Compact mode uses a smaller notch and title font, truncates the title with an ellipsis, and
  /// skips the seal.
  /// </summary>
  readonly bool _compact;

  public HgHeader(string title) : this(title, false) { }
  public HgHeader(string title, bool compact) {
    _title = title;
    _compact = compact;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Dock = DockStyle.Top;
    TabStop = false;
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    // At 144 DPI this is 1.5, so the 8-unit bottom margin becomes 12 pixels.
    float dpi = g.DpiX / 96f;
    int w = Width;
    float bandH = Height - 8 * dpi;                               // 아래 여백 뺀 안쪽 높이
    // Floors keep the stripes at least 2 and 1 pixels tall at low DPI.
    float accentH = Math.Max(2f, 2.5f * dpi);
    float gold = Math.Max(1f, 1f * dpi);
    g.Clear(Theme.Paper);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    using (var px = new SolidBrush(Theme.Ink))
      g.FillRectangle(px, 0, 0, w, bandH);                        // 잉크 줄
    using (var ac = new SolidBrush(Theme.Accent))
      g.FillRectangle(ac, 0, bandH, w, accentH);                  // 주사 강조선
    using (var gd = new SolidBrush(Theme.Gold))
      g.FillRectangle(gd, 0, bandH + accentH, w, gold);           // 금 강조선

    float notchW = (_compact ? 22 : 30) * dpi, notchGap = (_compact ? 3 : 4) * dpi, lean = (_compact ? 14 : 26) * dpi;
    float right = w - 18 * dpi;
    // Draws a right-leaning parallelogram whose top runs from x1 to x2 and whose bottom is shifted
    // right by lean; grow widens both sides. At dpi 1 with width 400 (not compact): right = 382,
    // and the top spans 326..356.
    Action<float, Brush> drawNotch = (grow, br) => {
      float x1 = right - notchW - lean - grow, x2 = right - lean + grow;
      g.FillPolygon(br, new[] { new PointF(x1, 0), new PointF(x2, 0), new PointF(x2 + lean, bandH), new PointF(x1 + lean, bandH) });
    };
    // The widened accent shape goes first and the paper shape is painted over it, leaving an
    // accent rim notchGap wide on each side.
    using (var ac = new SolidBrush(Theme.Accent)) drawNotch(notchGap, ac);   // 주사 V자갈피
    using (var pp = new SolidBrush(Theme.Paper)) drawNotch(0, pp);           // 한지 V자갈피

    float textX = 20 * dpi;
    using (Font tf = Theme.TitleFont(_compact ? 16 : 22f)) {
      string text = _title;
      SizeF sz = Theme.MeasureTitle(g, text, tf);
      if (_compact) {
        // Stops the title 14 pixels short of the widened notch's top-left corner.
        float maxW = right - notchW - lean - notchGap - 14 * dpi - textX;    // 갈피에 안 닿게
        // Trims one character at a time, measuring with the ellipsis attached. At least one
        // character is always kept, so a very narrow header can still overflow.
        while (sz.Width > maxW && text.Length > 1) { text = text.Substring(0, text.Length - 1); sz = Theme.MeasureTitle(g, text + "…", tf); }
        if (text.Length < _title.Length) text += "…";
      }
      // Final width drives vertical centering and the seal's position.
      sz = Theme.MeasureTitle(g, text, tf);
      Theme.DrawTitle(g, text, tf, Theme.Paper, textX, (bandH - sz.Height) / 2f);
      if (_compact) return;                                       // 작은 머리띠 — 도장 생략
      // 도장 — 붉은 네모에 세로 2자.
      float sealW = 26 * dpi, sealH = 40 * dpi;
      RectangleF seal = new RectangleF(textX + sz.Width + 12 * dpi, (bandH - sealH) / 2, sealW, sealH);
      using (var red = new SolidBrush(Theme.Accent)) g.FillRectangle(red, seal);
      using (var line = new Pen(Theme.Gold, Math.Max(1f, dpi))) g.DrawRectangle(line, seal.X, seal.Y, seal.Width, seal.Height);
      using (Font sf = TitleFontSmall()) {
        SizeF cs = Theme.MeasureTitle(g, "例", sf);
        // Both glyphs are centered in their own half of the seal using the first glyph's width.
        Theme.DrawTitle(g, "例", sf, Theme.Paper, seal.X + (sealW - cs.Width) / 2, seal.Y + (sealH / 2 - cs.Height) / 2);
        Theme.DrawTitle(g, "印", sf, Theme.Paper, seal.X + (sealW - cs.Width) / 2, seal.Y + sealH / 2 + (sealH / 2 - cs.Height) / 2);
      }
    }
  }
  /// <summary>
  /// Returns a new Font on each call; the caller disposes it.
  /// </summary>
  static Font TitleFontSmall() { return new Font("맑은 고딕", 10.5f, FontStyle.Bold); }
}

/// <summary>진행 막대 — 붉은 채움.</summary>
internal sealed class HgBar : Control {
  int _value;
  int _max = 100;
  ProgressBarStyle _style = ProgressBarStyle.Continuous;
  /// <summary>
  /// Ticks repaint only in marquee mode.
  /// </summary>
  readonly Timer _t = new Timer { Interval = 40 };

  public HgBar() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    TabStop = false;
    _t.Tick += (s, e) => { if (_style == ProgressBarStyle.Marquee) Invalidate(); };
  }
  public int Value { get { return _value; } set { _value = Math.Max(0, Math.Min(_max, value)); Invalidate(); } }
  /// <summary>
  /// A floor of 1 keeps the fill division in OnPaint off zero.
  /// </summary>
  public int Maximum { get { return _max; } set { _max = Math.Max(1, value); Invalidate(); } }
  public ProgressBarStyle Style {
    get { return _style; }
    // Starting waits for a handle; OnHandleCreated starts the timer later if needed.
    set { _style = value; if (value == ProgressBarStyle.Marquee && IsHandleCreated) _t.Start(); else _t.Stop(); Invalidate(); }
  }
  protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (_style == ProgressBarStyle.Marquee) _t.Start(); }
  protected override void Dispose(bool disposing) { if (disposing) _t.Dispose(); base.Dispose(disposing); }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(Theme.Paper);
    // Fill area sits one pixel inside the border drawn at the end.
    Rectangle rc = new Rectangle(1, 1, Width - 3, Height - 3);
    using (var br = new SolidBrush(Theme.Accent)) {
      if (_style == ProgressBarStyle.Marquee) {
        int seg = Math.Max(20, rc.Width / 4);
        // Moves one pixel per 5 ms and wraps every width+seg pixels, starting at -seg so it slides
        // in from the left. Width 200 gives seg 50 and a 250-pixel cycle of 1250 ms.
        int x = (int)((Environment.TickCount / 5L) % (rc.Width + seg)) - seg;
        Rectangle shown = Rectangle.Intersect(new Rectangle(rc.X + x, rc.Y, seg, rc.Height), rc);
        if (shown.Width > 0) g.FillRectangle(br, shown);
      } else if (_value > 0) {
        // Long arithmetic avoids overflow; width 200, value 30, max 100 gives 60 pixels.
        g.FillRectangle(br, rc.X, rc.Y, (int)((long)rc.Width * _value / _max), rc.Height);
      }
    }
    using (var pen = new Pen(Theme.Line)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
  }
}

internal sealed class HgGroup : GroupBox {
  /// <summary>
  /// No frame is drawn, only the heading and a rule.
  /// </summary>
  public HgGroup() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(Theme.Paper);
    Size t = TextRenderer.MeasureText(g, Text, Theme.Bold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    TextRenderer.DrawText(g, Text, Theme.Bold, new Point(0, 0), Theme.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    // Rule starts 8 pixels past the heading at its mid-height.
    using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, t.Width + 8, t.Height / 2, Width - 1, t.Height / 2);
  }
}

}  // namespace GaltaLia
