using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 창들이 함께 쓰는 색·글꼴·단추·머리띠. 한지(Paper) 바탕에 먹(Ink) 글씨, 주사(Accent)와 금(Gold) 강조.
     */
    static class Theme
    {
        public static readonly Color Paper = Color.FromArgb(250, 246, 238);
        public static readonly Color Ink = Color.FromArgb(34, 31, 28);
        public static readonly Color Accent = Color.FromArgb(200, 59, 40);
        public static readonly Color Gold = Color.FromArgb(190, 150, 70);
        public static readonly Color Muted = Color.FromArgb(110, 102, 92);
        public static readonly Color Line = Color.FromArgb(214, 204, 188);

        /// <summary>
        /// The first of these that is installed: Windows has 맑은 고딕, Debian's fonts-nanum has
        /// NanumGothic. With neither, the system's own UI font draws what it can.
        /// </summary>
        public static readonly string Family = PickFamily("맑은 고딕", "Malgun Gothic", "NanumGothic");

        public static readonly Font Regular = new Font(Family, 9f);
        public static readonly Font Bold = new Font(Family, 9f, FontStyle.Bold);

        static string PickFamily(params string[] names)
        {
            var have = FontFamily.Families.Select(f => f.Name).ToList();
            foreach (string n in names)
            {
                if (have.Contains(n)) { return n; }
            }
            return SystemFonts.MessageBoxFont.FontFamily.Name;
        }

        /// <summary>
        /// Paper, ink and the UI font. Positions in the window files are designed at 96 DPI, and
        /// WinForms scales them by the screen's DPI (see Factor).
        /// </summary>
        public static void Apply(Form f)
        {
            f.Font = Regular;
            f.BackColor = Paper;
            f.ForeColor = Ink;
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// A flat button that grows to its text; an accent button is filled vermilion and the
        /// others are outlined. 100 × 32 is the least, so short labels still line up.
        /// </summary>
        public static Button Btn(string text, bool accent)
        {
            var b = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(100, 32),
                Padding = new Padding(8, 0, 8, 0),
                BackColor = accent ? Accent : Paper,
                ForeColor = accent ? Paper : Ink,
                Font = accent ? Bold : Regular,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            b.FlatAppearance.BorderColor = accent ? Accent : Line;
            return b;
        }

        /// <summary>
        /// Puts the ink band of the given height on top and pushes every control already on the
        /// form down by <paramref name="shift"/>, growing the window by as much. The window files
        /// are laid out as if the band were not there: MainForm's first label at y 46 with shift
        /// 40 ends at 86, 16 below a band of 70; InstallAskForm's title at 16 with shift 70 ends
        /// at the same 86.
        /// </summary>
        public static HgHeader Header(Form f, string title, int height, int shift)
        {
            var h = new HgHeader(title) { Height = height, Tag = shift };
            Shift(f, shift);
            f.Controls.Add(h);
            return h;
        }

        /// <summary>
        /// Moves every control but the band down by dy and makes the window as much taller; a
        /// negative dy moves them back up.
        /// </summary>
        static void Shift(Form f, int dy)
        {
            foreach (Control c in f.Controls)
            {
                if (!(c is HgHeader)) { c.Top += dy; }
            }
            f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + dy);
        }

        /// <summary>
        /// Runs a window's own layout once the window is loaded, when the DPI and so the font
        /// scale are known. The controls in <paramref name="sized"/> first take the size their
        /// text needs, because the layout reads their Right and Bottom. The layout is written in
        /// the same numbers as the constructor, as if there were no band: the band's shift is
        /// taken off before it and put back after, so with shift 40 at scale 1.25 a control the
        /// layout puts at 380 ends at 430.
        /// </summary>
        public static void Place(Form f, Action layout, Control[] sized)
        {
            f.Load += (s, e) =>
            {
                foreach (Control c in sized)
                {
                    Size p = c.GetPreferredSize(Size.Empty);
                    c.Size = new Size(Math.Max(c.Width, p.Width), Math.Max(c.Height, p.Height));
                }
                HgHeader h = f.Controls.OfType<HgHeader>().FirstOrDefault();
                int shift = h == null ? 0 : (int)((int)h.Tag * Factor(f));
                Shift(f, -shift);
                layout();
                Shift(f, shift);
            };
        }

        /// <summary>
        /// How much larger than designed the window's text is drawn: the screen's DPI over 96,
        /// e.g. 1.25 at 120 DPI. It is the same factor WinForms scales the positions by.
        /// </summary>
        public static float Factor(Form f)
        {
            using (Graphics g = f.CreateGraphics())
            {
                return g.DpiY / 96f;
            }
        }

        /// <summary>A bold title font of the given size; the caller disposes it.</summary>
        public static Font TitleFont(float size)
        {
            return new Font(Family, size, FontStyle.Bold);
        }

        /// <summary>
        /// Titles are measured and drawn with the same typographic format, so a measured width
        /// is the drawn width and nothing sits after the last glyph.
        /// </summary>
        public static SizeF MeasureTitle(Graphics g, string text, Font font)
        {
            return g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        }

        public static void DrawTitle(Graphics g, string text, Font font, Color color, float x, float y)
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var br = new SolidBrush(color))
            {
                g.DrawString(text, font, br, x, y, StringFormat.GenericTypographic);
            }
        }
    }
}
