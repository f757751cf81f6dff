/*
 * Asks whether to install in a fixed-size dialog and stores the answer in the public Install field
 * when either button closes the window. The caller reads Install after the dialog has closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 설치할지 묻는 창. 고른 답은 Install에 담긴다.
     */
    sealed class InstallAskForm : Form
    {
        /// <summary>
        /// This field is set only by the two buttons. Closing the window any other way leaves it at
        /// its default of false, which reads as a decline.
        /// </summary>
        public bool Install;

        public InstallAskForm()
        {
            Theme.Apply(this);
            Text = "보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);

            var title = new HgTitleLabel("보따리를 설치할까요?", 13f, Theme.Ink, new Point(20, 16));
            var body = new Label
            {
                Text = "설치하면 압축 파일에서 오른쪽 클릭으로 풀 수 있어요.\n관리자 권한은 필요 없고, 「앱 및 기능」에서 지울 수 있어요.",
                ForeColor = Theme.Muted,
                Location = new Point(22, 54),
                AutoSize = true,
            };
            var yes = Theme.Btn("설치하기", accent: true);
            yes.Location = new Point(20, 112);
            yes.Click += (s, e) => { Install = true; Close(); };
            var no = Theme.Btn("설치하지 않고 쓰기", accent: false);
            no.Location = new Point(130, 112);
            no.Click += (s, e) => { Install = false; Close(); };

            Controls.AddRange(new Control[] { title, body, yes, no });
            Theme.Header(this, "보따리", 70, 70);
            // Pressing Enter clicks the install button.
            AcceptButton = yes;
        }
    }
}
