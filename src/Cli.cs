/*
 * Runs the console side of the tool. It turns the argument list into extract or create options,
 * calls Extractor or Creator with UI objects that never prompt, prints warnings, failures and
 * totals, and maps each outcome to a numeric exit code. Extract, test and list share one option
 * loop in Run, while create has its own loop in Create. Both loops can read a password from
 * standard input, and a static flag makes the command-line password notice print at most once per
 * process. After a fully clean run, --trash can send the originals to the recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GaltaLia
{
    // 콘솔 판 (같은 DLL). 패널은 GUI 전용이에요.
    //   BPack x <압축 파일> [-o:<풀 곳>] [-m:smart|here|folder] [-p:<암호>] [-y|-n|-r] [-s:<안 경로>…] [-t:<n>]
    //   BPack l <압축 파일> [-p:<암호>]
    //   BPack t <압축 파일> [-p:<암호>] [-y|-n|-r]
    // -s: 하나에 압축 안의 항목(파일·폴더) 경로 하나예요. ';' 로 나누지 않아요.
    // 종료 코드: 0 정상 · 1 일부 파일을 못 풂 · 2 사용법·파일 문제 · 3 취소 · 4 암호 맞지 않음.
    // 안전 결정은 모두 PathGuard 를 거치고, 충돌은 -y/-n/-r 로 미리 정합니다.
    public static class Cli
    {
        /// <summary>
        /// Entry point: args[0] is the verb and args[1] is the archive path, or the format for "c".
        /// The verb is checked only after every option has parsed, so an unknown verb with a bad
        /// option reports the option first.
        /// </summary>
        public static int Run(string[] args)
        {
            // This guarantees args[1] exists, which Create also relies on when it reads the
            // format.
            if (args.Length < 2) { Usage(); return 2; }
            string verb = args[0];
            // Create takes different flags plus bare source paths, so it is dispatched before the
            // extract option loop.
            if (verb == "c") return Create(args);

            string path = args[1];
            // Skip is the default, which matches what NoAskUi answers when a conflict reaches it.
            var o = new ExtractOptions { Conflict = ConflictAction.Skip };
            bool trash = false;
            // Flags are applied in order, so a later one wins; for example "-y -n" ends with Skip.
            foreach (string a in args.Skip(2))
            {
                // A bare "-o:" sets DestRoot to an empty string rather than null, so it counts as
                // given for the selection check further down.
                if (a.StartsWith("-o:")) o.DestRoot = a.Substring(3);
                else if (a == "-m:smart") o.Mode = ExtractMode.Smart;
                else if (a == "-m:here") o.Mode = ExtractMode.Here;
                else if (a == "-m:folder") o.Mode = ExtractMode.Folder;
                else if (a == "-y") o.Conflict = ConflictAction.Overwrite;
                else if (a == "-n") o.Conflict = ConflictAction.Skip;
                else if (a == "-r") o.Conflict = ConflictAction.Rename;
                else if (a.StartsWith("-p:") && a.Length > 3) { o.Password = a.Substring(3); PasswordOnCommandLineNote(); }
                else if (a == "-p" || a == "-p:" || a == "--pw-stdin")
                {
                    // 인자에 암호를 적으면 프로세스 목록에 보여요. 값 없이 -p 만 또는 --pw-stdin 은
                    // 표준 입력에서 받아요 — stdin 이 터미널이면 화면에 보이지 않게 키를 받고,
                    // 파이프로 이어졌으면 첫 줄을 그대로 받아요.
                    o.Password = ReadSecret();
                    // Covers an empty line and a null from ReadSecret when redirected input is
                    // already at end of stream; both exit with code 2.
                    if (string.IsNullOrEmpty(o.Password))
                    {
                        Console.Error.WriteLine("암호를 받지 못했어요(입력이 비어 있어요). 암호 없이 만들지 않고 멈춥니다.");
                        return 2;
                    }
                }
                else if (a.StartsWith("-t:"))
                {
                    // Non-numeric text, 0 or 65 all fail here and exit with 2.
                    if (!int.TryParse(a.Substring(3), out int n) || n < 1 || n > 64)
                        { Console.Error.WriteLine("-t: 는 1~64 사이 숫자로 적어 주세요"); return 2; }
                    o.Threads = n;
                }
                else if (a == "--lib") o.ForceLibArchive = true;
                else if (a == "--own-7z") o.Own7z = true;
                else if (a == "--own-rar") o.OwnRar = true;
                else if (a == "--no-zone") o.PropagateZone = false;
                else if (a == "--no-tar") o.NoTar = true;
                else if (a == "--trash") trash = true;
                else if (a.StartsWith("-s:") && a.Length > 3)
                {
                    // The set is created only when the first -s: appears, so null means no
                    // selection. Names are compared ignoring case, so "A\b.txt" and "a\B.txt"
                    // collapse into one entry.
                    if (o.Selection == null) o.Selection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Slashes become backslashes and outer backslashes are trimmed before the
                    // check, so "/docs/a.txt/" is passed as "docs\a.txt". A null result means
                    // PathGuard rejected the path.
                    string one = PathGuard.ToSafeRelative(a.Substring(3).Replace('/', '\\').Trim('\\'));
                    if (one == null) { Console.Error.WriteLine("-s: 에는 압축 안의 안전한 경로를 적어 주세요: " + a.Substring(3)); return 2; }
                    o.Selection.Add(one); // ';' 로 쪼개지 않아요 — `;` 가 들어간 파일 이름도 그대로예요.
                }
                else if (a.StartsWith("--charset:"))
                {
                    // Takes the text after the ten-character "--charset:" prefix and lowercases
                    // it, so "CP949" is accepted as well. "auto" stores null.
                    string v = a.Substring(10).ToLowerInvariant();
                    if (v == "cp949") o.NameCharset = "CP949"; else if (v == "utf8" || v == "utf-8") o.NameCharset = "UTF-8";
                    else if (v == "auto") o.NameCharset = null; else { Console.Error.WriteLine("--charset: 은 auto · cp949 · utf8 중에서 골라 주세요"); return 2; }
                }
                else { Console.Error.WriteLine("모르는 옵션: " + a); return 2; }
            }

            // The catches below turn a cancel into 3, a wrong password into 4 and anything else
            // into 2. A cancel message that contains the password word also maps to 4.
            try
            {
                // Listing returns before the selection, mode and test handling. Only the password
                // and the charset reach List; -s:, -y and -t: are accepted but have no effect.
                if (verb == "l") return List(path, o);

                // Extracting a selection needs an explicit destination folder; without one, the
                // run exits with 2 before any work starts.
                if (o.Selection != null && verb == "x" && o.DestRoot == null)
                {
                    Console.Error.WriteLine("고른 것만 풀 때는 -o:<풀 곳> 으로 풀 폴더를 적어 주세요.");
                    return 2;
                }
                // 고른 것만 풀 때는 선택한 이름 그대로 두는 게 기본이에요(탐색기도 그래요) — -m: 로 바꾸면 그대로.
                if (o.Selection != null && verb == "x" && !args.Any(a => a.StartsWith("-m:"))) o.Mode = ExtractMode.Here;
                // "t" runs the same extraction path but with TestOnly set.
                if (verb == "t") o.TestOnly = true;
                else if (verb != "x") { Usage(); return 2; }

                // The timer covers only Extractor.Run, not option parsing or printing.
                var sw = Stopwatch.StartNew();
                var prog = new ExtractProgress();
                // NoAskUi never prompts, and CancellationToken.None means a cancel can only come
                // from inside the extractor.
                var result = Extractor.Run(path, o, new NoAskUi(), prog, CancellationToken.None);
                sw.Stop();

                foreach (string w in result.Warnings) Console.Error.WriteLine("주의: " + w);
                foreach (string f in result.Failed) Console.Error.WriteLine("실패: " + f);
                Console.WriteLine("엔진: " + result.Engine);
                Console.WriteLine($"파일 {result.Files}개 · 폴더 {result.Dirs}개 · 건너뜀 {result.Skipped}개 · 실패 {result.Failed.Count}개 · {result.Bytes}바이트 · {sw.Elapsed.TotalSeconds:0.000}초");
                if (result.OutputPath != null) Console.WriteLine("풀린 곳: " + result.OutputPath);
                // The coverage text is chosen from the engine and from whether the failure list is
                // empty.
                if (o.TestOnly) Console.WriteLine("확인한 범위: " + Extractor.TestCoverage(result.Engine, result.Failed.Count == 0));
                // The trash step only ever runs for "x"; a test run never touches the archive.
                if (trash && !o.TestOnly) TrashArchiveAfter(path, o, result);
                // Only failures raise the exit code to 1; skipped files still give 0.
                return result.Failed.Count > 0 ? 1 : 0;
            }
            catch (OperationCanceledException ex) { Console.Error.WriteLine(ex.Message); return ex.Message.Contains("암호") ? 4 : 3; }
            catch (WrongPasswordException) { Console.Error.WriteLine("암호가 맞지 않습니다."); return 4; }
            catch (Exception ex) { Console.Error.WriteLine("오류: " + ex.Message); return 2; }
        }

        /// <summary>원본 보내기: 전부 제대로 풀었을 때만(건너뛰거나 실패가 없을 때).
        /// 압축 안쪽만 풀었으면(-s:) 통째로 보내지 않아요.</summary>
        private static void TrashArchiveAfter(string path, ExtractOptions o, ExtractResult r)
        {
            // A partial extraction keeps the archive whole, whatever the other counts are.
            if (o.Selection != null) { Console.WriteLine("원본 유지: 고른 것만 풀었어요."); return; }
            // Any skip, including a conflict skipped by the default -n, keeps the original.
            if (r.Failed.Count > 0 || r.Skipped > 0)
            { Console.WriteLine("원본 유지: 건너뛰거나 못 푼 파일이 있어요."); return; }
            var kept = new List<string>();
            // Gets the full path and returns how many files it sent; kept is filled with paths it
            // left in place, and each one is printed below.
            int n = RecycleBin.SendArchive(Path.GetFullPath(path), kept);
            if (n > 0) Console.WriteLine($"원본 {n}개를 휴지통으로 보냈어요.");
            foreach (string k in kept) Console.WriteLine("원본 유지: " + k);
        }

        /// <summary>원본 보내기, 묶기 판(건너뛴 것이 있으면 원본을 지켜요). 만든 압축 파일이 안에 든 원본은 그대로 둬요.</summary>
        private static void TrashSourcesAfter(List<string> paths, CreateResult r)
        {
            // Any skip or failure during creation keeps every source, not only the affected ones.
            if (r.Failed.Count > 0 || r.Skipped > 0)
            { Console.WriteLine("원본 유지: 건너뛴 파일이 있어요."); return; }
            int n = 0;
            foreach (string p in paths)
            {
                // A source folder that holds the new archive is never trashed, because that would
                // trash the result too.
                if (RecycleBin.ContainsOutput(p, r.OutputPath))
                { Console.WriteLine("원본 유지: " + Path.GetFileName(p) + " — 만든 압축 파일이 그 안에 있어서 그대로 두었어요"); continue; }
                // Sources are sent one at a time; a refused one is reported with its reason and
                // the loop moves on.
                if (RecycleBin.Send(p, out string why)) n++;
                else Console.WriteLine("원본 유지: " + Path.GetFileName(p) + " — " + why);
            }
            if (n > 0) Console.WriteLine($"원본 {n}개를 휴지통으로 보냈어요.");
        }

        /// <summary>`BPack c …` — 하나의 묶음 파일을 만들어요(zip·7z·tar·tgz·txz·tzst·tbz2).
        /// 종료 코드는 풀기와 같아요(0 정상 · 1 일부 건너뜀 · 2 사용법·만들기 실패 · 3 취소).</summary>
        private static int Create(string[] args)
        {
            // Run has already ensured args[1] exists; an unknown format exits with 2 before any
            // flag is read.
            if (!Creator.TryParseFormat(args[1], out CreateFormat fmt)) { Console.Error.WriteLine("모르는 형식: " + args[1] + " (zip · 7z · tar · tgz · txz · tzst · tbz2)"); return 2; }
            var o = new CreateOptions { Format = fmt };
            // AbortOnError starts false, so by default unreadable items are skipped.
            var cui = new CreateCli();
            var paths = new List<string>();
            bool gather = false, trash = false;
            // Any argument that is not a known flag becomes a source path, including a mistyped
            // flag.
            foreach (string a in args.Skip(2))
            {
                if (a.StartsWith("-o:")) o.OutputPath = a.Substring(3);
                else if (a.StartsWith("-l:"))
                {
                    if (!int.TryParse(a.Substring(3), out int lv) || lv < 0 || lv > 9)
                    { Console.Error.WriteLine("-l: 은 0~9 사이 숫자로 적어 주세요"); return 2; }
                    o.Level = lv;
                }
                else if (a.StartsWith("-p:") && a.Length > 3) { o.Password = a.Substring(3); PasswordOnCommandLineNote(); }
                else if (a == "-p" || a == "-p:" || a == "--pw-stdin")
                {
                    o.Password = ReadSecret();
                    if (string.IsNullOrEmpty(o.Password))
                    { Console.Error.WriteLine("암호를 받지 못했어요(입력이 비어 있어요). 암호 없이 만들지 않고 멈춥니다."); return 2; }
                }
                else if (a.StartsWith("-t:"))
                {
                    if (!int.TryParse(a.Substring(3), out int n) || n < 1 || n > 64)
                    { Console.Error.WriteLine("-t: 는 1~64 사이 숫자로 적어 주세요"); return 2; }
                    o.Threads = n;
                }
                else if (a == "--abort-on-error") cui.AbortOnError = true;
                else if (a == "--no-store-packed") o.StoreCompressed = false;   // 이미 압축된 파일 판별 끄기
                else if (a == "--gather") gather = true;
                else if (a == "--trash") trash = true;
                else paths.Add(a);
            }
            // At least one source path is required.
            if (paths.Count == 0) { Console.Error.WriteLine("압축할 파일이나 폴더를 적어 주세요."); return 2; }
            // 암호가 대상 대답에 따라 무시되는 자리에선, 적었다는 것만으로 안심시키지 않고 알려요.
            string pwNote = Creator.SupportsPassword(fmt) ? Creator.PasswordNote(o.Password) : null;
            // The note is only looked up for formats that support a password, and it goes to
            // standard error.
            if (pwNote != null) Console.Error.WriteLine("주의: " + pwNote);
            try
            {
                if (gather)
                {
                    // Sources are made absolute before gathering. A null result ends the run with
                    // exit code 0 and creates nothing.
                    paths = SelectionGather.Collect("create", paths.Select(Path.GetFullPath).ToList(), 500);
                    if (paths == null) return 0;
                }
                // The engine check runs after gathering, so a gathered list can still stop here
                // with 2.
                if (!Creator.EngineAvailable(fmt))
                { Console.Error.WriteLine("이 Windows 에서는 " + Creator.FormatLabel(fmt) + " 압축을 쓸 수 없어요."); return 2; }
                var sw = Stopwatch.StartNew();
                var r = Creator.Create(paths, o, cui, new CreateProgress(), CancellationToken.None);
                sw.Stop();
                foreach (string w in r.Warnings) Console.Error.WriteLine("주의: " + w);
                foreach (string f in r.Failed) Console.Error.WriteLine("건너뜀: " + f);
                Console.WriteLine("엔진: " + r.Engine);
                Console.WriteLine($"파일 {r.Files}개 · 폴더 {r.Dirs}개 · 건너뜀 {r.Skipped}개 · 원본 {r.Bytes}바이트 → 압축 {r.ArchiveBytes}바이트 · {sw.Elapsed.TotalSeconds:0.000}초");
                Console.WriteLine("만든 파일: " + r.OutputPath);
                // Uses the list after gathering, so the trashed items are the ones that were
                // actually packed.
                if (trash) TrashSourcesAfter(paths, r);
                // Exit 1 when anything was skipped, because the archive then lacks some of the
                // requested items.
                return r.Skipped > 0 ? 1 : 0;
            }
            catch (OperationCanceledException ex) { Console.Error.WriteLine(ex.Message); return 3; }
            catch (CreateAbortedException ex) { Console.Error.WriteLine(ex.Message); return 3; }
            catch (Exception ex) { Console.Error.WriteLine("오류: " + ex.Message); return 2; }
        }

        /// <summary>`l` — 압축 안의 항목을 묻지 않고 나열해요.</summary>
        private static int List(string path, ExtractOptions o)
        {
            try
            {
                // Returns the warnings and engine in result and the entries through the out
                // parameter, without extracting anything.
                var result = Extractor.List(path, o.Password, o.NameCharset, new NoAskUi(), CancellationToken.None, out var entries);
                foreach (string w in result.Warnings) Console.Error.WriteLine("주의: " + w);
                Console.WriteLine($"엔진: {result.Engine} · 항목 {entries.Count}개");
                // Each row shows D or F, the size right-aligned to 12 characters, a marker for
                // encrypted entries, and the path. When the path is null, the raw name is printed
                // with a danger tag, and links get a trailing marker.
                foreach (var e in entries)
                    Console.WriteLine((e.IsDir ? "D " : "F ") + e.Size.ToString().PadLeft(12) + (e.Encrypted ? " 암호 " : "      ") + (e.Path ?? "[위험한 경로] " + e.RawName) + (e.IsLink ? "  (바로 가기)" : ""));
                // Listing returns 0 even when there were warnings.
                return 0;
            }
            catch (OperationCanceledException ex) { Console.Error.WriteLine(ex.Message); return ex.Message.Contains("암호") ? 4 : 3; }
            catch (WrongPasswordException) { Console.Error.WriteLine("암호가 맞지 않습니다."); return 4; }
            catch (Exception ex) { Console.Error.WriteLine("오류: " + ex.Message); return 2; }
        }

        /// <summary>명령줄 -p: 는 프로세스 목록에 보이는 곳이라 한 번 알려요.</summary>
        private static bool _pwNoted;
        /// <summary>
        /// Create and Run can both call this; the static flag means the notice prints at most once
        /// per process.
        /// </summary>
        private static void PasswordOnCommandLineNote()
        {
            if (_pwNoted) return;
            _pwNoted = true;
            Console.Error.WriteLine("알림: 명령줄에 적은 암호는 실행 중 다른 프로그램의 프로세스 목록에 보일 수 있어요. 값 없이 -p 로 두면 입력 창에서, --pw-stdin 이면 표준 입력 첫 줄에서 받아요.");
        }

        /// <summary>값 없이 `-p` 나 `--pw-stdin` 일 때 암호를 받아요.
        /// 표준 입력이 파이프로 이어졌으면(스크립트·자동화) 첫 줄을 그대로 받고, 터미널이면 안내를 표준
        /// 오류로 찍고 화면에 보이지 않게 키를 하나씩 읽어요.</summary>
        private static string ReadSecret()
        {
            // Piped input gives the first line as is, and null when the stream is already at its
            // end.
            if (Console.IsInputRedirected) return Console.In.ReadLine();
            Console.Error.Write("암호: ");
            var sb = new StringBuilder();
            while (true)
            {
                var k = Console.ReadKey(true);
                if (k.Key == ConsoleKey.Enter) break;
                // Backspace on an empty buffer is ignored.
                if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
                // Keys whose character is below space, such as Tab or Escape, are dropped.
                if (k.KeyChar >= ' ') sb.Append(k.KeyChar);
            }
            Console.Error.WriteLine();
            return sb.ToString();
        }

        private static void Usage()
        {
            Console.Error.WriteLine("보따리 — 쓰는 법: x|t|l <압축 파일> [-o:<폴더>] [-m:smart|here|folder] [-y|-n|-r] [-p|-p:<암호>|--pw-stdin] [-t:<스레드>] [-s:<압축 안 경로>…] [--charset:auto|cp949|utf8] [--trash]");
            Console.Error.WriteLine("                  압축하기: c <zip|7z|tar|tgz|txz|tzst|tbz2> [-o:<만들 파일>] [-l:<0~9>] [-p|-p:<암호>|--pw-stdin (zip만)] [--abort-on-error] <경로…>");
        }

        /// <summary>콘솔에서는 묻지 않아요 — 암호는 건네지 않고, 충돌은 건너뛰며 모두에 적용해요.</summary>
        private sealed class NoAskUi : IExtractUi
        {
            /// <summary>
            /// Returning null means no password is supplied, and conflicts are always skipped and
            /// applied to all.
            /// </summary>
            public string AskPassword(string archive, bool wrongBefore) => null;
            public ConflictAction AskConflict(string target, out bool applyAll) { applyAll = true; return ConflictAction.Skip; }
            public void Warn(string message) => Console.Error.WriteLine("주의: " + message);
        }

        /// <summary>`BPack c` — 압축 판. 읽지 못한 항목은 표준 오류에 알리고 기본으로 건너뛰어요(--abort-on-error 로 멈추기 고름).</summary>
        private sealed class CreateCli : ICreateUi
        {
            /// <summary>
            /// Set by --abort-on-error; it decides whether OnError aborts the whole run or skips
            /// the item.
            /// </summary>
            public bool AbortOnError;
            public ErrorAction OnError(string path, string message)
            {
                Console.Error.WriteLine("읽지 못함: " + path + " — " + message);
                return AbortOnError ? ErrorAction.Abort : ErrorAction.Skip;
            }
        }
    }
}
