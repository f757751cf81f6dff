/*
 * Drives the app's windows end to end: each test builds a form, or calls Program.Main by
 * reflection, inside OnUi, which runs it on a thread of its own. Modal answers each window that
 * opens with the next scripted step, from a Windows Forms timer on that same thread. The helpers
 * reach protected handlers (OnClick, OnDragDrop, OnLinkClicked) and private fields by reflection,
 * so controls respond even while a dialog disables them. The constructor saves and then overrides
 * process-wide settings, XDG_DATA_HOME and RecycleBin.RegRead, and Dispose puts them back, so
 * every test starts from the same state. Results on disk are checked after the window thread has
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>
    /// The windows, driven through their own handlers on a thread of their own (needs a display:
    /// .ci/run starts Xvfb). A modal window is answered by the steps given to Modal, one step per
    /// window that opens; after 60 s every window is closed and the test fails instead of hanging.
    /// </summary>
    public class GuiTests : TestKit
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// this test changed anything, and Dispose writes them back.
        /// </summary>
        readonly ExtractMode _mode = Settings.DropMode;
        /// <summary>
        /// _reg records whether the shell verbs were registered, so Dispose can add them back if a
        /// test removed them.
        /// </summary>
        readonly bool _open = Settings.OpenFolder, _zone = Settings.Zone, _trash = Settings.TrashOriginal, _reg = ShellRegistry.IsRegistered();
        readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly Func<string, string, object> _regRead = RecycleBin.RegRead;

        public GuiTests()
        {
            // Opening the result folder and trashing originals start off; the tests that need them
            // turn them on.
            Settings.OpenFolder = false;
            Settings.TrashOriginal = false;
            // Trashed items then land under this test's own xdg directory, as the trash checks
            // further down expect.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", P("xdg"));
            // Every registry lookup RecycleBin makes through this hook finds no value, so no
            // policy set on the machine changes what the trash does.
            RecycleBin.RegRead = (s, n) => null;
        }

        public override void Dispose()
        {
            Settings.DropMode = _mode; Settings.OpenFolder = _open; Settings.Zone = _zone; Settings.TrashOriginal = _trash;
            // Registration is only put back when it existed before and is now missing; a test that
            // registers on a machine where it was absent leaves it registered.
            if (_reg && !ShellRegistry.IsRegistered()) ShellRegistry.Register(Application.ExecutablePath);
            // Clears the read fault so later Creator runs read every file normally.
            Creator.TestReadFault = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg);
            RecycleBin.RegRead = _regRead;
            base.Dispose();
        }

        /// <summary>Runs body on a new STA thread and rethrows what it threw; fails after 90 s.</summary>
        static void OnUi(Action body)
        {
            Exception err = null;
            // The exception is caught on the worker thread because an unhandled one there would
            // end the test process instead of failing the test; IsBackground keeps a hung thread
            // from holding the process open.
            var t = new Thread(() => { try { body(); } catch (Exception e) { err = e; } }) { IsBackground = true };
            // Windows Forms dialogs and the DataObject that Drop builds expect a single-threaded
            // apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // 90 s is longer than Modal's 60 s deadline, so Modal normally closes the windows and
            // reports first.
            Assert.True(t.Join(90000), "window test timed out");
            // The original exception is kept as the inner one, so its stack trace still shows
            // where the step failed.
            if (err != null) throw new Exception(err.Message, err);
        }

        /// <summary>Calls show (which opens host, or some other window, modally) while a timer hands
        /// each window that opens after it, other than host, to the next step.</summary>
        static void Modal(Form host, Action show, params Action<Form>[] steps)
        {
            // Windows already open, plus host, count as seen, so steps only go to windows that
            // appear after this call; a null host just adds null to the set.
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>()) { host };
            // Steps are used in order, one per new window, e.g. password prompt, then second
            // prompt, then result.
            var left = new Queue<Action<Form>>(steps);
            var deadline = DateTime.Now.AddSeconds(60);
            bool late = false;
            Exception err = null;
            // A Windows Forms timer ticks on the thread whose message loop is running, here the
            // modal loop inside show, so steps can touch controls without Invoke.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                    // Closing in reverse of opening order shuts dialogs before the windows they
                    // sit on, which unwinds each modal loop so show can return.
                    if (DateTime.Now > deadline) { late = true; foreach (var f in open.AsEnumerable().Reverse()) f.Close(); return; }
                    // The newest unseen visible window gets the step; at most one window is
                    // handled per 100 ms tick.
                    var fresh = open.LastOrDefault(f => !seen.Contains(f));
                    // After a step has failed, no further steps run, and the error is reported
                    // once show returns.
                    if (fresh == null || left.Count == 0 || err != null) return;
                    seen.Add(fresh);
                    // The window is closed so its modal loop ends, and the message carries its
                    // type and text to show what was on screen.
                    try { left.Dequeue()(fresh); } catch (Exception ex) { err = new Exception(fresh.GetType().Name + ": " + TextOf(fresh), ex); fresh.Close(); }
                };
                timer.Start();
                show();
            }
            // Checks run in this order: a failed step, then the deadline, then that every step was
            // used; a window that never opened leaves its step queued and fails Assert.Empty.
            if (err != null) throw new Exception(err.Message, err);
            Assert.False(late, "a window was still open after 60 s");
            Assert.Empty(left);
        }

        /// <summary>
        /// Depth-first search in Controls order that checks a control before its children and
        /// returns the first match, or null. text is a substring test, so "" matches the first
        /// control of type T.
        /// </summary>
        static T Find<T>(Control root, string text = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && (text == null || c.Text.Contains(text))) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>The button's own Click handlers, even while a dialog above its window disables it.</summary>
        static void Click(Form f, string text) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find<Button>(f, text), new object[] { EventArgs.Empty }); }

        /// <summary>A message box's text (Mono keeps it in msgbox_text) or the window's labels.</summary>
        static string TextOf(Form f)
        {
            // The field is looked up on the window's runtime type, so only message boxes that have
            // it take the first branch. Other windows give the Text of their direct children only,
            // not of nested ones.
            var fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return fi != null ? (string)fi.GetValue(f) : string.Join("\n", f.Controls.Cast<Control>().Select(c => c.Text));
        }

        static void Drop(Form f, params string[] items)
        {
            // Builds the arguments a real drop would bring, with items as the FileDrop list, and
            // raises the form's DragDrop handlers without any drag taking place.
            var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, items), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { e });
        }

        /// <summary>
        /// The progress window's private _report list, joined one entry per line.
        /// </summary>
        static string Report(ProgressForm pf) { return string.Join("\n", (List<string>)typeof(ProgressForm).GetField("_report", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pf)); }

        [Fact]
        public void MainWindowHasItsPartsAndTheSettingsLinkDoesNotCrash()
        {
            // Passes as long as showing the window and clicking the link's first link throw
            // nothing.
            OnUi(() =>
            {
                using (var m = new MainForm())
                {
                    m.Show();
                    Assert.NotNull(Find<HgHeader>(m));
                    foreach (string b in new[] { "파일 고르기…", "압축하기…", "탐색기 메뉴에 넣기/빼기" }) Assert.NotNull(Find<Button>(m, b));
                    var link = Find<LinkLabel>(m);
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                }
            });
        }

        /// <summary>a.zip holding 1.txt ("1") and b.zip holding 2.txt ("2").</summary>
        void TwoZips()
        {
            Write("s/1.txt", "1"); Write("s/2.txt", "2");
            // Run returns the command line's exit code; each archive holds one file.
            Assert.Equal(0, Run("c", "zip", P("s", "1.txt"), "-o:" + P("a.zip")));
            Assert.Equal(0, Run("c", "zip", P("s", "2.txt"), "-o:" + P("b.zip")));
        }

        [Fact]
        public void DroppedArchivesUnpackInTurnAndAFolderOpensTheCreateWindow()
        {
            TwoZips();
            // Folder mode unpacks each archive into a folder named after it: a.zip gives a/1.txt,
            // b.zip gives b/2.txt.
            Settings.DropMode = ExtractMode.Folder;
            OnUi(() =>
            {
                using (var m = new MainForm())
                {
                    m.Show();
                    // No report and no folder to open: the progress window closes by itself.
                    Modal(null, () => Drop(m, P("a.zip"), P("b.zip")));
                    // A drop that contains a folder opens the create window with every dropped
                    // path as a source, in drop order, and nothing is unpacked; cancelling makes
                    // no archive.
                    Modal(null, () => Drop(m, P("s"), P("a.zip")), f =>
                    {
                        Assert.Equal(new[] { P("s"), P("a.zip") }, ((CreateForm)f).Sources);
                        Click(f, "취소");
                    });
                }
            });
            Assert.Equal("1", File.ReadAllText(P("a", "1.txt")));
            Assert.Equal("2", File.ReadAllText(P("b", "2.txt")));
        }

        [Fact]
        public void AWrongPasswordAsksAgainOnTheWindowThreadAndCancelStops()
        {
            Write("s/1.txt", "1");
            // e.zip is encrypted with the password pw.
            Assert.Equal(0, Run("c", "zip", P("s", "1.txt"), "-o:" + P("e.zip"), "-p:pw"));
            OnUi(() =>
            {
                var pf = new ProgressForm(new[] { P("e.zip") }, ExtractMode.Folder, null);
                // Three windows are expected in turn: the first password prompt, the prompt again
                // after the wrong password, and the result window, which is only closed.
                Modal(pf, () => pf.ShowDialog(), f =>
                {
                    // A dialog made on the worker's thread would need Invoke from this one.
                    Assert.False(f.InvokeRequired);
                    Find<TextBox>(f).Text = "wrong";
                    Click(f, "확인");
                }, f =>
                {
                    Assert.Contains("맞지 않아요", TextOf(f));
                    Click(f, "취소");
                }, f => f.Close());
                // The report read after the dialog closes names the archive as stopped.
                Assert.Contains("e.zip: 그만뒀어요", Report(pf));
            });
            // The folder for e.zip is gone, so cancelling at the prompt leaves nothing behind.
            Assert.False(Directory.Exists(P("e")));
        }

        [Fact]
        public void ConflictChoiceAppliesToTheRest()
        {
            // Both names inside n.zip already exist in d with other contents, so unpacking here
            // clashes twice.
            Write("s/1.txt", "new"); Write("s/2.txt", "new");
            Assert.Equal(0, Run("c", "zip", P("s", "1.txt"), P("s", "2.txt"), "-o:" + P("n.zip")));
            Write("d/1.txt", "old"); Write("d/2.txt", "old");
            OnUi(() =>
            {
                var pf = new ProgressForm(new[] { P("n.zip") }, ExtractMode.Here, P("d"));
                // Only one conflict dialog is answered: ticking the box applies the choice to the
                // second clash, and any further dialog would stay open until the deadline.
                Modal(pf, () => pf.ShowDialog(), f =>
                {
                    Assert.IsType<ConflictDialog>(f);
                    Find<CheckBox>(f).Checked = true;
                    Click(f, "이름 바꾸기");
                });
            });
            // Renaming keeps the old file and gives the new one a numbered name: 1.txt becomes "1
            // (2).txt".
            Assert.Equal("old", File.ReadAllText(P("d", "1.txt")));
            Assert.Equal("new", File.ReadAllText(P("d", "1 (2).txt")));
            Assert.Equal("new", File.ReadAllText(P("d", "2 (2).txt")));
        }

        [Fact]
        public void StopRemovesTheFolderTheRunMade()
        {
            Tree("top");
            Assert.Equal(0, Run("c", "zip", P("top"), "-o:" + P("big.zip"), "-p:pw"));
            OnUi(() =>
            {
                // The third argument is null here, while the conflict test passes the target
                // folder together with ExtractMode.Here.
                var pf = new ProgressForm(new[] { P("big.zip") }, ExtractMode.Folder, null);
                // Stopped while it waits for the password: the right one is given, and the run
                // stops at the next file.
                Modal(pf, () => pf.ShowDialog(), f =>
                {
                    // The password prompt is up and the output folder already exists, so the run
                    // made it before asking.
                    Assert.True(Directory.Exists(P("big")));
                    // The stop button on the progress window works even though the prompt disables
                    // it, because Click calls OnClick directly.
                    Click(pf, "그만두기");
                    Find<TextBox>(f).Text = "pw";
                    Click(f, "확인");
                }, f => { Assert.Contains("big.zip: 그만뒀어요. 새로 만들던 폴더는 깨끗이 정리했어요.", TextOf(f)); f.Close(); });
            });
            // The folder this run created is removed after the stop.
            Assert.False(Directory.Exists(P("big")));
        }

        [Fact]
        public void DropModeAndBoxesAreKeptInTheRegistry()
        {
            OnUi(() =>
            {
                using (var m = new MainForm())
                {
                    m.Show();
                    // PerformClick runs the radio button's own click handling, which selects it
                    // and sets the drop mode.
                    Find<RadioButton>(m, "압축 이름 폴더에").PerformClick();
                    Find<CheckBox>(m, "인터넷에서").Checked = false;
                    Find<CheckBox>(m, "휴지통으로").Checked = true;
                }
                // Values are expected under HKCU: the mode is stored by name, and the two boxes as
                // 0 and 1.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\GaltaLia\BPack"))
                {
                    Assert.Equal("Folder", k.GetValue("DropMode"));
                    Assert.Equal(0, k.GetValue("Zone"));
                    Assert.Equal(1, k.GetValue("TrashOriginal"));
                }
                // A fresh window reads the stored values back into its controls.
                using (var m = new MainForm())
                {
                    m.Show();
                    Assert.True(Find<RadioButton>(m, "압축 이름 폴더에").Checked);
                    Assert.False(Find<CheckBox>(m, "인터넷에서").Checked);
                }
            });
        }

        [Fact]
        public void TheMenuButtonAddsAndRemovesTheVerbs()
        {
            // Starting unregistered makes the first click an add and the second a remove.
            if (ShellRegistry.IsRegistered()) ShellRegistry.Unregister();
            OnUi(() =>
            {
                using (var m = new MainForm())
                {
                    m.Show();
                    Click(m, "탐색기 메뉴에");
                    Assert.NotNull(Find<Label>(m, "메뉴에 들어 있어요"));
                    // The extract verb for .7z runs the program's .exe with --extract and the
                    // quoted file; folders get --pack.
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\SystemFileAssociations\.7z\shell\BPack.Extract\command"))
                        Assert.EndsWith(".exe\" --extract \"%1\"", (string)k.GetValue(null));
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\BPack.Pack\command"))
                        Assert.Contains("--pack \"%1\"", (string)k.GetValue(null));
                    Click(m, "탐색기 메뉴에");
                    Assert.NotNull(Find<Label>(m, "메뉴에 없어요"));
                    // After removal the pack verb under * is gone as well.
                    Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\BPack.Pack"));
                }
            });
        }

        [Fact]
        public void CreateWindowMakesAZipWithItsLevelAndPassword()
        {
            string src = Tree("top");
            OnUi(() =>
            {
                using (var cf = new CreateForm(new[] { src }))
                {
                    Modal(null, () => cf.ShowDialog(), f =>
                    {
                        // The format box is found by its current text, and setting it by the
                        // enum's value assumes its items follow CreateFormat's order.
                        Find<ComboBox>(f, "ZIP").SelectedIndex = (int)CreateFormat.Zip;
                        // The level box is found by its current text, then set to index 9.
                        Find<ComboBox>(f, "5 · 보통").SelectedIndex = 9;
                        Assert.NotNull(Find<Label>(f, "ZIP 은 「작게」"));
                        // Searching with "" returns the first text box on the window, which the
                        // test uses for the password.
                        Find<TextBox>(f, "").Text = "pw";
                        Click(f, "압축하기");
                    });
                    // The window reports OK and the output goes next to the source folder, named
                    // after it.
                    Assert.Equal(DialogResult.OK, cf.DialogResult);
                    Assert.Equal(P("top.zip"), cf.Options.OutputPath);
                    var cp = new CreateProgressForm(cf.Sources, cf.Options);
                    Modal(cp, () => cp.ShowDialog(), f => { Assert.Contains("「보통」으로 만들어요", TextOf(f)); f.Close(); });
                }
            });
            // Without the password the extract returns 4 and succeeds only with it, so the archive
            // is encrypted.
            Assert.Equal(4, Run("x", P("top.zip"), "-o:" + P("x")));
            Assert.Equal(0, Run("x", P("top.zip"), "-o:" + P("x"), "-p:pw"));
            // The unpacked tree matches the source, file for file.
            SameTree(src, P("x", "top"));
        }

        [Fact]
        public void AnUnreadableFileAsksAndTheOriginalsGoToTheTrashOnlyWhenNothingWasSkipped()
        {
            string src = Tree("top");
            Settings.TrashOriginal = true;
            // Every entry whose name ends in b.bin fails to read, so the create window asks once
            // about that file.
            Creator.TestReadFault = (entry, taken) => entry.EndsWith("b.bin");
            var o = new CreateOptions { Format = CreateFormat.SevenZip, OutputPath = P("a.7z") };
            OnUi(() =>
            {
                var cp = new CreateProgressForm(new[] { src }, o);
                // The first step answers the read question; the second is the result window, which
                // reports the originals kept.
                Modal(cp, () => cp.ShowDialog(), f => Click(f, "건너뛰기"),
                    f => { Assert.Contains("원본 유지: 건너뛴 파일이 있어요", TextOf(f)); f.Close(); });
            });
            // Even with a skipped file the archive is written, and the source stays where it was.
            Assert.True(File.Exists(P("a.7z")) && Directory.Exists(src));
            Creator.TestReadFault = null;
            o.OutputPath = P("b.7z");
            OnUi(() =>
            {
                var cp = new CreateProgressForm(new[] { src }, o);
                Modal(cp, () => cp.ShowDialog(), f => { Assert.Contains("휴지통으로 보냈어요", TextOf(f)); f.Close(); });
            });
            // With nothing skipped, the source folder moves into the test's trash under its own
            // name.
            Assert.False(Directory.Exists(src));
            Assert.True(Directory.Exists(P("xdg", "Trash", "files", "top")));
        }

        // ---- Explorer verbs, the pick window, the install question, the sample window (Program.Main) ----

        static int Main(params string[] args) { return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }

        /// <summary>The command line the menu verb under key runs, split as Explorer would after putting path in for %1.</summary>
        static string[] Verb(string key, string path)
        {
            // Fills in path and splits on quotes. For example, a command line made of the quoted
            // exe, then --extract, then "%1", with path P, splits into an empty part, the exe, "
            // --extract ", P and an empty part. Odd indexes (quoted parts) are kept, along with
            // unquoted parts that are not blank; all are trimmed, and Skip(1) drops the exe,
            // leaving --extract and P.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + key + @"\command"))
                return ((string)k.GetValue(null)).Replace("%1", path).Split('"').Where((part, i) => i % 2 == 1 || part.Trim().Length > 0).Select(x => x.Trim()).Skip(1).ToArray();
        }

        [Fact]
        public void RegisteredVerbsDoTheirJobs()
        {
            string src = Tree("top");
            // The verbs are registered with this test host's path, and Main is called in-process
            // with the arguments each verb would pass.
            ShellRegistry.Register(Application.ExecutablePath);
            // The folder verb opens the create window with the folder as its only source; clicking
            // makes top.zip next to it.
            OnUi(() => Modal(null, () => Main(Verb(@"Directory\shell\BPack.Pack", src)), f =>
            {
                Assert.Equal(new[] { src }, ((CreateForm)f).Sources);
                Click(f, "압축하기");
            }));
            Directory.Delete(src, true);
            // With the source deleted, the .zip extract verb rebuilds top/a.txt from the archive;
            // no steps are given, so every window it shows has to close by itself before the
            // deadline.
            OnUi(() => Modal(null, () => Main(Verb(@"SystemFileAssociations\.zip\shell\BPack.Extract", P("top.zip")))));
            Assert.Equal("가나다 abc", File.ReadAllText(P("top", "a.txt")));
            // A double-click on an archive, once the default-apps page has picked the ProgID that .zip offers.
            Directory.Delete(src, true);
            string progId;
            // Single fails unless .zip lists exactly one ProgID starting with BPack.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.zip\OpenWithProgids")) progId = k.GetValueNames().Single(n => n.StartsWith("BPack"));
            OnUi(() => Modal(null, () => Main(Verb(progId + @"\shell\open", P("top.zip")))));
            Assert.Equal("가나다 abc", File.ReadAllText(P("top", "a.txt")));
        }

        [Fact]
        public void TwoArchivesStartedTogetherAreBothUnpacked()
        {
            TwoZips();
            Settings.DropMode = ExtractMode.Smart;
            Settings.OpenFolder = true;
            // Putting the stubs directory first on PATH makes the programs the app starts be found
            // there, and their output is read back below.
            string exe = typeof(Program).Assembly.Location, stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // As Explorer does it: one process per selected item, started together.
            var ps = new[] { "a.zip", "b.zip" }.Select(n =>
            {
                // Two separate processes are started on the built program, each given one archive,
                // as Explorer does for a multi-selection.
                var si = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" --extract \"" + P(n) + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                si.EnvironmentVariables["PATH"] = stubs + ":" + si.EnvironmentVariables["PATH"];
                return System.Diagnostics.Process.Start(si);
            }).ToList();
            // A process still running after 60 s is killed, so the output can still be read and
            // the checks fail rather than hang.
            foreach (var p in ps) if (!p.WaitForExit(60000)) p.Kill();
            string said = string.Concat(ps.Select(p => p.StandardOutput.ReadToEnd()));
            // Smart mode puts each archive's single file straight into the test folder.
            Assert.Equal("1", File.ReadAllText(P("1.txt")));
            Assert.Equal("2", File.ReadAllText(P("2.txt")));
            // One leader unpacks both in one window and shows the result once; two would each show theirs.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(said, "explorer.exe:"));
        }

        [Fact]
        public void PickTakesOnlyTheTickedItemsRelistsAndTests()
        {
            // The archive stores its names in code page 949; the trailing slash makes the first
            // entry a folder.
            using (var z = new System.IO.Compression.ZipArchive(File.Create(P("k.zip")), System.IO.Compression.ZipArchiveMode.Create, false, System.Text.Encoding.GetEncoding(949)))
                foreach (string n in new[] { "사진/", "사진/여름.txt", "문서/보고서.txt", "메모.txt", "기타.txt" })
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
            Settings.DropMode = ExtractMode.Here;
            OnUi(() =>
            {
                Modal(null, () => Main("--pick", P("k.zip")), f =>
                {
                    var list = Find<ListView>(f);
                    var names = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                    Assert.Contains("메모.txt", names);
                    Find<ComboBox>(f).SelectedIndex = 2;    // UTF-8: the CP949 names no longer read
                    Assert.DoesNotContain("메모.txt", list.Items.Cast<ListViewItem>().Select(i => i.Text));
                    // Index 1 is the encoding that reads the names again, so the tick loop below
                    // can match them.
                    Find<ComboBox>(f).SelectedIndex = 1;
                    // Only the folder, shown with a backslash, and one top-level file are ticked.
                    foreach (ListViewItem it in list.Items) it.Checked = it.Text == "사진\\" || it.Text == "메모.txt";
                    Click(f, "풀기");
                });
                // The second run ticks the box labelled 확인, and its result window is expected to
                // mention 확인한 범위.
                Modal(null, () => Main("--pick", P("k.zip")), f =>
                {
                    Find<CheckBox>(f, "확인").Checked = true;
                    Click(f, "풀기");
                }, f => { Assert.Contains("확인한 범위", TextOf(f)); f.Close(); });
            });
            // Only the ticked items were written: the folder's file and the one text file, next to
            // the archive; the second run added nothing.
            Assert.Equal(new[] { "k.zip", "메모.txt", "사진/여름.txt" }, Hashes(Dir).Keys.OrderBy(k => k));
        }

        [Fact]
        public void TheInstallQuestionComesOnceAndUninstallUndoesIt()
        {
            const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaltaLia.BPack";
            bool asked = Settings.InstallAsked;
            try
            {
                // Uninstalling first makes sure the install question starts from a clean state.
                Main("--uninstall");
                Settings.InstallAsked = false;
                OnUi(() =>
                {
                    // Answering the question with install registers the verbs and the uninstall
                    // entry, then the main window opens.
                    Modal(null, () => Main(), f => Click(f, "설치하기"), f => { Assert.IsType<MainForm>(f); f.Close(); });
                    Assert.True(ShellRegistry.IsRegistered());
                    using (var k = Registry.CurrentUser.OpenSubKey(uninstall)) Assert.Equal(AppInfo.DisplayName, k.GetValue("DisplayName"));
                    // A second start goes straight to the main window, so the question comes only
                    // once.
                    Modal(null, () => Main(), f => { Assert.IsType<MainForm>(f); f.Close(); });
                });
                // --uninstall removes the verbs, the uninstall entry, the archive ProgID and its
                // OpenWithProgids listing.
                Main("--uninstall");
                Assert.False(ShellRegistry.IsRegistered());
                Assert.Null(Registry.CurrentUser.OpenSubKey(uninstall));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\BPack.Archive"));
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.rar\OpenWithProgids")) Assert.DoesNotContain("BPack.Archive", k.GetValueNames());
                Settings.InstallAsked = false;
                OnUi(() =>
                {
                    // Declining also opens the main window, registers nothing and is not asked
                    // again on the next start.
                    Modal(null, () => Main(), f => Click(f, "설치하지 않고 쓰기"), f => { Assert.IsType<MainForm>(f); f.Close(); });
                    Modal(null, () => Main(), f => { Assert.IsType<MainForm>(f); f.Close(); });
                });
                Assert.False(ShellRegistry.IsRegistered());
            }
            finally { Settings.InstallAsked = asked; }
        }

        [Fact]
        public void ShotsShowsTheSampleWindowUntilClosed()
        {
            try
            {
                // The sample window is found by text it shows and closed by the step.
                OnUi(() => Modal(null, () => Main("--shots"), f =>
                {
                    Assert.Contains("가족 사진 2024.zip", TextOf(f));
                    f.Close();
                }));
            }
            finally { SimHook.ShotsMode = false; }
        }
    }
}
