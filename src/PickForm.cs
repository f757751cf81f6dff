using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 고르기 창. 압축 안의 항목을 보여 주고, 풀 것을 고르고, 이름 글자(문자셋)와 확인만 할지를 정한다.
     * 확인하면 Template 에 담고 DialogResult.OK 로 닫힌다 — ProgressForm 이 그 값으로 푼다.
     */
    sealed class PickForm : Form, IExtractUi
    {
        public ExtractOptions Template;

        readonly string _archive;
        readonly ListView _list;
        readonly ComboBox _charset;
        readonly CheckBox _test;
        readonly GuiUi _gui;
        /// <summary>The password given for the listing, so listing again with another charset does not ask twice.</summary>
        string _password;

        static readonly string[] Charsets = { null, "CP949", "UTF-8" };

        public PickForm(string archive)
        {
            _archive = archive;
            _gui = new GuiUi(this);
            Theme.Apply(this);
            Text = "보따리 — 골라 풀기";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 430);

            var name = new Label { Text = Path.GetFileName(archive), Font = Theme.Bold, Location = new Point(20, 16), Size = new Size(480, 22), AutoEllipsis = true };
            var hint = new Label { Text = "풀 것에 표시하세요. 하나도 고르지 않으면 전부 풀어요.", ForeColor = Theme.Muted, Location = new Point(20, 40), AutoSize = true };
            _list = new ListView
            {
                Location = new Point(20, 64),
                Size = new Size(480, 240),
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            _list.Columns.Add("이름", 370);
            _list.Columns.Add("크기", 90, HorizontalAlignment.Right);

            var cLabel = new Label { Text = "이름 글자", Location = new Point(20, 317), AutoSize = true };
            _charset = new ComboBox { Location = new Point(110, 314), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _charset.Items.AddRange(new object[] { "알아서", "CP949(한국어 Windows)", "UTF-8" });
            _charset.SelectedIndex = 0;
            // Names that came out garbled are read again the other way.
            _charset.SelectedIndexChanged += (s, e) => Fill();
            _test = new CheckBox { Text = "풀지 않고 이상 없는지만 확인하기", Location = new Point(20, 346), AutoSize = true };

            var ok = Theme.Btn("풀기", accent: true);
            ok.Location = new Point(300, 380);
            ok.Click += (s, e) => Finish();
            var cancel = Theme.Btn("닫기", accent: false);
            cancel.Location = new Point(410, 380);
            cancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { name, hint, _list, cLabel, _charset, _test, ok, cancel });
            Theme.Header(this, "골라 풀기", 70, 70);
            AcceptButton = ok;
            // Listed once the window shows, so the password question has it for its owner.
            Shown += (s, e) => Fill();
        }

        void Fill()
        {
            List<ArchiveEntry> entries;
            try { Extractor.List(_archive, _password, Charsets[_charset.SelectedIndex], this, CancellationToken.None, out entries); }
            catch (Exception ex)
            {
                // A cancelled password question or an archive that cannot be read ends the window.
                if (!(ex is OperationCanceledException)) MessageBox.Show(this, "목록을 읽지 못했어요 — " + ex.Message, "보따리", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            _list.BeginUpdate();
            _list.Items.Clear();
            // Only names that stay inside the destination can be chosen.
            foreach (var e in entries)
                if (e.Path != null)
                    _list.Items.Add(new ListViewItem(new[] { e.Path + (e.IsDir ? "\\" : ""), e.IsDir ? "" : ConflictDialog.Human(e.Size) }) { Tag = e.Path });
            _list.EndUpdate();
        }

        void Finish()
        {
            HashSet<string> sel = null;
            foreach (ListViewItem it in _list.CheckedItems)
            {
                if (sel == null) sel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                sel.Add((string)it.Tag);
            }
            Template = new ExtractOptions { Selection = sel, NameCharset = Charsets[_charset.SelectedIndex], TestOnly = _test.Checked };
            DialogResult = DialogResult.OK;
            Close();
        }

        string IExtractUi.AskPassword(string archive, bool wrongBefore) { return _password = _gui.AskPassword(archive, wrongBefore); }
        ConflictAction IExtractUi.AskConflict(string target, out bool applyAll) { return _gui.AskConflict(target, out applyAll); }
        void IExtractUi.Warn(string message) { _gui.Warn(message); }
    }
}
