/*
 * Extracts a queue of archives one after another. Next dequeues one archive and runs Extractor.Run
 * on a long-running task. Its continuation posts Finished back to the UI thread, which adds report
 * lines and calls Next again until the queue is empty and Done shows everything at once. A 120 ms
 * timer polls the ExtractProgress counters that the worker updates. Both the cancel button and
 * closing the window go through StopAll, which empties the queue and cancels the token. Template
 * must be set before the window is shown to affect any archive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GaltaLia
{

    /*
     * 압축 파일을 하나씩 풀면서 보여 주는 진행창.
     *
     * 돌리는 스레드의 결과는 Task로 받아 오류를 놓치지 않고, 다 끝나면 모은 보고를 한 번에 보여 줍니다.
     */
    sealed class ProgressForm : Form
    {
        /// <summary>
        /// Holds the archives not yet started. StopAll clears it so the current run is the last.
        /// </summary>
        readonly Queue<string> _queue;
        readonly ExtractMode _mode;
        /// <summary>
        /// May be null; it is passed unchanged as DestRoot for every archive.
        /// </summary>
        readonly string _destRoot;
        readonly Label _title, _current, _stats;
        readonly HgBar _bar;
        readonly Button _cancel;
        readonly Timer _timer;
        readonly List<string> _report = new List<string>();
        /// <summary>
        /// Non-null only while an archive is running: Next creates it and Finished clears it.
        /// FormClosing uses it as the busy flag.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Shared with the worker thread. Tick reads its Done and Total counters with Interlocked.
        /// </summary>
        ExtractProgress _prog;
        ExtractOptions _opts;
        Stopwatch _sw;
        /// <summary>
        /// Output path of the last finished non-test run. Done opens it only when there is nothing
        /// to report.
        /// </summary>
        string _lastOutput;

        /*
         * 고르기 창에서 고른 값 묶음. 고른 항목·문자셋·확인만 여부를 ExtractOptions로 넘긴다.
         */
        public ExtractOptions Template;
        /// <summary>
        /// Copied from Template in Next. It changes the report wording and blocks trashing the
        /// original and opening the output folder.
        /// </summary>
        bool _testOnly;

        /*
         * mode: 푸는 방식. destRoot: 풀 기준 폴더.
         */
        public ProgressForm(IEnumerable<string> archives, ExtractMode mode, string destRoot)
        {
            _queue = new Queue<string>(archives);
            _mode = mode;
            _destRoot = destRoot;

            Theme.Apply(this);
            Text = "보따리";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(520, 168);

            _title = new Label
            {
                Location = new Point(18, 14),
                Size = new Size(484, 26),
                Font = Theme.Bold,
                AutoEllipsis = true,
            };
            _current = new Label
            {
                Location = new Point(18, 44),
                Size = new Size(484, 22),
                ForeColor = Theme.Muted,
                AutoEllipsis = true,
            };
            // A maximum of 1000 gives per-mille resolution. Tick scales done/total onto 0 to 1000.
            _bar = new HgBar
            {
                Location = new Point(18, 72),
                Size = new Size(484, 18),
                Maximum = 1000,
            };
            _stats = new Label
            {
                Location = new Point(18, 98),
                Size = new Size(400, 22),
                ForeColor = Theme.Muted,
            };
            _cancel = Theme.Btn("그만두기", accent: false);
            _cancel.Location = new Point(410, 124);
            _cancel.Click += (s, e) => StopAll();

            Controls.AddRange(new Control[] { _title, _current, _bar, _stats, _cancel });

            // A WinForms timer ticks on the UI thread, so Tick can update labels directly.
            _timer = new Timer { Interval = 120 };
            _timer.Tick += (s, e) => Tick();
            // The sample window (--shots) has nothing queued and stays as it is until closed.
            Shown += (s, e) => { if (!SimHook.ShotsMode) { Next(); } };
            // While a run is active, closing asks it to stop and is refused. The queue is now
            // empty, so Finished reaches Done, which closes the window once _cts is null.
            FormClosing += (s, e) => { if (_cts != null) { StopAll(); e.Cancel = true; } };
        }

        /* 미리 보기용 표본 창. */
        public static ProgressForm PreviewSample()
        {
            // Has an empty queue, and its labels and bar are filled directly without running
            // anything.
            var f = new ProgressForm(new string[0], ExtractMode.Smart, null);
            f._title.Text = "가족 사진 2024.zip";
            f._current.Text = @"가족 사진\여름 여행\DSC_0412.jpg";
            f._bar.Value = 420;
            f._stats.Text = "42% · 파일 1,284개 · 186.4 MB/s · 남은 시간 약 9초";
            return f;
        }

        void StopAll()
        {
            // The queue is cleared first so that Finished's call to Next goes straight to Done.
            // The button is disabled so a second stop cannot be requested.
            _queue.Clear();
            if (_cts != null) { _cts.Cancel(); }
            _cancel.Enabled = false;
            _current.Text = "그만두는 중…";
        }

        void Next()
        {
            if (_queue.Count == 0) { Done(); return; }

            string arc = _queue.Dequeue();
            _title.Text = Path.GetFileName(arc);
            _current.Text = "여는 중…";
            _bar.Value = 0;

            // A new token source, progress object and stopwatch for each archive restart the
            // counters, speed and time estimate.
            _cts = new CancellationTokenSource();
            _prog = new ExtractProgress();
            _sw = Stopwatch.StartNew();
            var o = new ExtractOptions
            {
                Mode = _mode,
                DestRoot = _destRoot,
                PropagateZone = Settings.Zone,
                Conflict = ConflictAction.Ask,
            };
            // Without Template, the selection, charset and test-only values keep their
            // ExtractOptions defaults.
            if (Template != null)
            {
                o.Selection = Template.Selection;
                o.NameCharset = Template.NameCharset;
                o.TestOnly = Template.TestOnly;
                // 이상 없는지만 확인할 때는 풀어 내는 파일이 없다.
                if (o.TestOnly) { o.PropagateZone = false; }
                _testOnly = o.TestOnly;
            }
            // Kept so Finished can read UsedStaging after a cancelled run.
            _opts = o;
            var ui = new GuiUi(this);

            _timer.Start();

            // The token goes to both StartNew and Run. If it is cancelled before the task starts,
            // the task ends Canceled rather than faulted. ContinueWith runs on every outcome, and
            // BeginInvoke moves Finished onto the UI thread.
            var token = _cts.Token;

            /*
             * 끝은 Task로 받아 UI 스레드에서 Finished가 Result/Exception을 살핀다.
             */
            Task.Factory.StartNew(() => Extractor.Run(arc, o, ui, _prog, token),
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(t => BeginInvoke(new Action(() => Finished(arc, t))));
        }

        void Tick()
        {
            if (_prog == null) { return; }
            // Interlocked.Read gives whole 64-bit values even while the worker is writing them.
            long done = Interlocked.Read(ref _prog.Done);
            long total = Interlocked.Read(ref _prog.Total);

            if (total > 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous) { _bar.Style = ProgressBarStyle.Continuous; }
                // For example, done 3,000,000 of total 12,000,000 gives 250, a quarter of the bar.
                // The clamp keeps the value within 0 to 1000 even if done exceeds total. An
                // unknown total (0) switches the bar to marquee instead.
                _bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000L / total));
            }
            else if (_bar.Style != ProgressBarStyle.Marquee)
            {
                _bar.Style = ProgressBarStyle.Marquee;
            }

            string cur = _prog.Current;
            if (cur != null) { _current.Text = cur; }

            double sec = _sw.Elapsed.TotalSeconds;
            // Speed is done per elapsed second, formatted by ConflictDialog.Human. It is shown
            // only after 0.3 s and when the total is known.
            string speed = sec > 0.3 && total > 0 ? ConflictDialog.Human((long)(done / sec)) + "/s" : "";
            string eta = "";
            if (total > 0 && done > 0 && sec > 1)
            {
                // The estimate extrapolates the average rate. With sec = 10, done = 250 and total
                // = 1000, left is 30 and shows "약 30초". A left of 150 shows ceil(2.5), which is
                // "3분".
                double left = sec * (total - done) / done;
                eta = " · 남은 시간 약 " + (left < 60 ? Math.Ceiling(left) + "초" : Math.Ceiling(left / 60) + "분");
            }
            // Integer division truncates the percentage, so 999 of 1000 shows 99%.
            _stats.Text = (total > 0 ? (done * 100 / total) + "% · " : "") + "파일 " + _prog.Files + "개 · " + speed + eta;
        }

        void Finished(string arc, Task<ExtractResult> t)
        {
            // The timer is stopped first, then one more Tick shows the final counters before the
            // report is written.
            _timer.Stop();
            Tick();

            string name = Path.GetFileName(arc);
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException. A cancellation thrown
                // inside Run lands in this faulted branch. The message depends on UsedStaging:
                // staged output was removed, otherwise files extracted before the stop stay in
                // place.
                var ex = t.Exception.GetBaseException();
                if (ex is OperationCanceledException)
                {
                    bool staged = _opts != null && _opts.UsedStaging;
                    _report.Add(name + (staged ? ": 그만뒀어요. 새로 만들던 폴더는 깨끗이 정리했어요."
                                               : ": 그만뒀어요. 그만두기 전에 푼 파일은 그 자리에 있어요."));
                }
                else { _report.Add(name + ": 풀지 못했어요 — " + ex.Message); }
            }
            else if (t.IsCanceled)
            {
                // This is reached when the token was cancelled before the task began.
                _report.Add(name + ": 그만뒀어요.");
            }
            else
            {
                var r = t.Result;
                // A test run produces no output to open afterward.
                _lastOutput = _testOnly ? null : r.OutputPath;
                if (_testOnly)
                {
                    // At most the first eight failures are listed under the test result.
                    _report.Add(name + (r.Failed.Count == 0 ? ": 시험 결과 문제가 없어요." : ": 시험 결과 문제가 있어요.")
                        + "\n확인한 범위: " + Extractor.TestCoverage(r.Engine, r.Failed.Count == 0)
                        + (r.Failed.Count > 0 ? "\n  " + string.Join("\n  ", r.Failed.Take(8)) : ""));
                }
                /*
                 * 원본 치우기(옵션): 고른 항목만 푼 것이 아니고, 못 푼 것도 건너뛴 것도 없을 때만 휴지통으로 보낸다.
                 */
                if (!_testOnly && Settings.TrashOriginal && (Template == null || Template.Selection == null)
                    && r.Failed.Count == 0 && r.Skipped == 0)
                {
                    // SendArchive returns how many originals went to the recycle bin and fills
                    // warn with reasons for keeping any. Each warning becomes its own report line.
                    var warn = new List<string>();
                    int n = RecycleBin.SendArchive(arc, warn);
                    if (n > 0)
                    {
                        _report.Add(name + ": 원본 " + n + "개를 휴지통으로 보냈어요. (휴지통에서 되돌릴 수 있어요)");
                    }
                    foreach (var w in warn)
                    {
                        _report.Add(name + ": 원본 유지 — " + w);
                    }
                }
                if (!_testOnly && r.Failed.Count > 0)
                {
                    // Lists at most eight failed entries, and adds an ellipsis line when there are
                    // more.
                    _report.Add(name + ": 파일 " + r.Files + "개를 풀었고 " + r.Failed.Count
                        + "개는 풀지 못했어요.\n  " + string.Join("\n  ", r.Failed.Take(8))
                        + (r.Failed.Count > 8 ? "\n  …" : ""));
                }
                if (r.Warnings.Count > 0)
                {
                    // Warnings are listed up to six, with an ellipsis line when there are more.
                    _report.Add(name + ": 알림 " + r.Warnings.Count + "건\n  " + string.Join("\n  ", r.Warnings.Take(6))
                        + (r.Warnings.Count > 6 ? "\n  …" : ""));
                }
            }

            // Cleared before Next so that Done's Close is not refused. Next creates a new source
            // if another archive remains.
            _cts = null;
            Next();
        }

        void Done()
        {
            // Any report line, including a trash notice, replaces opening the output folder.
            if (_report.Count > 0)
            {
                MessageBox.Show(this, string.Join("\n\n", _report), "보따리", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (_lastOutput != null && Settings.OpenFolder)
            {
                OpenInExplorer(_lastOutput);
            }
            Close();
        }

        public static string ExplorerPath
        {
            // Full path to explorer.exe in the Windows folder, so it is launched directly rather
            // than through the shell.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"); }
        }

        /*
         * 풀린/만든 곳을 열기. 파일이면 폴더에서 그 파일을 선택한 채 보여 준다. 못 여는 경우는 창을 죽이지 않고 그대로 지나간다
         * — 풀기는 이미 끝났다.
         */
        public static void OpenInExplorer(string path)
        {
            try
            {
                // A folder is passed as a quoted path and opens directly. A file uses "/select,"
                // so its parent folder opens with the file highlighted. If the path is neither,
                // nothing is started.
                string args = Directory.Exists(path)
                    ? "\"" + path + "\""
                    : File.Exists(path) ? "/select,\"" + path + "\"" : null;
                if (args == null) { return; }
                // UseShellExecute false starts explorer.exe as a program, with the system
                // directory as its working folder.
                Process.Start(new ProcessStartInfo(ExplorerPath, args) { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory });
            }
            catch (System.ComponentModel.Win32Exception) { /* 지나간다 */ }
        }

    }
}
