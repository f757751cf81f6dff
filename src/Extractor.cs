using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace GaltaLia
{
    /// <summary>
    /// 풀기·시험·목록. 엔진을 고르고(libarchive 가 기본), 항목을 하나씩 걸으며 PathGuard 로 이름을 가리고,
    /// 풀 곳·충돌·암호 질문을 정해요. 엔진이 무엇이든 이 길 하나로 풀어요.
    /// </summary>
    public static class Extractor
    {
        static readonly Regex CompressedTar = new Regex(@"\.(tar\.(gz|xz|zst|bz2)|tgz|txz|tzst|tbz2?)$", RegexOptions.IgnoreCase);

        public static ExtractResult Run(string path, ExtractOptions o, IExtractUi ui, ExtractProgress prog, CancellationToken ct)
        {
            string full = Path.GetFullPath(path);
            var vols = Pieces(full, path);
            if (prog == null) prog = new ExtractProgress();
            prog.Total = vols != null ? vols.Sum(v => v.Length) : new FileInfo(PathGuard.ForceLong(full)).Length;
            var r = new ExtractResult();
            var w = new Walk { O = o, Ui = ui, P = prog, R = r, Ct = ct, Archive = full, Password = o.Password };
            if (!o.TestOnly)
            {
                w.Dest = o.DestRoot != null ? Path.GetFullPath(o.DestRoot) : Path.GetDirectoryName(full);
                Directory.CreateDirectory(PathGuard.ForceLong(w.Dest));
                if (o.PropagateZone) w.Zone = ReadZone(full);
            }
            try
            {
                // A wrong or missing password goes back to the question and starts over; entries already
                // done are passed over then.
                for (;;)
                {
                    try
                    {
                        if (!o.TestOnly && w.Root == null) Place(w);
                        using (var rd = Open(full, o, w.Password, vols)) Go(w, rd);
                        break;
                    }
                    catch (WrongPasswordException) { w.Password = AskAgain(ui, full, w.Password); }
                }
            }
            catch (OperationCanceledException)
            {
                // A folder this run made for itself goes again, with whatever it holds so far.
                if (w.Made != null && Directory.Exists(PathGuard.ForceLong(w.Made)))
                {
                    o.UsedStaging = true;
                    try { Directory.Delete(PathGuard.ForceLong(w.Made), true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                throw;
            }
            foreach (var d in w.DirTimes) try { Directory.SetLastWriteTimeUtc(PathGuard.ForceLong(d.Key), d.Value); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return r;
        }

        /// <summary>`l`: every entry, nothing written. A header that needs a password asks for it like Run.</summary>
        public static ExtractResult List(string path, string password, string charset, IExtractUi ui, CancellationToken ct, out List<ArchiveEntry> entries)
        {
            string full = Path.GetFullPath(path);
            var vols = Pieces(full, path);
            var o = new ExtractOptions { NameCharset = charset };
            for (;;)
            {
                try
                {
                    var r = new ExtractResult();
                    entries = ListAll(full, o, password, vols, r, ct);
                    return r;
                }
                catch (WrongPasswordException) { password = AskAgain(ui, full, password); }
            }
        }

        static List<ArchiveEntry> ListAll(string full, ExtractOptions o, string password, List<Volume> vols, ExtractResult r, CancellationToken ct)
        {
            var list = new List<ArchiveEntry>();
            using (var rd = Open(full, o, password, vols))
            {
                for (ArchiveEntry e; (e = rd.Next()) != null;)
                {
                    Stop(ct);
                    e.Path = PathGuard.ToSafeRelative(e.RawName);
                    list.Add(e);
                }
                r.Engine = rd.Engine;
            }
            return list;
        }

        /// <summary>The pieces of a split archive, or null for a single file; neither there ends here.</summary>
        static List<Volume> Pieces(string full, string path)
        {
            var vols = Volumes.Numbered(full);
            if (vols == null && !File.Exists(PathGuard.ForceLong(full))) throw new FileNotFoundException("압축 파일을 찾을 수 없어요: " + path);
            return vols;
        }

        /// <summary>The question again after a missing or wrong password. No answer ends the run as a
        /// cancellation that speaks of the password (Cli's exit 4).</summary>
        static string AskAgain(IExtractUi ui, string full, string tried)
        {
            string pw = ui == null ? null : ui.AskPassword(full, tried != null);
            if (pw == null) throw new OperationCanceledException(tried != null ? "암호가 맞지 않아 그만뒀어요." : "암호가 필요한데 받지 못해 그만뒀어요.");
            return pw;
        }

        /// <summary>A stop asked for while running. The exception carries no token, so a task that ran this ends
        /// Faulted, not Canceled: ProgressForm words a stop in the middle apart from one before the start.</summary>
        static void Stop(CancellationToken ct)
        {
            if (ct.IsCancellationRequested) throw new OperationCanceledException("그만뒀어요.");
        }

        /// <summary>In words, what a test run of this engine looked at.</summary>
        public static string TestCoverage(string engine, bool ok)
        {
            string what = engine != null && engine.StartsWith("libarchive")
                ? "libarchive 로 모든 항목을 끝까지 풀어 보며 형식이 담은 검사값(ZIP·7z·RAR 의 CRC, gz·xz·zst·bz2 의 검사값)을 맞춰 봤어요. TAR·ISO 처럼 검사값이 없는 형식은 끝까지 읽히는지만 봤어요."
                : (engine ?? "엔진") + "으로 모든 파일을 끝까지 풀어 파일마다 CRC-32 를 맞춰 봤어요.";
            return what + (ok ? " 문제는 없었어요." : " 문제가 난 파일은 위에 적었어요.");
        }

        // ---------------------------------------------------------------------
        // 엔진 고르기
        // ---------------------------------------------------------------------
        static IEntryReader Open(string full, ExtractOptions o, string password, List<Volume> vols)
        {
            Stream fs = Reopen(full, vols);
            try
            {
                // The own engines take what libarchive cannot: an encrypted or PPMd 7z and an encrypted RAR 4, or
                // whatever --own-7z / --own-rar hands them. --lib keeps everything with libarchive.
                if (!o.ForceLibArchive)
                {
                    if (SevenZip.IsSevenZ(fs) && (o.Own7z || SevenZip.NeedsOwnEngine(fs))) return new SzReader(fs, password);
                    fs.Position = 0;
                    if (Rar4Reader.IsRar4(fs) && (o.OwnRar || Rar4Reader.NeedsOwnEngine(fs))) return new Rar4Reader(fs, password, o.NameCharset);
                    fs.Position = 0;
                }
                string name = ArchiveName(full);
                // --no-tar: only the compression comes off, x.tar.gz → x.tar.
                if (o.NoTar && CompressedTar.IsMatch(name)) return new LibReader(fs, true, password, null, RawName(name));
                LibReader lib = null;
                try
                {
                    lib = new LibReader(fs, false, password, o.NameCharset, null);
                    lib.Peek();
                    return lib;
                }
                catch (InvalidDataException notArchive)
                {
                    // Not an archive libarchive knows: maybe one compressed file (a.txt.gz). Read as is
                    // through no filter at all, it is no archive either.
                    if (lib != null) lib.Dispose(); else fs.Dispose();
                    fs = Reopen(full, vols);
                    LibReader raw = null;
                    try { raw = new LibReader(fs, true, password, null, RawName(name)); }
                    catch (InvalidDataException) { }
                    if (raw != null && raw.FilterCount > 1) return raw;
                    if (raw != null) raw.Dispose();
                    throw notArchive;
                }
            }
            catch (Exception) { fs.Dispose(); throw; }
        }

        static Stream Reopen(string full, List<Volume> vols)
        {
            if (vols != null) return new ConcatStream(vols.Select(v => (Stream)new FileStream(PathGuard.ForceLong(v.Path), FileMode.Open, FileAccess.Read, FileShare.Read)).ToArray());
            return new FileStream(PathGuard.ForceLong(full), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>The archive's name without the piece number: a.7z.001 → a.7z.</summary>
        static string ArchiveName(string full)
        {
            string n = Path.GetFileName(full);
            return Regex.Replace(n, @"\.\d{3}$", "");
        }

        /// <summary>The name of what one compressed file holds: a.txt.gz → a.txt, x.tgz → x.tar.</summary>
        static string RawName(string name)
        {
            string ext = Path.GetExtension(name).ToLowerInvariant();
            string stem = Path.GetFileNameWithoutExtension(name);
            if (ext == ".tgz" || ext == ".txz" || ext == ".tzst" || ext == ".tbz2" || ext == ".tbz") return stem + ".tar";
            return stem.Length > 0 ? stem : name + ".풀림";
        }

        /// <summary>The folder named after an archive: x.tar.gz → x, a.7z.001 → a.</summary>
        static string Stem(string full)
        {
            string n = Path.GetFileNameWithoutExtension(ArchiveName(full));
            if (n.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            return n.Length > 0 ? n : "풀린 것";
        }

        static string ReadZone(string full)
        {
            try { return File.ReadAllText(PathGuard.ForceLong(full) + ":Zone.Identifier"); }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------------
        // 풀 곳 정하기
        // ---------------------------------------------------------------------
        sealed class Walk
        {
            public ExtractOptions O;
            public IExtractUi Ui;
            public ExtractProgress P;
            public ExtractResult R;
            public CancellationToken Ct;
            public string Archive, Password, Dest, Root, Made, Zone;
            public ConflictAction? All;
            public HashSet<int> Done = new HashSet<int>();
            public Dictionary<string, DateTime> DirTimes = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// here: into the destination. folder: into a folder named after the archive. smart: when everything
        /// chosen sits under one top name (one folder, or a single file), that lands in the destination as it is;
        /// otherwise into a folder named after the archive. Example: a.zip holding a/1.txt, a/2.txt → dest\a;
        /// holding 1.txt, 2.txt → dest\a (new).
        /// </summary>
        static void Place(Walk w)
        {
            var o = w.O;
            string folder = Path.Combine(w.Dest, Stem(w.Archive));
            if (o.Mode == ExtractMode.Here) { w.Root = w.Dest; w.R.OutputPath = w.Dest; return; }
            if (o.Mode == ExtractMode.Smart)
            {
                var tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in ListAll(w.Archive, o, w.Password, Volumes.Numbered(w.Archive), new ExtractResult(), w.Ct))
                    if (e.Path != null && !e.IsLink && Selected(o.Selection, e.Path)) tops.Add(e.Path.Split('\\')[0]);
                if (tops.Count <= 1)
                {
                    w.Root = w.Dest;
                    w.R.OutputPath = tops.Count == 1 ? Path.Combine(w.Dest, tops.First()) : w.Dest;
                    if (tops.Count == 1 && !File.Exists(PathGuard.ForceLong(w.R.OutputPath)) && !Directory.Exists(PathGuard.ForceLong(w.R.OutputPath))) w.Made = w.R.OutputPath;
                    return;
                }
            }
            w.Root = folder;
            w.R.OutputPath = folder;
            if (!Directory.Exists(PathGuard.ForceLong(folder)))
            {
                Directory.CreateDirectory(PathGuard.ForceLong(folder));
                w.Made = folder;
            }
        }

        static bool Selected(HashSet<string> sel, string path)
        {
            if (sel == null || sel.Contains(path)) return true;
            // A chosen folder takes everything under it: "docs" takes "docs\a.txt", not "docs2\a.txt".
            foreach (string s in sel) if (path.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------------------------------------------------------------------
        // 항목 걷기
        // ---------------------------------------------------------------------
        static void Go(Walk w, IEntryReader rd)
        {
            var r = w.R;
            var buf = new byte[1 << 20];
            int idx = -1;
            for (;;)
            {
                Stop(w.Ct);
                ArchiveEntry e;
                try { e = rd.Next(); }
                catch (InvalidDataException ex)
                {
                    // Damage after the first entry is a failure of the rest; before it, the archive cannot be read.
                    if (idx < 0) throw;
                    r.Failed.Add(Path.GetFileName(w.Archive) + " — " + ex.Message);
                    break;
                }
                if (e == null) break;
                r.Engine = rd.Engine;
                if (!w.Done.Add(++idx)) continue;
                e.Path = PathGuard.ToSafeRelative(e.RawName);
                w.P.Current = e.Path ?? e.RawName;
                w.P.Done = rd.Position;
                // "." and "./" stand for the destination itself (ISO roots, tar of a folder's contents).
                if (e.Path == null && e.IsDir && e.RawName.Replace('\\', '/').Split('/').All(p => p.Length == 0 || p == ".")) continue;
                if (e.Path == null) { r.Failed.Add(e.RawName + " — 풀 곳 밖을 가리키는 이름이라 풀지 않았어요."); continue; }
                if (!Selected(w.O.Selection, e.Path)) continue;
                if (e.IsLink) { r.Warnings.Add("바로 가기(링크) 항목은 풀지 않았어요: " + e.Path); continue; }
                if (e.Encrypted && w.Password == null) { w.Done.Remove(idx); throw new WrongPasswordException(); }
                string target = w.Root == null ? null : Path.Combine(w.Root, e.Path.Replace('\\', Path.DirectorySeparatorChar));
                if (e.IsDir)
                {
                    if (target != null)
                    {
                        Directory.CreateDirectory(PathGuard.ForceLong(target));
                        if (e.MTimeUtc != DateTime.MinValue) w.DirTimes[target] = e.MTimeUtc;
                    }
                    r.Dirs++;
                    continue;
                }
                try { One(w, rd, e, target, buf); }
                catch (WrongPasswordException) { w.Done.Remove(idx); throw; }
            }
            w.P.Done = w.P.Total;
        }

        /// <summary>One file: written under a temporary name and moved into place only when whole, so a damaged
        /// or wrongly decrypted file never stands under its own name.</summary>
        static void One(Walk w, IEntryReader rd, ArchiveEntry e, string target, byte[] buf)
        {
            var r = w.R;
            bool overwrite = false;
            if (target != null && (File.Exists(PathGuard.ForceLong(target)) || Directory.Exists(PathGuard.ForceLong(target))))
            {
                ConflictAction act = w.O.Conflict;
                if (act == ConflictAction.Ask)
                {
                    if (w.All != null) act = w.All.Value;
                    else
                    {
                        bool all = false;
                        act = w.Ui == null ? ConflictAction.Skip : w.Ui.AskConflict(target, out all);
                        if (act == ConflictAction.Ask) act = ConflictAction.Skip;
                        if (all) w.All = act;
                    }
                }
                if (act == ConflictAction.Skip) { r.Skipped++; return; }
                if (act == ConflictAction.Rename) target = Creator.UniquePath(target, Path.GetExtension(target));
                overwrite = act == ConflictAction.Overwrite;
            }
            string part = target == null ? null : target + Creator.PartialMarker;
            long got = 0;
            try
            {
                Stream outS = null;
                if (part != null)
                {
                    Directory.CreateDirectory(PathGuard.ForceLong(Path.GetDirectoryName(target)));
                    outS = new FileStream(PathGuard.ForceLong(part), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
                }
                using (outS)
                {
                    for (int n; (n = rd.Read(buf, 0, buf.Length)) > 0;)
                    {
                        Stop(w.Ct);
                        if (outS != null) outS.Write(buf, 0, n);
                        got += n;
                        w.P.Done = rd.Position;
                    }
                }
                if (part != null)
                {
                    if (overwrite)
                    {
                        if (Directory.Exists(PathGuard.ForceLong(target))) throw new IOException("같은 이름의 폴더가 있어 덮어쓸 수 없어요.");
                        File.Delete(PathGuard.ForceLong(target));
                    }
                    File.Move(PathGuard.ForceLong(part), PathGuard.ForceLong(target));
                    part = null;
                    if (e.MTimeUtc != DateTime.MinValue) File.SetLastWriteTimeUtc(PathGuard.ForceLong(target), e.MTimeUtc);
                    if (w.Zone != null) try { File.WriteAllText(PathGuard.ForceLong(target) + ":Zone.Identifier", w.Zone); } catch (Exception) { }
                }
                r.Files++;
                r.Bytes += got;
                w.P.Files = r.Files;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException)
            {
                r.Failed.Add(e.Path + " — " + ex.Message);
            }
            finally
            {
                if (part != null) try { File.Delete(PathGuard.ForceLong(part)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
