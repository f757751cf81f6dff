/*
 * Main window that routes dropped or picked paths to one of two flows. Archives go to extraction
 * in a modal ProgressForm that uses the saved drop mode. Anything containing a folder goes to
 * packing through CreateForm and then CreateProgressForm. The radio buttons and check boxes write
 * into Settings as soon as they change, so later runs read the new values. After the controls are
 * added, a Theme.Place callback moves lower rows by the font scale factor and grows the window
 * when needed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GaltaLia
{

    /*
     * 메인 창. 끌어 놓는 칸, 파일 고르기·압축하기 단추, 끌어 놓았을 때 푸는 방식과 선택 사항,
     * 탐색기 메뉴에 넣기/빼기와 기본 앱 안내를 보여 준다.
     */
    sealed class MainForm : Form
    {
        /// <summary>
        /// Shows whether the explorer menu entries exist. ShowReg refreshes it at construction and
        /// after every register or unregister attempt.
        /// </summary>
        readonly Label _regState;

        public MainForm()
        {
            Theme.Apply(this);
            Text = "보따리";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(560, 488);
            AllowDrop = true;

            var caps = new Label
            {
                Text = "광고 없는 압축 풀기 · 인터넷 연결 없음 · " + AppInfo.Version,
                ForeColor = Theme.Muted,
                Location = new Point(22, 46),
                AutoSize = true,
            };
            var drop = new Panel
            {
                Location = new Point(20, 76),
                Size = new Size(520, 130),
                BackColor = Theme.Paper,
                Padding = new Padding(1),
                AllowDrop = true,
            };
            drop.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Line))
                {
                    // Width - 1 and Height - 1 keep the right and bottom border lines inside the
                    // panel's drawable area.
                    e.Graphics.DrawRectangle(pen, 0, 0, drop.Width - 1, drop.Height - 1);
                }
            };
            var hint = new Label
            {
                Text = "압축 파일을 여기에 끌어다 놓으세요\nZIP · 7Z · RAR · TAR · GZ · XZ · ZST · ISO · CAB 등\n폴더를 끌어다 놓으면 압축하기",
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
            };
            drop.Controls.Add(hint);

            var pick = Theme.Btn("파일 고르기…", accent: true);
            pick.Location = new Point(20, 216);
            // The first filter joins every extension in ShellRegistry.Exts, so ".zip" and ".7z"
            // give "*.zip;*.7z". Only files confirmed with OK reach Start.
            pick.Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog
                {
                    Multiselect = true,
                    Title = "풀 압축 파일 고르기",
                    Filter = "압축 파일|" + string.Join(";", ShellRegistry.Exts.Select(x => "*" + x)) + "|모든 파일|*.*",
                })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK) { Start(dlg.FileNames); }
                }
            };

            var packBtn = Theme.Btn("압축하기…", accent: false);
            packBtn.Location = new Point(140, 216);
            // An empty array opens the create window with nothing filled in.
            packBtn.Click += (s, e) => StartCreate(new string[0]);

            var group = new HgGroup
            {
                Text = "끌어다 놓거나 고르면",
                Location = new Point(20, 268),
                Size = new Size(250, 104),
            };
            var rSmart = new RadioButton
            {
                Text = "알아서 풀기(권장)",
                Location = new Point(12, 22),
                AutoSize = true,
                Checked = Settings.DropMode == ExtractMode.Smart,
            };
            var rFolder = new RadioButton
            {
                Text = "압축 이름 폴더에 풀기",
                Location = new Point(12, 46),
                AutoSize = true,
                Checked = Settings.DropMode == ExtractMode.Folder,
            };
            var rHere = new RadioButton
            {
                Text = "압축 파일 옆에 바로 풀기",
                Location = new Point(12, 70),
                AutoSize = true,
                Checked = Settings.DropMode == ExtractMode.Here,
            };
            // CheckedChanged fires for both the button being checked and the one being unchecked.
            // The guard writes the mode only for the button that became checked.
            rSmart.CheckedChanged += (s, e) => { if (rSmart.Checked) { Settings.DropMode = ExtractMode.Smart; } };
            rFolder.CheckedChanged += (s, e) => { if (rFolder.Checked) { Settings.DropMode = ExtractMode.Folder; } };
            rHere.CheckedChanged += (s, e) => { if (rHere.Checked) { Settings.DropMode = ExtractMode.Here; } };
            group.Controls.AddRange(new Control[] { rSmart, rFolder, rHere });

            var cOpen = new CheckBox
            {
                Text = "다 풀면 폴더 열기",
                Location = new Point(290, 278),
                AutoSize = true,
                Checked = Settings.OpenFolder,
            };
            cOpen.CheckedChanged += (s, e) => Settings.OpenFolder = cOpen.Checked;
            var cZone = new CheckBox
            {
                Text = "인터넷에서 받은 압축이면 풀린\n파일에도 그 표시 붙이기(권장)",
                Location = new Point(290, 304),
                AutoSize = true,
                Checked = Settings.Zone,
            };
            cZone.CheckedChanged += (s, e) => Settings.Zone = cZone.Checked;
            var cTrash = new CheckBox
            {
                Text = "풀거나 압축한 뒤 원본을 휴지통으로\n(끄는 것이 기본 · 영구 삭제 아님)",
                Location = new Point(290, 340),
                AutoSize = true,
                Checked = Settings.TrashOriginal,
            };
            cTrash.CheckedChanged += (s, e) => Settings.TrashOriginal = cTrash.Checked;

            var shellBtn = Theme.Btn("탐색기 메뉴에 넣기/빼기", accent: false);
            shellBtn.Location = new Point(20, 388);
            _regState = new Label
            {
                Location = new Point(220, 394),
                AutoSize = true,
                ForeColor = Theme.Muted,
            };
            shellBtn.Click += (s, e) =>
            {
                try
                {
                    // Toggles the registration: if entries exist they are removed, otherwise they
                    // are registered for the running executable. Any exception becomes a message
                    // box, and ShowReg still runs afterward so the label re-reads the state even
                    // when the attempt failed.
                    if (ShellRegistry.IsRegistered()) { ShellRegistry.Unregister(); }
                    else { ShellRegistry.Register(Application.ExecutablePath); }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
                ShowReg();
            };

            var defBtn = new LinkLabel
            {
                Text = "두 번 클릭으로 열리게 하기: Windows 설정이 열리면 .zip .7z .rar 를 골라 보따리로 바꾸세요",
                Location = new Point(20, 430),
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                LinkColor = Theme.Accent,
            };
            defBtn.LinkClicked += (s, e) =>
            {
                // Opens the Windows default-apps settings page. A Win32Exception from the launch
                // is swallowed, so a failed launch does nothing.
                try { Process.Start("ms-settings:defaultapps"); }
                catch (System.ComponentModel.Win32Exception) { }
            };

            Controls.AddRange(new Control[] { caps, drop, pick, packBtn, group, cOpen, cZone, cTrash, shellBtn, _regState, defBtn });
            Theme.Header(this, "보따리", 70, 40);

            /* 글꼴 배율에 맞춰 옆·아래로 밀어 겹치지 않게 하고, 모자라면 창을 늘린다. */
            Theme.Place(this, () =>
            {
                // Each lower row takes whichever is lower: its scaled design position, or just
                // below the control above it. For example, with k = 1.25 cZone goes to max(380,
                // cOpen.Bottom + 5). The window height then grows to defBtn's bottom plus a scaled
                // 14-pixel margin if it is too short.
                float k = Theme.Factor(this);
                packBtn.Left = pick.Right + (int)(10 * k);
                _regState.Left = shellBtn.Right + (int)(14 * k);
                cZone.Top = Math.Max((int)(304 * k), cOpen.Bottom + (int)(4 * k));
                cTrash.Top = Math.Max((int)(340 * k), cZone.Bottom + (int)(2 * k));
                shellBtn.Top = Math.Max((int)(388 * k), cTrash.Bottom + (int)(8 * k));
                _regState.Top = shellBtn.Top + (int)(6 * k);
                defBtn.Top = Math.Max((int)(430 * k), shellBtn.Bottom + (int)(10 * k));
                int need = defBtn.Bottom + (int)(14 * k);
                if (ClientSize.Height < need) { ClientSize = new Size(ClientSize.Width, need); }
            }, new Control[] { pick, shellBtn });

            /*
             * 끌어 놓기: 창 전체와 놓는 칸이 함께 받는다.
             */
            var dragEnter = new DragEventHandler((s, e) =>
            {
                // Copy is offered only when the drag carries a file list. Other data is refused,
                // so the drop handler never receives it.
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            });
            var dragDrop = new DragEventHandler((s, e) =>
            {
                var items = e.Data.GetData(DataFormats.FileDrop) as string[];
                // items is null when the dropped data is not a file list. If any path is a folder,
                // every item, files included, goes to the create flow. Otherwise only paths that
                // still exist as files are extracted, and an empty result is ignored by Start.
                if (items == null) { return; }
                /*
                 * 폴더가 하나라도 들어 있으면 묶기 흐름으로 보내고, 아니면 있는 파일만 풀기로 보낸다.
                 */
                if (items.Any(Directory.Exists)) { StartCreate(items); }
                else { Start(items.Where(File.Exists).ToArray()); }
            });
            // Both the form and the drop panel get the same handlers because the panel covers part
            // of the form and receives its own drag events.
            DragEnter += dragEnter;
            DragDrop += dragDrop;
            drop.DragEnter += dragEnter;
            drop.DragDrop += dragDrop;

            // Sets the initial menu-state text.
            ShowReg();
        }

        /* 만들기 창에서 고른 뒤 진행창으로 묶는다. */
        void StartCreate(string[] items)
        {
            // A cancelled create window stops here. On OK, the chosen sources and options go to
            // the progress window, and both windows are disposed after closing.
            using (var cf = new CreateForm(items))
            {
                if (cf.ShowDialog(this) != DialogResult.OK) { return; }
                using (var pf = new CreateProgressForm(cf.Sources, cf.Options))
                {
                    pf.ShowDialog(this);
                }
            }
        }

        void ShowReg()
        {
            _regState.Text = ShellRegistry.IsRegistered() ? "메뉴에 들어 있어요" : "메뉴에 없어요";
        }

        void Start(string[] files)
        {
            // Returns when nothing is left, for example when every dropped path has disappeared.
            if (files.Length == 0) { return; }
            // A null destination root and no Template mean a plain extraction of every file.
            using (var pf = new ProgressForm(files, Settings.DropMode, null))
            {
                pf.ShowDialog(this);
            }
        }
    }
}
