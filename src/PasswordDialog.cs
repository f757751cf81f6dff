/*
 * Asks for the password of one archive and leaves it in Password for the caller, null after Cancel
 * or an empty box. With wrongBefore set, the prompt says the last try was wrong and is shown in
 * the accent colour.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 암호를 묻는 작은 창. 취소하면 Password 는 null 이다.
     */
    sealed class PasswordDialog : Form
    {
        public string Password;

        public PasswordDialog(string archive, bool wrongBefore)
        {
            Theme.Apply(this);
            Text = "보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 150);

            // The archive's file name goes on the second line; AutoEllipsis cuts names too long
            // for 360 pixels.
            var ask = new Label
            {
                Text = (wrongBefore ? "암호가 맞지 않아요. 다시 적어 주세요." : "암호가 걸려 있어요. 암호를 적어 주세요.")
                    + "\n" + Path.GetFileName(archive),
                ForeColor = wrongBefore ? Theme.Accent : Theme.Ink,
                Location = new Point(20, 16),
                Size = new Size(360, 36),
                AutoEllipsis = true,
            };
            var box = new TextBox
            {
                Location = new Point(20, 60),
                Width = 360,
                UseSystemPasswordChar = true,
            };
            var ok = Theme.Btn("확인", accent: true);
            ok.Location = new Point(170, 102);
            // An empty box counts as a cancel; an empty password never opens anything.
            ok.Click += (s, e) => { Password = box.Text.Length > 0 ? box.Text : null; DialogResult = DialogResult.OK; Close(); };
            var cancel = Theme.Btn("취소", accent: false);
            cancel.Location = new Point(280, 102);
            cancel.Click += (s, e) => { Password = null; DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { ask, box, ok, cancel });
            // Enter and Escape run the same handlers as the buttons, so every close sets Password
            // and DialogResult.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
