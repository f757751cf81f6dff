/*
 * Shows progress while Creator.Create runs on a long-running task. Shown calls Begin, which checks
 * that the engine is available, creates the cancellation source and starts both the task and a 120
 * ms timer. Tick reads the shared CreateProgress counters to drive the bar and the stats line. An
 * unreadable file reaches AskUi on the worker thread, which blocks in Invoke until Ask answers on
 * the window's thread. When the task ends, its continuation hands control to Finished, which
 * clears _cts so the window may close, reports, may send originals to the Recycle Bin and open the
 * folder, then closes.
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
     * 압축 파일을 만들면서 보여 주는 진행창. 만들기는 다른 스레드에서 돌고, 읽지 못한 파일은 이 창의 스레드에서 묻는다.
     * 끝나면 알림·건너뛴 것을 보여 주고, 설정대로 원본을 휴지통으로 보내고 폴더를 연다.
     */
    sealed class CreateProgressForm : Form
    {
        readonly IList<string> _sources;
        readonly CreateOptions _o;
        readonly Label _title, _current, _stats;
        readonly HgBar _bar;
        readonly Button _cancel;
        readonly Timer _timer;
        /// <summary>
        /// Shared with the worker: Creator.Create writes Done, Total, Files and Current while Tick
        /// reads them on the window's thread.
        /// </summary>
        readonly CreateProgress _prog = new CreateProgress();
        readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Non-null only between Begin and Finished; FormClosing treats non-null as still running
        /// and turns a close into a stop.
        /// </summary>
        CancellationTokenSource _cts;

        public CreateProgressForm(IList<string> sources, CreateOptions o)
        {
            _sources = sources;
            _o = o;

            Theme.Apply(this);
            Text = "보따리 — 압축하기";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(520, 168);

            _title = new Label
            {
                Text = o.OutputPath != null ? Path.GetFileName(o.OutputPath) : Creator.FormatLabel(o.Format),
                Location = new Point(18, 14),
                Size = new Size(484, 26),
                Font = Theme.Bold,
                AutoEllipsis = true,
            };
            _current = new Label
            {
                Text = "담을 파일을 세는 중…",
                Location = new Point(18, 44),
                Size = new Size(484, 22),
                ForeColor = Theme.Muted,
                AutoEllipsis = true,
            };
            _bar = new HgBar { Location = new Point(18, 72), Size = new Size(484, 18), Maximum = 1000 };
            _stats = new Label { Location = new Point(18, 98), Size = new Size(380, 22), ForeColor = Theme.Muted };
            _cancel = Theme.Btn("그만두기", accent: false);
            _cancel.Location = new Point(410, 124);
            _cancel.Click += (s, e) => Stop();
            Controls.AddRange(new Control[] { _title, _current, _bar, _stats, _cancel });

            // About eight updates a second; the labels and bar change only here and in Finished.
            _timer = new Timer { Interval = 120 };
            _timer.Tick += (s, e) => Tick();
            // Begin waits for Shown so the window has a handle before the worker can call Invoke
            // through AskUi.
            Shown += (s, e) => Begin();
            // As in ProgressForm: closing while it runs only cancels; Finished closes for real.
            FormClosing += (s, e) => { if (_cts != null) { Stop(); e.Cancel = true; } };
        }

        void Stop()
        {
            // Only asks the task to stop; Finished closes the window once the task has ended. The
            // disabled button also keeps Tick from replacing the "그만두는 중…" text.
            if (_cts != null) { _cts.Cancel(); }
            _cancel.Enabled = false;
            _current.Text = "그만두는 중…";
        }

        void Begin()
        {
            // Checked before _cts exists, so the Close below passes FormClosing instead of being
            // turned into a stop.
            if (!Creator.EngineAvailable(_o.Format))
            {
                MessageBox.Show(this, "이 Windows 에서는 " + Creator.FormatLabel(_o.Format) + " 압축을 쓸 수 없어요.", "보따리");
                Close();
                return;
            }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            var ui = new AskUi(this);
            _sw.Start();
            _timer.Start();
            // As in ProgressForm: the task's end comes back to this thread, which reads its result.
            Task.Factory.StartNew(() => Creator.Create(_sources, _o, ui, _prog, token),
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(t => BeginInvoke(new Action(() => Finished(t))));
        }

        void Tick()
        {
            // Interlocked.Read gives whole 64-bit values even in a 32-bit process, where a plain
            // long read could be torn halfway through a write.
            long done = Interlocked.Read(ref _prog.Done);
            long total = Interlocked.Read(ref _prog.Total);
            if (total > 0)
            {
                // Marquee while the total is still 0, that is while files are being counted; a
                // continuous bar once there is a total to measure against.
                if (_bar.Style != ProgressBarStyle.Continuous) { _bar.Style = ProgressBarStyle.Continuous; }
                // 0..1000 as in ProgressForm: 3 of 4 gives 750.
                _bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000L / total));
            }
            else if (_bar.Style != ProgressBarStyle.Marquee) { _bar.Style = ProgressBarStyle.Marquee; }
            // Read once so the null check and the label see the same string even if the worker
            // changes it in between.
            string cur = _prog.Current;
            if (cur != null && _cancel.Enabled) { _current.Text = cur; }
            double sec = _sw.Elapsed.TotalSeconds;
            // No speed before 0.3 seconds, when tiny elapsed times give wild numbers; 31,457,280
            // bytes after 2 s gives Human(15,728,640) = "15.0 MB/s".
            string speed = sec > 0.3 && total > 0 ? " · " + ConflictDialog.Human((long)(done / sec)) + "/s" : "";
            // Integer percent: 750 of 1000 gives 75; without a total only the file count shows.
            _stats.Text = (total > 0 ? (done * 100 / total) + "% · " : "") + "파일 " + _prog.Files + "개" + speed;
        }

        void Finished(Task<CreateResult> t)
        {
            // One last Tick shows the final counts; _cts goes null before Close so FormClosing
            // lets the window shut.
            _timer.Stop();
            Tick();
            _cts = null;
            var report = new List<string>();
            CreateResult r = null;
            // A task canceled through its token and one faulted with OperationCanceledException
            // get the same words.
            if (t.IsCanceled) { report.Add("그만뒀어요. 만들던 파일은 지웠어요."); }
            else if (t.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException the task wraps its error in.
                Exception ex = t.Exception.GetBaseException();
                if (ex is OperationCanceledException) { report.Add("그만뒀어요. 만들던 파일은 지웠어요."); }
                else if (ex is CreateAbortedException) { report.Add(ex.Message + "\n만들던 파일은 지웠어요."); }
                else { report.Add("만들지 못했어요 — " + Creator.Explain(ex)); }
            }
            else
            {
                // Result is read only on this branch, where the task neither faulted nor was
                // canceled.
                r = t.Result;
                if (r.Failed.Count > 0)
                {
                    // At most 8, as in ProgressForm.
                    report.Add("파일 " + r.Files + "개를 담았고 " + r.Failed.Count + "개는 건너뛰었어요.\n  "
                        + string.Join("\n  ", r.Failed.Take(8)) + (r.Failed.Count > 8 ? "\n  …" : ""));
                }
                if (r.Warnings.Count > 0)
                {
                    report.Add("알림 " + r.Warnings.Count + "건\n  " + string.Join("\n  ", r.Warnings.Take(6))
                        + (r.Warnings.Count > 6 ? "\n  …" : ""));
                }
                // Originals are considered only after a run that finished without fault or
                // cancellation.
                if (Settings.TrashOriginal) { TrashSources(r, report); }
            }

            if (report.Count > 0)
            {
                MessageBox.Show(this, string.Join("\n\n", report), "보따리", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // r stays null after a failure or a stop, so hasOutput is false then; ForceLong lets
            // the check reach long paths.
            bool hasOutput = r != null && File.Exists(PathGuard.ForceLong(r.OutputPath));
            if (Creator.ShouldOpenFolder(hasOutput, Settings.OpenFolder)) { ProgressForm.OpenInExplorer(r.OutputPath); }
            Close();
        }

        /// <summary>
        /// The originals go to the Recycle Bin as Cli's `c … --trash` sends them: none when
        /// anything was skipped, and never a folder that holds the new archive (binning it would
        /// take the archive along).
        /// </summary>
        void TrashSources(CreateResult r, List<string> report)
        {
            // One skipped or failed file keeps every original, not just that one.
            if (r.Failed.Count > 0 || r.Skipped > 0) { report.Add("원본 유지: 건너뛴 파일이 있어요."); return; }
            int n = 0;
            foreach (string p in _sources)
            {
                // Checked for each source in turn, so a folder holding the new archive stays while
                // its siblings can still go.
                if (RecycleBin.ContainsOutput(p, r.OutputPath))
                {
                    report.Add("원본 유지: " + Path.GetFileName(p) + " — 만든 압축 파일이 그 안에 있어서 그대로 두었어요");
                    continue;
                }
                string why;
                // On failure Send gives its reason through why, and that source stays where it is.
                if (RecycleBin.Send(p, out why)) { n++; }
                else { report.Add("원본 유지: " + Path.GetFileName(p) + " — " + why); }
            }
            if (n > 0) { report.Add("원본 " + n + "개를 휴지통으로 보냈어요. (휴지통에서 되돌릴 수 있어요)"); }
        }

        /// <summary>Asks about an unreadable file on the window's thread while the worker waits.</summary>
        sealed class AskUi : ICreateUi
        {
            readonly Form _owner;
            public AskUi(Form owner) { _owner = owner; }

            /// <summary>
            /// Called on the worker thread; Invoke runs Ask on the window's thread and holds the
            /// worker until it returns, and the boxed answer is cast back.
            /// </summary>
            public ErrorAction OnError(string path, string message)
            {
                return (ErrorAction)_owner.Invoke(new Func<ErrorAction>(() => Ask(_owner, path, message)));
            }
        }

        /// <summary>
        /// 건너뛰기 / 모두 건너뛰기 / 그만두기. Closing the window without a button stops, the
        /// safe answer when nobody said to go on.
        /// </summary>
        static ErrorAction Ask(Form owner, string path, string message)
        {
            var answer = ErrorAction.Abort;
            using (var f = new Form())
            {
                Theme.Apply(f);
                f.Text = "보따리";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(440, 140);
                var text = new Label
                {
                    Text = "이 파일을 읽지 못했어요.\n" + Path.GetFileName(path) + " — " + message,
                    Location = new Point(20, 16),
                    Size = new Size(400, 60),
                    AutoEllipsis = true,
                };
                var skip = Theme.Btn("건너뛰기", accent: true);
                skip.Location = new Point(20, 92);
                var skipAll = Theme.Btn("모두 건너뛰기", accent: false);
                skipAll.Location = new Point(130, 92);
                var stop = Theme.Btn("그만두기", accent: false);
                stop.Location = new Point(240, 92);
                // Each button records its answer before closing; ShowDialog returns once the form
                // closes.
                skip.Click += (s, e) => { answer = ErrorAction.Skip; f.Close(); };
                skipAll.Click += (s, e) => { answer = ErrorAction.SkipAll; f.Close(); };
                stop.Click += (s, e) => { answer = ErrorAction.Abort; f.Close(); };
                f.Controls.AddRange(new Control[] { text, skip, skipAll, stop });
                Theme.Place(f, () =>
                {
                    float k = Theme.Factor(f);
                    skipAll.Left = skip.Right + (int)(10 * k);
                    stop.Left = skipAll.Right + (int)(10 * k);
                }, new Control[] { skip, skipAll, stop });
                // Modal over the progress window; the answer survives the using block, which
                // disposes the form.
                f.ShowDialog(owner);
            }
            return answer;
        }
    }
}
