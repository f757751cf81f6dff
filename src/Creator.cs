/*
 * Builds one archive from a list of files and folders, writing ZIP with ZipWriter and 7z and TAR
 * variants with LibWriter. Create resolves the sources, drops duplicates and anything nested
 * inside another selection, then picks a free output name. It scans every tree once into a flat
 * Item list, with each folder placed before its contents. It writes into a temporary sibling name
 * ending in PartialMarker and moves it to the final name only after the write succeeds; on any
 * failure the temporary file is deleted. Per-item failures all go through Fail, which records them
 * and asks the UI to skip, skip all or abort. State for one call lives in a Run object shared by
 * the scan and write steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaLia
{
    /// <summary>
    /// 압축 만들기.
    ///  - 7z·TAR 계열 = libarchive(LibWriter).
    ///  - ZIP = 자체 ZipWriter(암호는 AES-256).
    ///  - 스캔 목록은 **시작할 때 한 번** 만든다.
    ///  - 작성은 결과 폴더의 임시 파일(작성중 표식)에서 하고, 끝나면 결과 이름으로 옮긴다.
    /// </summary>
    public static class Creator
    {
        /// <summary>작성 중인 임시 파일 이름에 붙는 표식.</summary>
        public const string PartialMarker = ".bottari-작성중";

        // 시험 보조: 읽기 중 실패하는 파일을 재현한다(제품 실행에서는 null).
        internal static Func<string, long, bool> TestReadFault;

        // ---------------------------------------------------------------------
        // 형식 → 확장자·표시
        // ---------------------------------------------------------------------
        public static string Extension(CreateFormat f)
        {
            // Every format other than the listed ones, Zip included, falls to ".zip". Create
            // passes this same suffix to UniquePath, so a counter goes before the whole two-part
            // ".tar.gz" rather than before ".gz".
            switch (f)
            {
                case CreateFormat.SevenZip: return ".7z";
                case CreateFormat.Tar: return ".tar";
                case CreateFormat.TarGz: return ".tar.gz";
                case CreateFormat.TarXz: return ".tar.xz";
                case CreateFormat.TarZst: return ".tar.zst";
                case CreateFormat.TarBz2: return ".tar.bz2";
                default: return ".zip";
            }
        }

        /// <summary>
        /// This label is also built into the level warning from NormalizeLevel and into the engine
        /// text of the result for non-ZIP formats.
        /// </summary>
        public static string FormatLabel(CreateFormat f)
        {
            switch (f)
            {
                case CreateFormat.SevenZip: return "7z (LZMA2)";
                case CreateFormat.Tar: return "TAR (압축 없음)";
                case CreateFormat.TarGz: return "TAR.GZ";
                case CreateFormat.TarXz: return "TAR.XZ";
                case CreateFormat.TarZst: return "TAR.ZST";
                case CreateFormat.TarBz2: return "TAR.BZ2";
                default: return "ZIP";
            }
        }

        /// <summary>
        /// Create throws NotSupportedException when a non-empty password comes with any format for
        /// which this returns false.
        /// </summary>
        public static bool SupportsPassword(CreateFormat f) { return f == CreateFormat.Zip; }

        public static string PasswordNote(string pw)
        {
            // A null or empty password gives null. Otherwise the first character above 127
            // (outside ASCII) returns the warning, so one such character is enough to trigger it.
            if (string.IsNullOrEmpty(pw)) return null;
            foreach (char c in pw)
                if (c > 127)
                    return "암호에 한글 등 영문·숫자·기호 밖의 글자가 들어 있어요. 보따리에서는 잘 열리지만 " +
                           "다른 압축 프로그램에서는 열리지 않을 수 있어요. 다른 프로그램에서도 열려면 " +
                           "암호를 영문·숫자·기호로 정하는 것을 권해요.";
            return null;
        }

        /// <summary>수준을 형식에 맞춘다. 형식이 고른 수준을 따르지 않으면 경고 문장을 out 으로 돌려준다.</summary>
        public static int NormalizeLevel(CreateFormat f, int level, out string why)
        {
            // The level is clamped to 0..9 before the format rules, so -3 becomes 0 and 12 becomes
            // 9. For example, TarXz at 0 returns 1 with a reason, Zip at 9 returns 5 with a
            // reason, and SevenZip at 0 or plain Tar at any level come back unchanged with why
            // left null.
            why = null;
            if (level < 0) level = 0;
            if (level > 9) level = 9;
            bool isTgz = f == CreateFormat.TarGz || f == CreateFormat.TarXz || f == CreateFormat.TarZst || f == CreateFormat.TarBz2;
            if (isTgz && level == 0)
            {
                why = FormatLabel(f) + " 에는 「저장만」이 없어 「빠르게」로 만들어요(압축 없이 묶으려면 TAR 를 고르세요).";
                return 1;
            }
            if (f == CreateFormat.Zip && level > 5)
            {
                why = "ZIP 은 「작게」가 「보통」과 같아 「보통」으로 만들어요(더 작게는 7z 를 고르세요).";
                return 5;
            }
            return level;
        }

        // 확장자·대화에서 고른 형식을 정한다(알 수 없으면 false).
        public static bool TryParseFormat(string s, out CreateFormat f)
        {
            // f is set to Zip even when parsing fails, so callers must check the return value.
            // Case is ignored and leading dots are stripped: ".TAR.GZ" becomes "tar.gz" and maps
            // to TarGz, while null becomes "" and returns false.
            f = CreateFormat.Zip;
            string k = (s ?? "").ToLowerInvariant().TrimStart('.');
            switch (k)
            {
                case "zip": f = CreateFormat.Zip; return true;
                case "7z": case "7zip": f = CreateFormat.SevenZip; return true;
                case "tar": f = CreateFormat.Tar; return true;
                case "tgz": case "tar.gz": case "gz": f = CreateFormat.TarGz; return true;
                case "txz": case "tar.xz": case "xz": f = CreateFormat.TarXz; return true;
                case "tzst": case "tar.zst": case "zst": f = CreateFormat.TarZst; return true;
                case "tbz2": case "tar.bz2": case "bz2": f = CreateFormat.TarBz2; return true;
            }
            return false;
        }

        /// <summary>이 형식을 이 PC 에서 지금 쓸 수 있나(ZIP 은 항상, 나머지는 libarchive 가 있을 때).</summary>
        public static bool EngineAvailable(CreateFormat f)
        {
            if (f == CreateFormat.Zip) return true;
            // Only the non-ZIP formats reach LibWriter, so ToKind is never asked to map Zip here.
            return LibWriter.Available(ToKind(f));
        }

        private static LibWriter.Kind ToKind(CreateFormat f)
        {
            // Plain Tar and any unlisted value, Zip included, fall to Kind.Tar.
            switch (f)
            {
                case CreateFormat.SevenZip: return LibWriter.Kind.SevenZip;
                case CreateFormat.TarGz: return LibWriter.Kind.TarGz;
                case CreateFormat.TarXz: return LibWriter.Kind.TarXz;
                case CreateFormat.TarZst: return LibWriter.Kind.TarZst;
                case CreateFormat.TarBz2: return LibWriter.Kind.TarBz2;
                default: return LibWriter.Kind.Tar;
            }
        }

        // ---------------------------------------------------------------------
        // 기본 출력 이름 — (폴더 또는 항목명).형식 , 겹치면 " (2)" 를 붙인다.
        // ---------------------------------------------------------------------
        private static string TrimEnd(string p)
        {
            // Trailing separators are removed, but an input made only of separators is returned as
            // is, so "\" does not become an empty string.
            string t = p.TrimEnd('\\', '/');
            return t.Length == 0 ? p : t;
        }

        private static string TopName(string full)
        {
            // For "C:\" the trimmed text is "C:" and has no file name, so the root's letters give
            // "C". A root with no letters or digits gives "압축".
            string t = TrimEnd(full);
            string n = Path.GetFileName(t);
            if (!string.IsNullOrEmpty(n)) return n;
            // 드라이브 루트(C:\) — 이름이 없다. 드라이브 글자로 보탠다(빈 이름을 피한다).
            string root = Path.GetPathRoot(full) ?? "";
            string c = new string(root.Where(char.IsLetterOrDigit).ToArray());
            return c.Length > 0 ? c : "압축";
        }

        /// <summary>대상 목록에서 기본 출력 파일명을 정한다.</summary>
        public static string SuggestOutput(IList<string> sources, CreateFormat f)
        {
            // Only sources[0] decides the folder, so the list must be non-empty. A falsy
            // GetDirectoryName result falls back to the root of that path.
            string first = Path.GetFullPath(sources[0]);
            string parent = Path.GetDirectoryName(TrimEnd(first)) ?? Path.GetPathRoot(first);
            string baseName;
            // With one source its own name is used. For example, C:\docs\report.pdf as SevenZip
            // gives C:\docs\report.7z. With several sources in C:\docs, the folder name is used
            // instead, giving C:\docs\docs.zip.
            if (sources.Count == 1)
            {
                string n = TopName(first);
                // 파일 하나면 확장자를 벗긴다: report.pdf → report.7z
                if (File.Exists(first))
                {
                    string stem = Path.GetFileNameWithoutExtension(n);
                    // A name that is all extension, such as ".gitignore", has an empty stem, so
                    // the full name is kept rather than producing an archive named only by its
                    // suffix.
                    if (stem.Length > 0) n = stem;
                }
                baseName = n;
            }
            else
            {
                baseName = TopName(parent);   // 여럿 — 들어 있는 폴더 이름
            }
            return Path.Combine(parent, CleanFileName(baseName) + Extension(f));
        }

        private static string CleanFileName(string s)
        {
            // Each invalid file-name character becomes '_', and trailing dots and spaces are
            // trimmed. For example, "a:b." becomes "a_b", and a result that trims to nothing
            // becomes "압축".
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            foreach (char c in s) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            string t = sb.ToString().TrimEnd('.', ' ');
            return t.Length == 0 ? "압축" : t;
        }

        /// <summary>
        /// 이미 있는 이름과 겹치지 않는 이름을 정한다. 확장자 앞에 숫자를 붙이는
        /// "file (2).zip" 의 관례를 따른다.
        /// </summary>
        public static string UniquePath(string path, string ext)
        {
            // A free path is returned unchanged. Counters run from 2 to 99999, and an IOException
            // is thrown only when every candidate is taken.
            if (!Exists(path)) return path;
            // This branch covers a file name that is exactly the suffix: "...\.zip" becomes
            // "...\(2).zip", with no space, because there is no stem to separate.
            if (string.Equals(Path.GetFileName(path), ext, StringComparison.OrdinalIgnoreCase))
            {
                string stem0 = path.Substring(0, path.Length - ext.Length);
                for (int n = 2; n < 100000; n++)
                {
                    string cand = stem0 + "(" + n + ")" + ext;
                    if (!Exists(cand)) return cand;
                }
            }
            else
            {
                // When the path ends in ext, the counter goes before it, so "report.tar.gz"
                // becomes "report (2).tar.gz". When it does not, the counter is appended, so
                // "notes" becomes "notes (2)".
                bool dotted = path.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
                string stem = dotted ? path.Substring(0, path.Length - ext.Length) : path;
                string tail = dotted ? path.Substring(path.Length - ext.Length) : "";
                for (int n = 2; n < 100000; n++)
                {
                    string cand = stem + " (" + n + ")" + tail;
                    if (!Exists(cand)) return cand;
                }
            }
            throw new IOException("겹치지 않는 이름을 찾지 못했어요: " + path);
        }

        private static bool Exists(string p)
        {
            string ep = PathGuard.ForceLong(p);
            // A folder with the candidate's name also counts as taken, so the archive never gets a
            // name a directory already uses.
            return File.Exists(ep) || Directory.Exists(ep);
        }

        /// <summary>끊긴 작업의 임시 파일 이름인지 안다 — 표식으로 끝나는 것뿐만 아니라, 표식 뒤에 번호가 붙은
        /// 것(…작성중2)도 임시 파일로 본다.</summary>
        public static bool IsPartialName(string fileName)
        {
            // The check needs the marker, takes its last occurrence, and allows only digits after
            // it. For example, "a.zip.bottari-작성중" and "a.zip.bottari-작성중12" match, but
            // "a.zip.bottari-작성중.bak" does not.
            if (fileName == null || !fileName.Contains(PartialMarker)) return false;
            int i = fileName.LastIndexOf(PartialMarker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            for (int j = i + PartialMarker.Length; j < fileName.Length; j++)
                if (!char.IsDigit(fileName[j])) return false;
            return true;
        }

        /// <summary>폴더에 남은 오래된 임시 파일을 지우고, 지운 개수를 돌려준다.</summary>
        public static int CleanStalePartials(string dir, TimeSpan older)
        {
            int n = 0;
            try
            {
                // The wildcard also matches names with other text after the marker, so
                // IsPartialName filters those out. Age is measured from the last write time, and
                // only files older than the given span are deleted.
                foreach (string f in Directory.GetFiles(PathGuard.ForceLong(dir), "*" + PartialMarker + "*"))
                {
                    try
                    {
                        if (!IsPartialName(Path.GetFileName(f))) continue;
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < older) continue;
                        File.Delete(f);
                        n++;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return n;
        }

        /// <summary>출력 경로를 고른다: null 이면 기본 이름, 폴더 경로(있는 폴더 또는 끝이 \)면 그 아래에 기본 이름을 붙인다.
        /// 그 밖의 값은 전체 경로로 바꿔 돌려준다.</summary>
        public static string ResolveOutput(string requested, IList<string> full, CreateFormat fmt)
        {
            // For example, "D:\out\" or an existing folder D:\out gives D:\out\ plus the suggested
            // file name. "D:\x.zip" is returned as its full path, and no suffix is added to a name
            // given without one.
            if (requested == null) return SuggestOutput(full, fmt);
            string asProvided = Path.GetFullPath(requested);
            bool trailsep = requested.EndsWith("\\") || requested.EndsWith("/");
            string fep = PathGuard.ForceLong(asProvided);
            if (trailsep || Directory.Exists(fep))
                return Path.Combine(asProvided, Path.GetFileName(SuggestOutput(full, fmt)));
            return asProvided;
        }

        /// <summary>결과 폴더를 열지 — 결과물이 있고 설정이 켜져 있을 때만.</summary>
        public static bool ShouldOpenFolder(bool hasOutput, bool openSetting)
        {
            return hasOutput && openSetting;
        }

        // ---------------------------------------------------------------------
        // 설명 문장 — 드문 경우에도 원인을 짚는다.
        // ---------------------------------------------------------------------
        public static string Explain(Exception ex)
        {
            // Exception types are checked first. Then the InnerException chain is walked, and the
            // low 16 bits of each IOException's HResult are compared with the listed code pairs;
            // the first match wins. Anything unmatched returns the outer exception's own Message.
            if (ex is UnauthorizedAccessException) return "읽을 권한이 없어요.";
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return "압축하는 동안 사라졌거나 찾을 수 없어요.";
            if (ex is PathTooLongException) return "경로가 너무 길어요.";
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is IOException io)
                {
                    int code = io.HResult & 0xFFFF;
                    if (code == 32 || code == 33) return "다른 프로그램이 쓰고 있어서 읽을 수 없어요(열려 있는 파일이면 닫고 다시 해 보세요).";
                    if (code == 39 || code == 112) return "저장할 공간이 부족해요.";
                    if (code == 23 || code == 1117) return "디스크를 읽다가 오류가 났어요.";
                }
            return ex.Message;
        }

        // 실패를 기록하고 UI 에 어떻게 할지 묻는다(건너뛰기·모두 건너뛰기·그만두기).
        private static void Fail(Run run, string path, string msg)
        {
            // Each failure is recorded and counted as skipped before the UI is asked. After
            // SkipAll the UI is not asked again, and without a UI the answer is Skip. Abort throws
            // out through Create, whose finally block deletes the temporary file.
            run.R.Failed.Add(path + " — " + msg);
            run.R.Skipped++;
            if (run.SkipAll) return;
            ErrorAction act = run.Ui == null ? ErrorAction.Skip : run.Ui.OnError(path, msg);
            if (act == ErrorAction.SkipAll) { run.SkipAll = true; return; }
            if (act == ErrorAction.Abort)
                throw new CreateAbortedException("그만뒀어요 — " + Path.GetFileName(path) + ": " + msg);
        }

        /// <summary>
        /// Holds the state of a single Create call, shared by scanning, Fail, OpenSource and both
        /// writers.
        /// </summary>
        private sealed class Run
        {
            public ICreateUi Ui;
            public bool SkipAll;
            public CreateProgress P;
            public CreateResult R = new CreateResult();
            /// <summary>
            /// Item does not override equality, so membership is by reference. Only the Item
            /// instances from the one scan list can be matched here.
            /// </summary>
            public HashSet<Item> Dead = new HashSet<Item>();   // 읽기 실패가 난 항목: 다시 만들 때 건너뛰고 진행만 채운다
        }

        /// <summary>
        /// libarchive 로 쓰는 중 원본 파일을 읽지 못했을 때. 그 항목을 빼고 처음부터 다시 만든다.
        /// </summary>
        private sealed class LibSourceException : IOException
        {
            /// <summary>
            /// The unreadable item is carried here so WriteLib can add it to Run.Dead and skip it
            /// on the next pass.
            /// </summary>
            public Item Item;
            public LibSourceException(Item it, string msg, Exception inner) : base(msg, inner) { Item = it; }
        }

        /// <summary>
        /// Full is the long-path form used for opening, and Entry is the archive name joined with
        /// '/'. Size is the length at scan time and feeds progress, while the writers use the
        /// stream's current length for the data itself.
        /// </summary>
        private sealed class Item
        {
            public string Full;
            public string Entry;
            public bool Dir;
            public long Size;
            public DateTime MtimeUtc;
            public FileAttributes Attr;
        }

        // --- 만들기 ---------------------------------------------------------------
        public static CreateResult Create(IList<string> sources, CreateOptions o, ICreateUi ui, CreateProgress prog, CancellationToken ct)
        {
            // The options object is modified in place: an empty password becomes null and Level is
            // replaced by its normalized value.
            if (sources == null || sources.Count == 0) throw new ArgumentException("압축할 파일이나 폴더가 없어요.");
            if (prog == null) prog = new CreateProgress();
            if (!string.IsNullOrEmpty(o.Password) && !SupportsPassword(o.Format))
                throw new NotSupportedException("암호는 ZIP 에서만 걸 수 있어요. 7z·TAR 는 이 버전에서 암호를 지원하지 않아요.");
            // After this, a non-null Password always means a real password, which WriteZip and the
            // engine label rely on.
            if (o.Password != null && o.Password.Length == 0) o.Password = null;
            string lvlWhy;
            o.Level = NormalizeLevel(o.Format, o.Level, out lvlWhy);
            string ext = Extension(o.Format);
            Run run = new Run { Ui = ui, P = prog };

            // --- 대상 정리(요청 순서. 선택한 것 안의 것은 뺀다) ---
            var full = new List<string>();
            foreach (string raw in sources)
            {
                string fp;
                // A path that cannot be resolved goes to Fail, which may abort the whole call
                // through the UI.
                try { fp = Path.GetFullPath(raw); }
                catch (Exception e) { Fail(run, raw, Explain(e)); continue; }
                string ep = PathGuard.ForceLong(fp);
                if (!File.Exists(ep) && !Directory.Exists(ep)) { Fail(run, fp, "찾을 수 없어요."); continue; }
                // Duplicates are compared without case and without trailing separators, and the
                // first spelling is kept in request order.
                if (!full.Any(x => string.Equals(TrimEnd(x), TrimEnd(fp), StringComparison.OrdinalIgnoreCase))) full.Add(fp);
            }
            // A selection inside another selection is dropped, so C:\a with C:\a\b keeps only
            // C:\a. IsInside adds a separator, so C:\ab is not treated as inside C:\a.
            full = full.Where(f => !full.Any(g => !ReferenceEquals(f, g) && IsInside(f, g))).ToList();
            if (full.Count == 0) throw new IOException("압축할 수 있는 파일이 없어요.");

            string output = ResolveOutput(o.OutputPath, full, o.Format);
            string outDir = Path.GetDirectoryName(output);
            // A path with no directory part, such as a bare root, cannot hold a file, so the call
            // stops before any scanning.
            if (string.IsNullOrEmpty(outDir)) throw new IOException("저장할 파일 이름을 알 수 없어요: " + output);
            if (!Directory.Exists(PathGuard.ForceLong(outDir))) throw new DirectoryNotFoundException("저장할 폴더가 없어요: " + outDir);
            // 하루 넘게 남은 끊긴 작업의 임시 파일은 정리한다
            CleanStalePartials(outDir, TimeSpan.FromDays(1));
            // Leftovers older than a day are removed just before this step, so their names are
            // free again when the output and temporary names are chosen.
            output = UniquePath(output, ext);
            // 작성은 작성중 이름으로 하고, 다 만든 뒤 Move 로 결과 이름에 옮겨 둔다.
            string partial = output + PartialMarker;
            // Temporary names run as output+marker, then output+marker2, output+marker3, and so
            // on. IsPartialName accepts all of these.
            int n = 2;
            while (Exists(partial)) partial = output + PartialMarker + (n++);

            // --- 스캔 목록을 여기서 한 번 만든다. 결과 파일과 임시 파일은 뺀다. ---
            var items = new List<Item>();
            var usedTop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These names are skipped during the scan, so an archive written inside a selected
            // folder does not include itself.
            var skipOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { output, partial };
            foreach (string f in full)
            {
                ct.ThrowIfCancellationRequested();
                // Top-level names must be unique without regard to case. Two files named
                // report.pdf become "report.pdf" and "report (2).pdf", while folders just get the
                // counter appended, such as "docs (2)".
                string top = TopName(f);
                string topEntry = top;
                bool isFile = File.Exists(PathGuard.ForceLong(TrimEnd(f)));
                // 최상위 이름이 겹치면 파일은 확장자 앞에 숫자를 붙인다
                string stem = isFile ? Path.GetFileNameWithoutExtension(top) : top;
                string rest = isFile ? top.Substring(stem.Length) : "";
                int k = 2;
                while (!usedTop.Add(topEntry)) { topEntry = stem + " (" + k + ")" + rest; k++; }
                Scan(run, f, topEntry, items, skipOut, ct, true);
            }
            // When nothing could be scanned, the first warning, or else the first failure, is
            // appended to say why.
            if (items.Count == 0) throw new IOException("담을 파일이 없어요." + (run.R.Warnings.Count > 0 ? " " + run.R.Warnings[0] : run.R.Failed.Count > 0 ? " " + run.R.Failed[0] : ""));
            if (lvlWhy != null) run.R.Warnings.Add(lvlWhy);
            // Total is the sum of file sizes at scan time. The writers advance Done toward it even
            // for skipped files, so the progress bar can still reach the end.
            long total = 0; foreach (Item it in items) if (!it.Dir) total += it.Size;
            prog.Total = total;
            run.R.Bytes = 0;

            // --- 작성(임시 파일에 쓰고, 끝까지 가면 결과 이름으로 옮긴다) ---
            FileStream fs = null;
            bool ok = false;
            try
            {
                // CreateNew never overwrites an existing file. If the name appears between the
                // check and the open, the next numbered name is tried, up to 200 times.
                for (int tries = 0; fs == null; tries++)
                {
                    try { fs = new FileStream(PathGuard.ForceLong(partial), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.None); }
                    catch (Exception ex)
                    {
                        // Only IO-like exceptions are wrapped or retried; anything else, including
                        // cancellation, propagates unchanged.
                        if (!IsIo(ex)) throw;
                        // 같은 이름이 그새 생겼으면 다음 번호로
                        if (ex is IOException && !(ex is DirectoryNotFoundException) && tries < 200 && Exists(partial))
                        {
                            partial = output + PartialMarker + (n++);
                            continue;
                        }
                        throw new IOException("저장할 곳에 파일을 만들 수 없어요(" + outDir + ") — " + (ex is UnauthorizedAccessException ? "쓰기 권한이 없어요." : Explain(ex)), ex);
                    }
                }
                if (o.Format == CreateFormat.Zip) { WriteZip(run, items, fs, o, ct); run.R.Engine = "자체 ZIP 작성기(Deflate" + (o.Password != null ? " + AES-256" : "") + ")"; }
                else { WriteLib(run, items, fs, o, ct); run.R.Engine = "libarchive(" + FormatLabel(o.Format) + ")"; }
                // Flushing to disk before reading Length means ArchiveBytes reflects the finished
                // file.
                fs.Flush(true);
                run.R.ArchiveBytes = fs.Length;
                // The stream is opened with FileShare.None and must be closed before the move. It
                // is nulled so the finally block does not dispose it again.
                fs.Dispose(); fs = null;
                // 임시 파일을 결과 이름으로 옮긴다. 이름이 찼으면 겹치지 않는 이름을 고른다.
                {
                    string cand = output; int mv = 0;
                    for (;;)
                    {
                        // If the move fails because the output name has appeared meanwhile, a
                        // fresh UniquePath is chosen and the move is retried, up to about 50
                        // times. Any other move failure is rethrown.
                        try { File.Move(PathGuard.ForceLong(partial), PathGuard.ForceLong(cand)); break; }
                        catch (IOException) { if (mv > 50 || !Exists(cand)) throw; }
                        cand = UniquePath(output, ext); mv++;
                    }
                    run.R.OutputPath = cand;
                }
                // Success is set only after the move, so cancellation, abort or a failed move all
                // lead to the temporary file being deleted.
                ok = true;
            }
            finally
            {
                if (fs != null) try { fs.Dispose(); } catch (IOException) { }
                // 끝나지 못했으면 임시 파일을 지운다.
                if (!ok) try { File.Delete(PathGuard.ForceLong(partial)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return run.R;
        }

        private static bool IsInside(string child, string parent)
        {
            // The separator is appended so that only real descendants match. For example, with
            // parent "C:\a", "C:\a\x" matches but "C:\ab" does not.
            string p = TrimEnd(parent) + Path.DirectorySeparatorChar;
            return child.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        }

        // --- 스캔(시작 때 한 번) ----------------------------------------------------------
        private static void Scan(Run run, string path, string entry, List<Item> items, HashSet<string> skipOut, CancellationToken ct, bool top)
        {
            // 스택으로 돌되 자식을 거꾸로 쌓아 "폴더·그 안" 순서를 지킨다(재귀 방문과 같은 순서).
            var stack = new Stack<string[]>();
            // Children are pushed in reverse of their sorted order so the smallest name pops
            // first. For example, for folder A with children b and c, c is pushed first, and b
            // with its whole subtree is listed before c, the same order as a recursive walk.
            stack.Push(new[] { path, entry });
            // Only the very first item of a call is treated as top level, which lets an explicitly
            // selected temporary file through the partial-name check.
            bool first = top;   // 첫 대상만 최상위로 다룬다
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string[] cur = stack.Pop();
                var kids = ScanOne(run, cur[0], cur[1], items, skipOut, first);
                first = false;
                if (kids != null)
                    for (int i = kids.Length - 1; i >= 0; i--)
                        stack.Push(new[] { Path.Combine(cur[0], kids[i].Name), cur[1] + "/" + kids[i].Name });
            }
        }

        /// <summary>한 항목을 목록에 넣는다. 폴더면 미리 읽은 자식 목록을 돌려 준다.</summary>
        private static FileSystemInfo[] ScanOne(Run run, string path, string entry, List<Item> items, HashSet<string> skipOut, bool top)
        {
            // 긴 경로에서도 읽을 수 있게 긴 경로 형식으로 연다.
            string ep = PathGuard.ForceLong(TrimEnd(path));
            FileSystemInfo fi; FileAttributes attr;
            try
            {
                // An existing directory becomes a DirectoryInfo; anything else is treated as a
                // file, so later code can cast by the Directory attribute.
                DirectoryInfo di = new DirectoryInfo(ep);
                fi = Directory.Exists(ep) ? (FileSystemInfo)di : new FileInfo(ep);
                attr = fi.Attributes;
            }
            catch (Exception ex) { if (IsIo(ex)) { Fail(run, path, Explain(ex)); return null; } throw; }

            // Nested temporary files from interrupted runs are left out, and the warning is added
            // only once however many are found.
            if (!top && IsPartialName(Path.GetFileName(TrimEnd(path))))
            {
                string m = "이전에 끊긴 작업의 임시 파일(.bottari-작성중)은 담지 않았어요.";
                if (!run.R.Warnings.Contains(m)) run.R.Warnings.Add(m);
                return null;
            }
            // Junctions and symbolic links are neither listed nor followed, so nothing outside the
            // selected tree is packed. Each skipped link gets its own warning.
            if ((attr & FileAttributes.ReparsePoint) != 0 && Native.IsNameSurrogate(ep))
            {
                run.R.Warnings.Add("연결 지점(정션)·심볼릭 링크 항목은 따라가지 않고 건너뛰었어요(선택한 곳 밖이 들어가지 않게): " + path);
                return null;
            }
            // 클라우드에만 있는 파일(RECALL_ON_DATA_ACCESS 0x400000 / RECALL_ON_OPEN 0x40000)
            if ((attr & (FileAttributes)0x400000) != 0 || (attr & (FileAttributes)0x40000) != 0)
                if (!run.R.Warnings.Any(w => w.StartsWith("클라우드"))) run.R.Warnings.Add("클라우드에만 있는 파일(OneDrive 등)이 있으면 읽을 때 내려받아요: " + path);

            // The check uses the trimmed, non-long path form that Scan builds, which matches how
            // the output and temporary names were stored.
            if (skipOut.Contains(TrimEnd(path))) return null;   // 결과 파일 자신·임시 파일 — 담지 않는다

            bool isDir = (attr & FileAttributes.Directory) != 0;
            DateTime mtime;
            // If the timestamp cannot be read, the current time is used and the item is still
            // included.
            try { mtime = fi.LastWriteTimeUtc; }
            catch (Exception ex) { if (!IsIo(ex)) throw; mtime = DateTime.UtcNow; }

            if (!isDir)
            {
                // The length is read now for progress. If it cannot be read, the file is reported
                // and left out.
                long len; try { len = ((FileInfo)fi).Length; }
                catch (Exception ex) { if (IsIo(ex)) { Fail(run, path, Explain(ex)); return null; } throw; }
                items.Add(new Item { Full = ep, Entry = entry, Dir = false, Size = len, MtimeUtc = mtime, Attr = attr });
                return null;
            }
            // The folder is added before its children, which gives archive order: every folder
            // entry comes before its contents.
            items.Add(new Item { Full = ep, Entry = entry, Dir = true, MtimeUtc = mtime, Attr = attr });
            FileSystemInfo[] kids;
            try { kids = ((DirectoryInfo)fi).GetFileSystemInfos(); }
            catch (Exception ex) { if (IsIo(ex)) { Fail(run, path, "폴더 안을 읽지 못했어요 — " + Explain(ex)); return null; } throw; }
            // Sorting by ordinal order without case makes the entry order the same on every run
            // for the same tree.
            Array.Sort(kids, (x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            return kids;   // 자식은 Scan 이 스택에 쌓는다
        }

        private static bool IsIo(Exception ex)
        {
            // These exceptions count as per-item failures; they include ArgumentException and
            // NotSupportedException from malformed path strings. Anything else, such as
            // OperationCanceledException, propagates.
            return ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                || ex is ArgumentException || ex is NotSupportedException;
        }

        // 원본을 연다. 열지 못하면 실패로 적고 null 을 돌려준다.
        private static FileStream OpenSource(Run run, Item it)
        {
            try
            {
                // Sharing read, write and delete lets files that another program holds open still
                // be read. If opening fails, the item goes into Dead, so a LibWriter restart skips
                // it without reporting it twice.
                return new FileStream(it.Full, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
            }
            catch (Exception ex)
            {
                if (!IsIo(ex)) throw;
                run.Dead.Add(it);
                Fail(run, PathGuard.Unprefix(it.Full), Explain(ex));
                return null;
            }
        }

        // --- ZIP(자체 구현) -------------------------------------------------------------
        private static void WriteZip(Run run, List<Item> items, FileStream fs, CreateOptions o, CancellationToken ct)
        {
            ZipWriteOptions zo = new ZipWriteOptions
            {
                Level = o.Level, Password = o.Password, StoreCompressed = o.StoreCompressed,
            };
            ZipWriter zw = new ZipWriter(fs, zo);
            // A positive Threads value is used as given; otherwise the count is the smaller of 8
            // and the processor count. A value of 1 turns batching off.
            int par = o.Threads > 0 ? o.Threads : Math.Min(8, Environment.ProcessorCount);
            for (int i = 0; i < items.Count; )
            {
                ct.ThrowIfCancellationRequested();
                Item it = items[i];
                if (par > 1 && !it.Dir && zw.CanPrecompress(it.Entry, it.Size))
                {
                    // 이어진 파일들을 묶어(최대 256개·64MB) 스레드로 미리 압축한다.
                    var batch = new List<Item>(); long acc = 0;
                    // A batch takes consecutive precompressible files, up to 256 of them, while
                    // the total stays within 64 MiB; the first file is always taken whatever its
                    // size. For example, with 30 MiB files the sum reaches 60 and then would reach
                    // 90, so two are batched. Folders always end a batch.
                    while (i < items.Count && batch.Count < 256 && !items[i].Dir && zw.CanPrecompress(items[i].Entry, items[i].Size)
                           && (batch.Count == 0 || acc + items[i].Size <= 64L << 20)) { batch.Add(items[i]); acc += items[i].Size; i++; }
                    if (batch.Count > 1) { WriteZipBatch(run, zw, zo, batch, par, ct); continue; }
                    // A one-file batch gains nothing from threads, so i is rewound and that file
                    // is written in order by WriteZipOne.
                    i -= batch.Count;
                }
                run.P.Current = it.Entry;
                i++;
                WriteZipOne(run, zw, it, ct);
            }
            // The central part of the ZIP is written only after every entry has been added.
            zw.Finish();
        }

        private static void WriteZipOne(Run run, ZipWriter zw, Item it, CancellationToken ct)
        {
            if (it.Dir)
            {
                // Folders carry no data and count toward Dirs only.
                zw.AddDirectory(it.Entry, it.MtimeUtc.ToLocalTime(), (uint)it.Attr);
                run.R.Dirs++;
                return;
            }
            var src = OpenSource(run, it);
            // A file that could not be opened still advances progress by its scan size, so Done
            // can reach Total.
            if (src == null) { run.P.Done += it.Size; return; }
            // If reading fails partway, progress is reset to this mark plus the scan size, so
            // bytes already counted are not counted twice.
            long mark = run.P.Done;
            long got = 0;
            try
            {
                // The stream's current length is passed rather than the scan size, and Bytes grows
                // by what the callback actually delivered.
                using (src) zw.AddFile(it.Entry, src, src.Length, it.MtimeUtc.ToLocalTime(), (uint)it.Attr, ct, n => { got += n; run.P.Done += n; });
                run.R.Files++;
                run.R.Bytes += got;
                run.P.Files = run.R.Files;
            }
            catch (SourceReadException e)
            {
                // 건너뛴 파일도 진행은 그 파일 크기만큼 채운다.
                run.P.Done = mark + it.Size;
                Fail(run, PathGuard.Unprefix(it.Full), Explain(e.InnerException ?? e));
            }
        }

        /// <summary>
        /// 묶음을 스레드로 미리 압축한 뒤 순서대로 쓴다.
        /// </summary>
        private static void WriteZipBatch(Run run, ZipWriter zw, ZipWriteOptions zo, List<Item> batch, int threads, CancellationToken ct)
        {
            // All files are opened one after another, so open failures are reported in order. They
            // are compressed in parallel into prep, then added in batch order, so the archive
            // order still matches items.
            var prep = new ZipWriter.Prepared[batch.Count];
            var opened = new FileStream[batch.Count];
            try
            {
                for (int k = 0; k < batch.Count; k++) { ct.ThrowIfCancellationRequested(); opened[k] = OpenSource(run, batch[k]); }
                var po = new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct };
                // 취소는 AggregateException 안에 들어 올 수 있어 OperationCanceledException 으로 바꿔 던진다.
                try { Parallel.For(0, batch.Count, po, k => { if (opened[k] != null) prep[k] = ZipWriter.Precompress(opened[k], zo, ct); }); }
                catch (OperationCanceledException) { throw; }
                catch (AggregateException ae) { if (ae.InnerExceptions.Any(x => x is OperationCanceledException)) throw new OperationCanceledException(ct); throw; }
                for (int k = 0; k < batch.Count; k++)
                {
                    ct.ThrowIfCancellationRequested();
                    var it = batch[k];
                    run.P.Current = it.Entry;
                    // Unopened files only advance progress by their scan size.
                    if (opened[k] == null) { run.P.Done += it.Size; continue; }
                    long mark = run.P.Done;
                    try
                    {
                        // A cancellation recorded during precompression is rethrown here, so it
                        // stops the whole call instead of being treated as a skipped file.
                        if (prep[k].Error is OperationCanceledException) throw prep[k].Error;
                        zw.AddPrepared(it.Entry, prep[k], it.MtimeUtc.ToLocalTime(), (uint)it.Attr);
                        // Progress and Bytes use USize, the uncompressed byte count from
                        // precompression, rather than the size from the scan.
                        run.P.Done += prep[k].USize;
                        run.R.Files++;
                        run.R.Bytes += prep[k].USize;
                        run.P.Files = run.R.Files;
                    }
                    catch (SourceReadException e)
                    {
                        run.P.Done = mark + it.Size;
                        Fail(run, PathGuard.Unprefix(it.Full), Explain(e.InnerException ?? e));
                    }
                    prep[k] = null;   // 쓰고 난 준비물은 바로 놓는다
                }
            }
            finally { foreach (var s in opened) if (s != null) s.Dispose(); }
        }

        // --- libarchive(7z · TAR 계열) ----------------------------------------------------
        /// <summary>
        /// 읽다 실패한 파일이 있으면 그 파일을 빼고 처음부터 다시 만든다(최대 100번).
        /// </summary>
        private static void WriteLib(Run run, List<Item> items, FileStream fs, CreateOptions o, CancellationToken ct)
        {
            // Each read failure adds the item to Dead, records it, empties the stream and rewrites
            // everything from the start. For example, two unreadable files mean three passes.
            // After 100 restarts the call stops with an IOException.
            int guard = 0;
            for (;;)
            {
                try { WriteLibOnce(run, items, fs, o, ct); return; }
                catch (LibSourceException lse)
                {
                    if (guard++ >= 100) throw new IOException("읽을 수 없는 파일이 너무 많아 멈췄어요. 마지막: " + PathGuard.Unprefix(lse.Item.Full) + " — " + Explain(lse.InnerException ?? lse));
                    run.Dead.Add(lse.Item);
                    Fail(run, PathGuard.Unprefix(lse.Item.Full), Explain(lse.InnerException ?? lse));
                    fs.SetLength(0); fs.Position = 0;   // 앞서 쓴 것을 비우고 처음부터
                    // The counters are rebuilt by the next pass, so they are reset. Failed and
                    // Skipped are kept because they accumulate across passes.
                    run.R.Files = 0; run.R.Dirs = 0; run.R.Bytes = 0;
                    run.P.Done = 0; run.P.Files = 0;
                }
            }
        }

        private static void WriteLibOnce(Run run, List<Item> items, FileStream fs, CreateOptions o, CancellationToken ct)
        {
            // One 1 MiB buffer is reused for every file in the pass.
            byte[] buf = new byte[1 << 20];
            using (LibWriter lw = new LibWriter(fs, ToKind(o.Format), o.Level))
            {
                // The writer's warning is added only if it is not already there, so restarts do
                // not repeat it. WarnSink then lets LibWriter append to the same list.
                if (lw.Warning != null && !run.R.Warnings.Contains(lw.Warning)) run.R.Warnings.Add(lw.Warning);
                lw.WarnSink = run.R.Warnings;
                try
                {
                    foreach (Item it in items)
                    {
                        ct.ThrowIfCancellationRequested();
                        run.P.Current = it.Entry;
                        if (it.Dir)
                        {
                            // Folder entries are written with size 0 and no data.
                            lw.BeginEntry(it.Entry, true, 0, it.MtimeUtc, false);
                            lw.EndEntry();
                            run.R.Dirs++;
                            continue;
                        }
                        // 앞서 읽기에 실패한 파일은 건너뛴다:
                        if (run.Dead.Contains(it)) { run.P.Done += it.Size; continue; }
                        using (var src = OpenSource(run, it))
                        {
                            if (src == null) { run.P.Done += it.Size; continue; }

                            // The entry header declares the length measured now, before any data
                            // is written. If the file runs short, the pass is restarted; if it
                            // grows, only the declared bytes are read.
                            long left = src.Length;
                            long total = left;
                            long taken = 0;
                            lw.BeginEntry(it.Entry, false, total, it.MtimeUtc, (it.Attr & FileAttributes.ReadOnly) != 0);
                            while (left > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                int n;
                                try
                                {
                                    // TestReadFault stays null outside tests; when set, it can
                                    // inject a read error at a chosen entry and offset.
                                    if (TestReadFault != null && TestReadFault(it.Entry, taken)) throw new IOException("(시험) 읽기 오류");
                                    n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                }
                                catch (Exception ex)
                                {
                                    if (!IsIo(ex)) throw;
                                    // Wrapping the error in LibSourceException makes WriteLib drop
                                    // this item and restart the pass.
                                    throw new LibSourceException(it, "읽다가 오류가 났어요: " + Explain(ex), ex);
                                }
                                // 선언한 길이보다 먼저 끝나면 파일이 줄어든 것이다.
                                if (n <= 0) throw new LibSourceException(it, "압축하는 동안 파일이 줄어들었어요", new IOException("압축하는 동안 파일이 줄어들었어요."));
                                lw.WriteData(buf, n);
                                left -= n; taken += n;
                                // Progress counts bytes read and handed to the writer, not
                                // compressed output.
                                run.P.Done += n;   // 진행 = 읽어서 보낸 양
                            }
                            run.R.Bytes += total;
                        }
                        lw.EndEntry();
                        run.R.Files++;
                        run.P.Files = run.R.Files;
                    }
                    // Close finishes the archive. Any exception in the pass makes the writer abort
                    // before the exception is rethrown.
                    lw.Close();
                }
                catch (Exception) { lw.Abort(); throw; }
            }
        }
    }
}
