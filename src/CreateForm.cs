/*
 * Builds the compress dialog. Paths, whether passed in or picked, go through Add into Sources and
 * the list box, skipping any already there. A format change, and every Add, calls Suggest, which
 * fills the output box from Creator.SuggestOutput until the person edits or browses. Changes to
 * level, format and password call Notes, which shows Creator's remarks and opens the password box
 * only for formats Creator.SupportsPassword accepts. Accept refuses an empty source list or output
 * path; otherwise it builds Options from the current controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 압축하기 창. 담을 것(받았거나 고른 것), 형식, 압축 수준, 암호(ZIP 만), 저장할 곳을 정한다.
     * 확인하면 Sources 와 Options 에 담고 DialogResult.OK 로 닫힌다.
     */
    sealed class CreateForm : Form
    {
        /// <summary>
        /// Kept in step with the list box; both grow only through Add, and nothing removes from
        /// them.
        /// </summary>
        public readonly List<string> Sources = new List<string>();
        /// <summary>
        /// Null until Accept succeeds, so a caller should read it only after an OK result.
        /// </summary>
        public CreateOptions Options;

        readonly ListBox _list;
        readonly ComboBox _format, _level;
        readonly TextBox _password, _output;
        readonly Label _levelNote, _pwNote;
        /// <summary>
        /// Set once the person types or picks a place; until then the suggested name follows
        /// the sources and the format, so report.zip becomes report.7z when 7z is chosen.
        /// </summary>
        bool _outChosen;
        /// <summary>
        /// True only while Suggest writes the output box, so that programmatic change does not
        /// count as the person choosing a place.
        /// </summary>
        bool _settingOutput;

        public CreateForm(string[] items)
        {
            Theme.Apply(this);
            Text = "보따리 — 압축하기";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 486);

            var what = new Label { Text = "압축할 것", Font = Theme.Bold, Location = new Point(20, 16), AutoSize = true };
            _list = new ListBox
            {
                Location = new Point(20, 40),
                Size = new Size(480, 100),
                HorizontalScrollbar = true,
                IntegralHeight = false,
            };
            var addFile = Theme.Btn("파일 더하기…", accent: false);
            addFile.Location = new Point(20, 148);
            addFile.Click += (s, e) =>
            {
                using (var d = new OpenFileDialog { Multiselect = true, Title = "압축할 파일 고르기" })
                {
                    if (d.ShowDialog(this) == DialogResult.OK) { Add(d.FileNames); }
                }
            };
            var addDir = Theme.Btn("폴더 더하기…", accent: false);
            addDir.Location = new Point(130, 148);
            addDir.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { Description = "압축할 폴더 고르기" })
                {
                    if (d.ShowDialog(this) == DialogResult.OK) { Add(new[] { d.SelectedPath }); }
                }
            };

            var fLabel = new Label { Text = "형식", Location = new Point(20, 203), AutoSize = true };
            _format = new ComboBox { Location = new Point(110, 200), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // Format and the initial selection cast the combo index straight to CreateFormat, so
            // the items must stay in the order Enum.GetValues returns them.
            foreach (CreateFormat f in Enum.GetValues(typeof(CreateFormat))) { _format.Items.Add(Creator.FormatLabel(f)); }

            var lLabel = new Label { Text = "압축 수준", Location = new Point(20, 239), AutoSize = true };
            _level = new ComboBox { Location = new Point(110, 236), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // The words are the ones Creator.NormalizeLevel's notes use: 0 저장만, 1 빠르게, 5 보통, 9 작게.
            for (int i = 0; i <= 9; i++)
            {
                string word = i == 0 ? " · 저장만" : i == 1 ? " · 빠르게" : i == 5 ? " · 보통" : i == 9 ? " · 작게" : "";
                // The item's index is the level itself: "5 · 보통" sits at index 5, and Accept
                // passes that index as Level.
                _level.Items.Add(i + word);
            }
            _levelNote = new Label { Location = new Point(110, 266), Size = new Size(390, 34), ForeColor = Theme.Muted };

            var pLabel = new Label { Text = "암호", Location = new Point(20, 311), AutoSize = true };
            _password = new TextBox { Location = new Point(110, 308), Width = 200, UseSystemPasswordChar = true };
            _pwNote = new Label { Location = new Point(110, 336), Size = new Size(390, 48), ForeColor = Theme.Muted };

            var oLabel = new Label { Text = "저장할 곳", Location = new Point(20, 395), AutoSize = true };
            _output = new TextBox { Location = new Point(110, 392), Width = 280 };
            // Any change Suggest did not make counts as chosen, including ChooseOutput's
            // assignment; from then on Suggest leaves the box alone.
            _output.TextChanged += (s, e) => { if (!_settingOutput) { _outChosen = true; } };
            var browse = Theme.Btn("바꾸기…", accent: false);
            browse.Location = new Point(400, 388);
            browse.Click += (s, e) => ChooseOutput();

            var ok = Theme.Btn("압축하기", accent: true);
            ok.Location = new Point(290, 440);
            ok.Click += (s, e) => Accept();
            var cancel = Theme.Btn("취소", accent: false);
            cancel.Location = new Point(400, 440);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Suggest runs first so the name follows the new format's extension, then Notes
            // refreshes both notes for that format.
            _format.SelectedIndexChanged += (s, e) => { Suggest(); Notes(); };
            _level.SelectedIndexChanged += (s, e) => Notes();
            _password.TextChanged += (s, e) => Notes();

            Controls.AddRange(new Control[] { what, _list, addFile, addDir, fLabel, _format, lLabel, _level, _levelNote,
                pLabel, _password, _pwNote, oLabel, _output, browse, ok, cancel });
            Theme.Header(this, "압축하기", 70, 70);
            AcceptButton = ok;
            CancelButton = cancel;

            // Add runs while no format is selected; Format clamps the -1 index to 0, and setting
            // the index just below fires SelectedIndexChanged, which suggests again and fills the
            // notes.
            Add(items);
            _format.SelectedIndex = (int)CreateFormat.Zip;
            // The level list starts at CreateOptions' default Level, read as an index into the 0–9
            // items.
            _level.SelectedIndex = new CreateOptions().Level;

            // Gaps scale with Theme.Factor: at a factor of 1.5, (int)(10 * 1.5) puts 15 pixels
            // between addFile and addDir and between ok and cancel.
            Theme.Place(this, () =>
            {
                float k = Theme.Factor(this);
                addDir.Left = addFile.Right + (int)(10 * k);
                ok.Left = cancel.Left - ok.Width - (int)(10 * k);
            }, new Control[] { addFile, addDir, ok, cancel });
        }

        /// <summary>
        /// SelectedIndex is -1 before any selection; Math.Max turns that into 0, the first format.
        /// </summary>
        CreateFormat Format { get { return (CreateFormat)Math.Max(0, _format.SelectedIndex); } }

        /// <summary>Adds paths not in the list yet, in the order given.</summary>
        void Add(IEnumerable<string> paths)
        {
            foreach (string p in paths)
            {
                // Duplicates are found by exact string equality, so the same path written with
                // different letter case is added twice.
                if (!Sources.Contains(p)) { Sources.Add(p); _list.Items.Add(p); }
            }
            // Runs even when every path was a duplicate; Suggest itself does nothing once a place
            // is chosen.
            Suggest();
        }

        void Suggest()
        {
            if (_outChosen) { return; }
            _settingOutput = true;
            // With no sources the box is emptied, and Accept then refuses to go on.
            _output.Text = Sources.Count == 0 ? "" : Creator.SuggestOutput(Sources, Format);
            _settingOutput = false;
        }

        /// <summary>
        /// The level note says what the format makes of the chosen level (ZIP at 9 is made at 5);
        /// the password box is open for ZIP only, with Creator's note on non-ASCII passwords.
        /// </summary>
        void Notes()
        {
            string why;
            // Only the note is used here; the normalized level is thrown away, and Accept passes
            // the raw index.
            Creator.NormalizeLevel(Format, Math.Max(0, _level.SelectedIndex), out why);
            _levelNote.Text = why ?? "";
            bool zip = Creator.SupportsPassword(Format);
            _password.Enabled = zip;
            // When Creator has no note for the password, the label is cleared rather than left
            // showing an old one.
            _pwNote.Text = zip ? Creator.PasswordNote(_password.Text) ?? "" : "암호는 ZIP 에서만 걸 수 있어요.";
        }

        void ChooseOutput()
        {
            string ext = Creator.Extension(Format);
            using (var d = new SaveFileDialog
            {
                Title = "저장할 곳 고르기",
                Filter = Creator.FormatLabel(Format) + "|*" + ext,
                // The archive never replaces a file; a taken name gets " (2)" when it is made.
                OverwritePrompt = false,
            })
            {
                // Opens the dialog in the current output's folder with its name filled in; an
                // empty box leaves the dialog's own defaults.
                if (_output.Text.Length > 0)
                {
                    d.InitialDirectory = Path.GetDirectoryName(_output.Text);
                    d.FileName = Path.GetFileName(_output.Text);
                }
                // This assignment goes through TextChanged with _settingOutput false, so a picked
                // path also freezes the suggestion.
                if (d.ShowDialog(this) == DialogResult.OK) { _output.Text = d.FileName; }
            }
        }

        void Accept()
        {
            if (Sources.Count == 0) { MessageBox.Show(this, "압축할 파일이나 폴더를 더해 주세요.", Text); return; }
            if (_output.Text.Trim().Length == 0) { MessageBox.Show(this, "저장할 곳을 정해 주세요.", Text); return; }
            // A password typed while ZIP was chosen stays in the disabled box after a format
            // change but is dropped here; the output path is trimmed, matching the empty check
            // above.
            Options = new CreateOptions
            {
                Format = Format,
                Level = _level.SelectedIndex,
                Password = Creator.SupportsPassword(Format) && _password.Text.Length > 0 ? _password.Text : null,
                OutputPath = _output.Text.Trim(),
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
