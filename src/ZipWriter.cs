/*
 * Builds a ZIP archive on a seekable, writable output stream. Each AddDirectory, AddFile or
 * AddPrepared call writes a local header, streams the entry's bytes, then seeks back through
 * PatchLocal to fill in the CRC and sizes, and keeps the entry in a list. Finish turns that list
 * into the central directory and end records, switching to ZIP64 records only where a count, size
 * or offset overflows. In AddFile, data passes through an optional DeflateStream, then a byte
 * counter, then an optional AES-CTR encryptor with an HMAC tail, then a wrapper that keeps the
 * output open. Precompress deflates small files into memory away from any writer, and AddPrepared
 * then copies the result in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GaltaLia
{
    /// <summary>
    /// Elvotia 커스텀 ZIP 라이터 — 돗자리/보따리가 만드는 ZIP.
    ///
    /// 호환: 로컬 파일 해드 + 데이터 + 중앙 해드 + EOCD,
    /// ZIP64(4GB·65535), 디렉터리 엔트리, UTF-8 이름 플래그, 스토어/디플레이트,
    /// AES-256 — macOS·리눅스·7-Zip·PKZIP 이 풀어요.
    ///
    /// 쓰기: 로컬 해드를 먼저 쓰고 데이터를 흘려 보낸 뒤, 해드로 돌아가
    /// CRC·크기를 채워요. 디플레이트 스트림이 출력으로 바로 흘러가요.
    /// 파일 읽기는 1MB 버퍼, 소스 읽기가 실패하면
    /// SourceReadException 을 던져요.
    ///
    /// 사전 압축(Precompress): 16MB 이하 파일을 백그라운드에서 메모리로
    /// 미리 디플레이트해 두고, AddPrepared 로 그대로 옮겨 적어요.
    /// </summary>
    public sealed class ZipWriter : IDisposable
    {
        /// <summary>
        /// Expected sizes at or above this value get a ZIP64 extra reserved in the local header.
        /// Smaller ones get a plain header, so AddFile must fail if the real or compressed size
        /// still reaches 0xFFFFFFFF.
        /// </summary>
        const uint Z64Margin = 0xF0000000u;
        /// <summary>
        /// Upper size bound checked by CanPrecompress, because a prepared entry is held entirely in
        /// memory as a byte array.
        /// </summary>
        public const long PrecompressMax = 16L * 1024 * 1024;

        /// <summary>
        /// Extensions matched case-insensitively by LooksPacked. When StoreCompressed is set,
        /// matching files are stored rather than deflated, and they are never precompressed.
        /// </summary>
        static readonly HashSet<string> Packed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".7z", ".rar", ".gz", ".tgz", ".bz2", ".xz", ".zst", ".lzma",
            ".cab", ".alz", ".egg", ".jar", ".apk", ".docx", ".xlsx", ".pptx",
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".avif",
            ".mp3", ".aac", ".m4a", ".ogg", ".opus", ".flac",
            ".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".wmv", ".pdf"
        };

        /// <summary>
        /// Holds everything Finish needs to write one central directory record. The CRC and sizes
        /// are only final after PatchLocal has run.
        /// </summary>
        sealed class Entry
        {
            public byte[] Name;
            /// <summary>
            /// AesActual is the real method (0 or 8), written into the AES extra while the header
            /// method reads 99.
            /// </summary>
            public ushort Flags, Method, DosTime, DosDate, AesActual;
            public uint Crc;
            public long CSize, USize, Offset;
            public uint ExtAttr;
            /// <summary>
            /// Zip64Local records whether WriteLocal reserved a ZIP64 extra. It decides how
            /// PatchLocal fills the sizes and also feeds the central version-needed value.
            /// </summary>
            public bool Aes, Zip64Local, Dir;
            public uint UnixMtime;
        }

        readonly Stream _out;
        readonly List<Entry> _entries = new List<Entry>();
        readonly ZipWriteOptions _o;
        /// <summary>
        /// Shared by every AddFile call on this writer. Precompress allocates its own buffer so
        /// that it can run apart from the writer.
        /// </summary>
        readonly byte[] _buf = new byte[1024 * 1024];  // 읽기 버퍼 1MB
        /// <summary>
        /// Set by Finish; after that, AddFile and AddPrepared refuse new entries.
        /// </summary>
        bool _finished;
        public int Count { get { return _entries.Count; } }

        public ZipWriter(Stream output, ZipWriteOptions o)
        {
            // Seeking is required because PatchLocal jumps back into each local header, and failed
            // entries are removed by truncating the output.
            if (!output.CanSeek || !output.CanWrite)
                throw new ArgumentException("출력은 앞뒤로 움직일 수 있어야 합니다.");
            _out = output; _o = o ?? new ZipWriteOptions();
        }

        /// <summary>
        /// Packs a local time into the two 16-bit DOS fields, halving the seconds. For example,
        /// 13:45:31 gives (13&lt;&lt;11)|(45&lt;&lt;5)|15 = 28079, and the year is stored as an
        /// offset from 1980 in the top seven bits.
        /// </summary>
        static void Dos(DateTime local, out ushort time, out ushort date)
        {
            // Years outside 1980 to 2107 are clamped, so they never wrap inside the 7-bit year
            // field.
            if (local.Year < 1980) local = new DateTime(1980, 1, 1, 0, 0, 0);
            if (local.Year > 2107) local = new DateTime(2107, 12, 31, 23, 59, 58);
            time = (ushort)((local.Hour << 11) | (local.Minute << 5) | (local.Second / 2));
            date = (ushort)(((local.Year - 1980) << 9) | (local.Month << 5) | local.Day);
        }
        /// <summary>
        /// Seconds since the Unix epoch for the extended-timestamp field, clamped to 0 at the low
        /// end and to uint.MaxValue at the high end.
        /// </summary>
        static uint Unix(DateTime utc)
        {
            double s = (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            if (s < 0) return 0; if (s > 4294967295.0) return uint.MaxValue;
            return (uint)s;
        }
        static string Clean(string name, bool dir) { return EntryName.Sanitize(name, dir); }

        public void AddDirectory(string name, DateTime mtimeLocal, uint attrs)
        {
            var e = NewEntry(Clean(name, true), mtimeLocal);
            // 0x10 marks a directory, and masking with 0x27 lets only those low attribute bits
            // through from attrs.
            e.Dir = true; e.Method = 0; e.ExtAttr = 0x10 | (attrs & 0x27);
            e.CSize = e.USize = 0; e.Crc = 0;
            WriteLocal(e, false);
            _entries.Add(e);
        }

        /// <summary>
        /// Encodes the name as UTF-8 and sets flag 0x0800 only when some byte is non-ASCII. Both
        /// the DOS and the Unix timestamp are derived from the same local time.
        /// </summary>
        Entry NewEntry(string name, DateTime mtimeLocal)
        {
            var e = new Entry { Name = Encoding.UTF8.GetBytes(name) };
            // The name length field is 16 bits wide, so a longer encoding cannot be represented.
            if (e.Name.Length > 0xFFFF) throw new IOException("이름이 너무 깁니다: " + name);
            bool nonAscii = false; foreach (byte c in e.Name) if (c >= 0x80) { nonAscii = true; break; }
            e.Flags = (ushort)(nonAscii ? 0x0800 : 0);  // UTF-8 이면 0x0800 으로 명시
            Dos(mtimeLocal, out e.DosTime, out e.DosDate);
            // ToUniversalTime can throw near DateTime's limits; such times fall back to the start
            // of 1980 UTC.
            DateTime utc; try { utc = mtimeLocal.ToUniversalTime(); } catch (ArgumentOutOfRangeException) { utc = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc); }
            e.UnixMtime = Unix(utc);
            return e;
        }

        // 리틀 엔디언 쓰기
        static void P16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        static void P32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        /// <summary>
        /// Writes the low 32 bits, then the high 32 bits, giving an 8-byte little-endian value.
        /// </summary>
        static void P64(byte[] b, int o, long v) { P32(b, o, (uint)v); P32(b, o + 4, (uint)((ulong)v >> 32)); }

        /// <summary>
        /// Extended-timestamp extra (0x5455): a 4-byte header, then flags byte 1 meaning only the
        /// modification time follows, then the 4-byte time, for 9 bytes in all.
        /// </summary>
        static void TimeExtra(byte[] b, ref int o, uint unix)
        {
            P16(b, o, 0x5455); P16(b, o + 2, 5); b[o + 4] = 0x01; P32(b, o + 5, unix); o += 9;
        }

        /// <summary>
        /// AES extra (0x9901), 11 bytes in all: vendor version 2, the letters AE, strength 3, and
        /// the real compression method hidden behind method 99 in the header.
        /// </summary>
        static void AesExtra(byte[] b, ref int o, ushort actual)
        {
            P16(b, o, 0x9901); P16(b, o + 2, 7);
            P16(b, o + 4, 0x0002);      // AE-2
            b[o + 6] = (byte)'A'; b[o + 7] = (byte)'E';
            b[o + 8] = 0x03;            // AES-256
            P16(b, o + 9, actual);
            o += 11;
        }

        /// <summary>로컬 파일 해드를 쓰고(크기 자리는 0),
        /// 오프셋·ZIP64 여부를 엔트리에 기록. ZIP64 는 미리 박아 두는 방식이라
        /// 데이터를 다시 훑을 필요가 없어요.</summary>
        void WriteLocal(Entry e, bool zip64)
        {
            e.Offset = _out.Position;
            e.Zip64Local = zip64;
            // The 64 spare bytes cover the largest extra set written here: ZIP64 20 + time 9 + AES
            // 11 = 40.
            var hdr = new byte[30 + e.Name.Length + 64];
            P32(hdr, 0, 0x04034b50);
            // Version needed is 51 for AES, 45 for ZIP64 and 20 otherwise; flag bit 0 marks
            // encryption.
            int ver = e.Aes ? 51 : (zip64 ? 45 : 20);
            P16(hdr, 4, ver);
            P16(hdr, 6, e.Flags | (e.Aes ? 1 : 0));
            P16(hdr, 8, e.Aes ? 99 : e.Method);
            P16(hdr, 10, e.DosTime); P16(hdr, 12, e.DosDate);
            // With ZIP64, the 32-bit size fields hold 0xFFFFFFFF and the real sizes go in the
            // extra. Without it, they stay zero until PatchLocal runs.
            if (zip64) { P32(hdr, 18, 0xFFFFFFFFu); P32(hdr, 22, 0xFFFFFFFFu); }
            P16(hdr, 26, e.Name.Length);
            Buffer.BlockCopy(e.Name, 0, hdr, 30, e.Name.Length);
            int o = 30 + e.Name.Length, extStart = o;
            // Reserves the ZIP64 extra as a 4-byte header plus 16 bytes of sizes, hence o += 20;
            // PatchLocal fills the sizes in later.
            if (zip64) { P16(hdr, o, 0x0001); P16(hdr, o + 2, 16); o += 20; }
            TimeExtra(hdr, ref o, e.UnixMtime);
            if (e.Aes) AesExtra(hdr, ref o, e.AesActual);
            // The extra length is everything written after the name, e.g. 9 for a plain entry or
            // 40 for ZIP64 with AES.
            P16(hdr, 28, o - extStart);
            _out.Write(hdr, 0, o);
        }

        /// <summary>데이터를 쓴 뒤 로컬 해드로 돌아가 CRC·크기를 채워 넣어요. ZIP64 엔트리는
        /// 미리 잡아 둔 ZIP64 extra 자리에 실제 크기를 덮어써요.</summary>
        void PatchLocal(Entry e)
        {
            // The current end is saved so that writing resumes after the entry's data once the
            // header is patched.
            long end = _out.Position;
            _out.Position = e.Offset + 4 + 10;   // 버전+플래그+방식+시간+날짜 다음
            // Holds the CRC at offset 14, compressed size at 18 and uncompressed size at 22,
            // written as one 12-byte block.
            var crc = new byte[12];
            P32(crc, 0, e.Crc);
            if (e.Zip64Local)
            {
                P32(crc, 4, 0xFFFFFFFFu); P32(crc, 8, 0xFFFFFFFFu);
                _out.Write(crc, 0, 12);
                // Skips the ZIP64 extra's 4-byte header. WriteLocal places that extra directly
                // after the name, and it stores the uncompressed size before the compressed one.
                _out.Position = e.Offset + 30 + e.Name.Length + 4;
                var z = new byte[16]; P64(z, 0, e.USize); P64(z, 8, e.CSize);
                _out.Write(z, 0, 16);
            }
            else
            {
                P32(crc, 4, (uint)e.CSize); P32(crc, 8, (uint)e.USize);
                _out.Write(crc, 0, 12);
            }
            _out.Position = end;
        }

        /// <summary>
        /// Path.GetExtension keeps the dot, matching the set's entries. A name without an extension
        /// gives an empty string, which matches nothing.
        /// </summary>
        public static bool LooksPacked(string name) { return Packed.Contains(Path.GetExtension(name) ?? ""); }

        // ───── 사전 압축: 파일 하나를 백그라운드에서 미리 디플레이트해 둬요 ─────
        public sealed class Prepared
        {
            internal byte[] Data;
            internal long USize;
            internal uint Crc;
            internal Exception Error;   // 소스 읽기 실패(SourceReadException) 는 그대로, 나머지는 IOException 으로 감싸 전달
        }

        /// <summary>준비 태스크의 일 — 읽기/압축 실패도 Error 로 담아 넘겨요(로컬 해드를 아직 안 썼으니 취소가 깨끗함).</summary>
        public static Prepared Precompress(Stream input, ZipWriteOptions o, CancellationToken ct)
        {
            // Touches no writer state, only the input, the options and the token, so it can run on
            // a background task while the writer adds other entries.
            var p = new Prepared();
            var ms = new MemoryStream();
            var buf = new byte[1 << 20];
            try
            {
                uint crc = 0; long total = 0;
                // Levels up to 4 map to Fastest and higher ones to Optimal, the same mapping
                // AddFile uses. leaveOpen keeps ms readable after the deflater is disposed.
                using (var d = new DeflateStream(ms, o.Level <= 4 ? CompressionLevel.Fastest : CompressionLevel.Optimal, true))
                {
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        // 읽기 실패는 SourceReadException 으로 감싸요.
                        int n;
                        try { n = input.Read(buf, 0, buf.Length); }
                        catch (IOException ex) { throw new SourceReadException(ex.Message, ex); }
                        catch (UnauthorizedAccessException ex) { throw new SourceReadException(ex.Message, ex); }
                        if (n <= 0) break;
                        // The CRC and size cover the uncompressed bytes as they are read.
                        total += n; crc = Crc32.Update(crc, buf, 0, n);
                        d.Write(buf, 0, n);
                    }
                }
                // Disposing the DeflateStream above flushes its final block, so ms.ToArray holds
                // the complete compressed data.
                p.Data = ms.ToArray(); p.USize = total; p.Crc = crc;
            }
            catch (Exception ex) { p.Error = ex; }
            // Cancellation also ends up in Error, since the catch takes every exception.
            return p;
        }

        /// <summary>준비된 파일을 본 출력에 넣어요 — 다시 압축하지 않고 그대로 옮기기만 해요.</summary>
        public void AddPrepared(string name, Prepared p, DateTime mtimeLocal, uint attrs)
        {
            // Refuses new entries after Finish. A failed preparation is thrown before any header
            // is written, so it leaves the output unchanged.
            if (_finished) throw new InvalidOperationException();
            if (p.Error != null) throw p.Error is SourceReadException ? p.Error : new IOException(p.Error.Message, p.Error);
            var e = NewEntry(Clean(name, false), mtimeLocal);
            e.ExtAttr = 0x20 | (attrs & 0x27);
            e.Method = 8;                            // 사전 압축은 암호 없을 때만이라 항상 디플레이트
            e.AesActual = 8;
            e.Aes = false;                           // → Finish() 의 중앙 해드 버전 계산에도 영향
            // Used to cut the output back to where this entry began if writing fails.
            long fileStart = _out.Position;
            try
            {
                WriteLocal(e, false);
                _out.Write(p.Data, 0, p.Data.Length);
                // The CRC and sizes come from Precompress, so they describe exactly the bytes just
                // copied.
                e.Crc = p.Crc; e.USize = p.USize; e.CSize = p.Data.Length;
                PatchLocal(e);
                _entries.Add(e);
            }
            catch
            {
                // 도중 실패하면 불완전한 엔트리를 그 자리에서 떼어 내요.
                try { _out.SetLength(fileStart); _out.Position = fileStart; } catch (IOException) { } catch (NotSupportedException) { }
                throw;
            }
        }

        /// <summary>
        /// True only when AddFile would also deflate without encryption: no password, a positive
        /// level, a size above zero and at most 16 MB, and not a packed type being stored. This
        /// matches the fixed method 8 in AddPrepared.
        /// </summary>
        public bool CanPrecompress(string name, long size)
        {
            return string.IsNullOrEmpty(_o.Password) && _o.Level > 0 && size > 0 && size <= PrecompressMax
                   && !(_o.StoreCompressed && LooksPacked(name));
        }

        /// <summary>source 는 이미 열린 스트림. 작업 도중 소스 읽기가 실패하면 SourceReadException 으로 떨어져요.
        /// ZIP64 자리를 잡지 않은 엔트리(expectedSize 가 Z64Margin 미만)가 4GB 에 닿으면 엔트리를 물리고 실패해요(조용한 상한 초과 금지).</summary>
        public void AddFile(string name, Stream input, long expectedSize, DateTime mtimeLocal, uint attrs, CancellationToken ct, Action<long> onBytes)
        {
            if (_finished) throw new InvalidOperationException();
            var e = NewEntry(Clean(name, false), mtimeLocal);
            e.ExtAttr = 0x20 | (attrs & 0x27);
            // Level 0, empty files and packed types under StoreCompressed are stored. For example,
            // at Level 6 a 10-byte .txt is deflated, while a .jpg is stored when StoreCompressed
            // is set.
            bool store = _o.Level <= 0 || (_o.StoreCompressed && LooksPacked(name)) || expectedSize == 0;
            e.Method = store ? (ushort)0 : (ushort)8;
            e.AesActual = e.Method;
            // Any non-empty password encrypts the entry; the header then shows method 99, and
            // AesActual keeps the real method.
            e.Aes = !string.IsNullOrEmpty(_o.Password);
            // For example, an expected size of 5 GB gets a ZIP64 header, while 100 MB does not; if
            // the latter then grows past 0xFFFFFFFF, the loop below fails.
            bool zip64 = expectedSize >= Z64Margin;
            // Taken before the header is written, so truncating on failure removes the header as
            // well.
            long fileStart = _out.Position;
            WriteLocal(e, zip64);
            DeflateStream df = null;
            try
            {
                Stream sink = new NoCloseStream(_out);   // Finish 전까진 출력이 열려 있어야 해요
                AesCtrStream aes = null;
                if (e.Aes) { aes = new AesCtrStream(sink, _o.Password); sink = aes; }
                var counter = new CountingStream(sink);
                Stream pipe = counter;
                // Stored entries write straight into the counter, so its Count equals the bytes
                // read.
                if (!store)
                {
                    df = new DeflateStream(counter, _o.Level <= 4 ? CompressionLevel.Fastest : CompressionLevel.Optimal, true);
                    pipe = df;   // 디플레이트 출력이 출력 스트림으로 바로
                }
                uint crc = 0; long usize = 0; int n;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // 읽기 실패는 SourceReadException 으로 감싸요.
                    try { n = input.Read(_buf, 0, _buf.Length); }
                    catch (IOException ex) { throw new SourceReadException(ex.Message, ex); }
                    catch (UnauthorizedAccessException ex) { throw new SourceReadException(ex.Message, ex); }
                    if (n <= 0) break;
                    usize += n;
                    // ZIP64 자리가 없는데 4GB 에 닿으면 조용한 상한 초과 대신 실패.
                    if (usize >= 0xFFFFFFFFL && !zip64) throw new SourceReadException("압축하는 동안 파일이 4GB 넘게 커졌어요.", null);
                    // The CRC covers uncompressed bytes, and onBytes reports bytes read rather
                    // than bytes written.
                    crc = Crc32.Update(crc, _buf, 0, n);
                    pipe.Write(_buf, 0, n);
                    if (onBytes != null) onBytes(n);
                }
                if (df != null) df.Dispose();   // 푸터까지 박혀서 나감 → CSize 가 정확해져요
                long rawWritten = counter.Count;
                // Encrypts the last partial block and appends the 10-byte MAC. It must follow the
                // deflater's disposal so that every compressed byte is encrypted first.
                if (aes != null) aes.Finish();
                e.Crc = e.Aes ? 0 : crc;        // AE-2 는 CRC 를 0 으로
                e.USize = usize;
                // With AES, CSize = 16 salt + 2 verifier + ciphertext + 10 MAC, so 1000 compressed
                // bytes give 1028.
                e.CSize = (aes != null ? aes.Overhead : 0) + (aes != null ? aes.Written : rawWritten);
                if (!zip64 && e.CSize >= 0xFFFFFFFFL) throw new SourceReadException("압축 결과가 4GB 에 닿았어요(파일이 압축 중 크게 커졌을 수 있어요).", null);
                PatchLocal(e);
                _entries.Add(e);
            }
            catch
            {
                // The deflater's native state is released first; its last block is cut off with the
                // rest. Truncating to fileStart removes the header as well as any partial data.
                // Failures here are swallowed so the original exception is what propagates.
                try { if (df != null) df.Dispose(); } catch (IOException) { }
                try { _out.SetLength(fileStart); _out.Position = fileStart; } catch (IOException) { } catch (NotSupportedException) { }
                throw;
            }
        }

        public void Finish()
        {
            if (_finished) return;
            _finished = true;
            long cdStart = _out.Position;
            // 중앙 디렉터리 엔트리를 작은 버퍼에 모아 흘려 써요 — 4MB 넘으면 비워요.
            var cd = new MemoryStream();
            foreach (var e in _entries)
            {
                // Each of offset, uncompressed size and compressed size moves into the ZIP64 extra
                // only when its own value reaches 0xFFFFFFFF.
                bool z64o = e.Offset >= 0xFFFFFFFFL, z64u = e.USize >= 0xFFFFFFFFL, z64c = e.CSize >= 0xFFFFFFFFL;
                bool need64 = z64o || z64u || z64c;
                var core = new byte[46 + e.Name.Length + 80];
                P32(core, 0, 0x02014b50);
                // Version made by. The version-needed field next also counts a ZIP64 local header,
                // even when this record itself needs no ZIP64 extra.
                P16(core, 4, need64 || e.Aes ? (e.Aes ? 51 : 45) : 20);
                P16(core, 6, e.Aes ? 51 : (need64 || e.Zip64Local ? 45 : 20));
                P16(core, 8, e.Flags | (e.Aes ? 1 : 0));
                P16(core, 10, e.Aes ? 99 : e.Method);
                P16(core, 12, e.DosTime); P16(core, 14, e.DosDate);
                P32(core, 16, e.Crc);
                P32(core, 20, z64c ? 0xFFFFFFFFu : (uint)e.CSize);
                P32(core, 24, z64u ? 0xFFFFFFFFu : (uint)e.USize);
                P16(core, 28, e.Name.Length);
                P32(core, 38, e.ExtAttr);
                P32(core, 42, z64o ? 0xFFFFFFFFu : (uint)e.Offset);
                Buffer.BlockCopy(e.Name, 0, core, 46, e.Name.Length);
                int o = 46 + e.Name.Length, eo = o;
                if (need64)
                {
                    // Example: an offset of 5 GB with small sizes gives len 8 and carries only the
                    // offset. Fields always keep the order uncompressed, compressed, offset.
                    int len = (z64u ? 8 : 0) + (z64c ? 8 : 0) + (z64o ? 8 : 0);
                    P16(core, o, 0x0001); P16(core, o + 2, len);
                    o += 4;
                    if (z64u) { P64(core, o, e.USize); o += 8; }
                    if (z64c) { P64(core, o, e.CSize); o += 8; }
                    if (z64o) { P64(core, o, e.Offset); o += 8; }
                }
                TimeExtra(core, ref o, e.UnixMtime);
                if (e.Aes) AesExtra(core, ref o, e.AesActual);
                P16(core, 30, o - eo);
                cd.Write(core, 0, o);
                // Flushes the buffer to the output once it passes 4 MB, so the central directory
                // is never held in memory as a whole.
                if (cd.Length > 4 << 20) { cd.WriteTo(_out); cd.SetLength(0); }
            }
            cd.WriteTo(_out);
            long cdEnd = _out.Position, cdSize = cdEnd - cdStart;
            int count = _entries.Count;
            // ZIP64 end records are added when the entry count reaches 0xFFFF, or when the
            // directory's size or start reaches 0xFFFFFFFF.
            bool ext = count >= 0xFFFF || cdSize >= 0xFFFFFFFFL || cdStart >= 0xFFFFFFFFL;
            if (ext)
            {
                var z = new byte[76];
                // ZIP64 end record: its size field of 44 excludes the first 12 bytes, both
                // versions are 45, disk numbers stay zero, and then come the entry counts,
                // directory size and directory start.
                P32(z, 0, 0x06064b50); P64(z, 4, 44); P16(z, 12, 45); P16(z, 14, 45);
                P64(z, 24, count); P64(z, 32, count); P64(z, 40, cdSize); P64(z, 48, cdStart);
                // The ZIP64 locator follows: disk 0, the absolute position of the ZIP64 record
                // (cdEnd, where it was just written), and a total of 1 disk.
                P32(z, 56, 0x07064b50); P32(z, 60, 0); P64(z, 64, cdEnd); P32(z, 72, 1);
                _out.Write(z, 0, 76);
            }
            var eocd = new byte[22];
            P32(eocd, 0, 0x06054b50);
            // With ext set, each count and size field holds its all-ones marker, which sends
            // readers to the ZIP64 record.
            P16(eocd, 8, ext ? 0xFFFF : count); P16(eocd, 10, ext ? 0xFFFF : count);
            P32(eocd, 12, ext ? 0xFFFFFFFFu : (uint)cdSize); P32(eocd, 16, ext ? 0xFFFFFFFFu : (uint)cdStart);
            _out.Write(eocd, 0, 22);
            _out.Flush();
        }

        /// <summary>
        /// Finish is not called here, so the archive only gets a central directory if Finish was
        /// called first.
        /// </summary>
        public void Dispose() { /* 출력 스트림은 닫지 않아요 — 호출부 쪽 일이에요. */ }

        /// <summary>출력 스트림에 쓰기만 넘기고 닫지 못하게 막는 래퍼.</summary>
        sealed class NoCloseStream : Stream
        {
            /// <summary>
            /// Only Write reaches the wrapped stream; Flush does nothing, and disposing the wrapper
            /// never touches the wrapped stream.
            /// </summary>
            readonly Stream _s;
            public NoCloseStream(Stream s) { _s = s; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { _s.Write(b, o, c); }
        }

        /// <summary>디플레이트 스트림 뒷단 — 이 래퍼를 거쳐 나간 만큼을 평문 압축 크기로 셈(CSize 계산용).
        /// DeflateStream ⇒ CountingStream ⇒ AesCtrStream ⇒ NoCloseStream ⇒ 출력 순으로 쌓여요.</summary>
        sealed class CountingStream : Stream
        {
            readonly Stream _s;
            /// <summary>
            /// Counts the bytes passed to Write, adding them after the inner write returns.
            /// </summary>
            public long Count;
            public CountingStream(Stream s) { _s = s; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { _s.Write(b, o, c); Count += c; }
        }
    }

    /// <summary>AES-256(WinZip AE-2) CTR 스트림. 16바이트 단위로 필요한 만큼 키 스트림을 뽑아 데이터를 암호화.
    /// .NET 4.8 의 Aes 는 CTR 을 주지 않아요.</summary>
    internal sealed class AesCtrStream : Stream
    {
        readonly Stream _s;
        /// <summary>
        /// The keystream, counter-block and output buffers are 64 KB each, which caps a single
        /// Crypt call at 65536 bytes; Write stays within that. The counter starts at all zeros.
        /// </summary>
        readonly byte[] _ctr = new byte[16], _ks = new byte[65536], _blocks = new byte[65536], _outBuf = new byte[65536];
        readonly ICryptoTransform _ecb;
        readonly HMACSHA1 _mac;
        readonly byte[] _pend = new byte[16];
        int _pendLen;
        public long Written;
        /// <summary>
        /// The 16-byte salt and 2-byte verifier written by the constructor, plus the 10-byte MAC
        /// written by Finish; Written counts none of these.
        /// </summary>
        public int Overhead { get { return 16 + 2 + 10; } }

        public AesCtrStream(Stream sink, string password)
        {
            _s = sink;
            var salt = new byte[16];
            // A fresh random salt is drawn for each entry, so the same password yields different
            // keys every time.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] key;
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, 1000))
            {
                // 66 derived bytes: 32 for the AES key, 32 for the HMAC key and 2 for the password
                // verifier.
                byte[] kv = kdf.GetBytes(32 + 32 + 2);
                key = new byte[32]; var mkey = new byte[32];
                Buffer.BlockCopy(kv, 0, key, 0, 32);
                Buffer.BlockCopy(kv, 32, mkey, 0, 32);
                var pv = new byte[2]; Buffer.BlockCopy(kv, 64, pv, 0, 2);
                var aes = Aes.Create(); aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key;
                _ecb = aes.CreateEncryptor();
                _mac = new HMACSHA1(mkey);
                // The salt and verifier go to the sink at once, ahead of any ciphertext.
                _s.Write(salt, 0, 16); _s.Write(pv, 0, 2);
            }
        }

        void Crypt(byte[] data, int off, int len)
        {
            // The keystream is rounded up to whole blocks: len 20 gives 2 blocks, or 32 bytes, of
            // which 20 are used.
            int blocks = (len + 15) / 16;
            for (int b = 0; b < blocks; b++)
            {
                // The counter is incremented little-endian before use, so the first block uses
                // counter 1, and a carry runs into the next byte.
                for (int i = 0; i < 16; i++) if (++_ctr[i] != 0) break;
                Buffer.BlockCopy(_ctr, 0, _blocks, b * 16, 16);
            }
            _ecb.TransformBlock(_blocks, 0, blocks * 16, _ks, 0);
            for (int i = 0; i < len; i++) _outBuf[i] = (byte)(data[off + i] ^ _ks[i]);
            // The MAC is computed over the ciphertext, not the plaintext.
            _mac.TransformBlock(_outBuf, 0, len, null, 0);
            _s.Write(_outBuf, 0, len);
            Written += len;
        }

        public override void Write(byte[] b, int o, int c)
        {
            while (c > 0)
            {
                // Fragments under 16 bytes, and any write while bytes are pending, are gathered
                // into _pend. This way each counter block serves exactly 16 bytes, except for the
                // final one.
                if (_pendLen > 0 || c < 16)
                {
                    int take = Math.Min(16 - _pendLen, c);
                    Buffer.BlockCopy(b, o, _pend, _pendLen, take);   // 16바이트가 안 되는 조각은 모아서 블록 단위로 암호화해요.
                    _pendLen += take; o += take; c -= take;
                    if (_pendLen == 16) { Crypt(_pend, 0, 16); _pendLen = 0; }
                }
                else
                {
                    // Takes the largest run of whole blocks, up to 64 KB. For example, 40 bytes
                    // with nothing pending: 32 are encrypted here and 8 wait in _pend.
                    int take = Math.Min(c - c % 16, _ks.Length);
                    Crypt(b, o, take);
                    o += take; c -= take;
                }
            }
        }

        /// <summary>마지막 부분블록 + 인증 꼬리표.</summary>
        public void Finish()
        {
            // Only this final partial block may be shorter than 16 bytes.
            if (_pendLen > 0) { Crypt(_pend, 0, _pendLen); _pendLen = 0; }
            _mac.TransformFinalBlock(new byte[0], 0, 0);
            // Only the first 10 bytes of the HMAC-SHA1 are written as the tag.
            _s.Write(_mac.Hash, 0, 10);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }
}
