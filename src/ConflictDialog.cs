using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 풀 곳에 같은 이름이 이미 있을 때 묻는 창: 덮어쓰기 · 건너뛰기 · 이름 바꾸기, 그리고 "남은 것도 모두 이렇게".
     */
    sealed class ConflictDialog : Form
    {
        /// <summary>
        /// Skip unless a button says otherwise, so closing the window keeps the file that is there.
        /// </summary>
        public ConflictAction Choice = ConflictAction.Skip;
        public bool ApplyAll;

        public ConflictDialog(string target)
        {
            Theme.Apply(this);
            Text = "보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 196);

            string name = Path.GetFileName(target);
            var title = new Label
            {
                Text = "같은 이름이 이미 있어요",
                Font = Theme.Bold,
                Location = new Point(20, 16),
                AutoSize = true,
            };
            var old = new Label
            {
                Text = "있는 것: " + name + "\n" + Describe(target),
                Location = new Point(22, 44),
                Size = new Size(420, 36),
                AutoEllipsis = true,
            };
            var neu = new Label
            {
                Text = "새 것: 압축 안의 " + name,
                ForeColor = Theme.Muted,
                Location = new Point(22, 86),
                Size = new Size(420, 20),
                AutoEllipsis = true,
            };
            var all = new CheckBox
            {
                Text = "남은 것도 모두 이렇게 하기",
                Location = new Point(22, 112),
                AutoSize = true,
            };
            var over = Theme.Btn("덮어쓰기", accent: false);
            over.Location = new Point(20, 146);
            var skip = Theme.Btn("건너뛰기", accent: true);
            skip.Location = new Point(130, 146);
            var ren = Theme.Btn("이름 바꾸기", accent: false);
            ren.Location = new Point(240, 146);

            // Each button closes with its own answer; the check box is read at that moment.
            Action<ConflictAction> pick = a => { Choice = a; ApplyAll = all.Checked; DialogResult = DialogResult.OK; Close(); };
            over.Click += (s, e) => pick(ConflictAction.Overwrite);
            skip.Click += (s, e) => pick(ConflictAction.Skip);
            ren.Click += (s, e) => pick(ConflictAction.Rename);

            Controls.AddRange(new Control[] { title, old, neu, all, over, skip, ren });
            AcceptButton = skip;
            Theme.Place(this, () =>
            {
                float k = Theme.Factor(this);
                skip.Left = over.Right + (int)(10 * k);
                ren.Left = skip.Right + (int)(10 * k);
            }, new Control[] { over, skip, ren });
        }

        /// <summary>Size and time of what is there now, e.g. "1.5 KB · 2024-05-01 14:03"; a folder says so.</summary>
        static string Describe(string path)
        {
            try
            {
                if (Directory.Exists(path)) { return "폴더 · " + Directory.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm"); }
                var fi = new FileInfo(path);
                return Human(fi.Length) + " · " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Bytes in the largest unit that keeps the number at 1 or more, one decimal past bytes:
        /// 900 → "900 B", 1536 → "1.5 KB", 195 421 000 → "186.4 MB".
        /// </summary>
        public static string Human(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            if (bytes < 1024) { return bytes + " B"; }
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[u];
        }
    }
}
