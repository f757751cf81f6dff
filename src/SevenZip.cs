/*
 * Reads the layout of a 7z archive from a seekable stream and builds chains of decoder streams for
 * its folders. OpenCore checks the 32-byte start header and its CRC, then reads the list at the
 * offset that header gives. While the list is an encoded header, OpenCore decodes it through the
 * same OpenFolder path used for file data and parses the result again. ReadHeader,
 * ReadStreamsInfo, ReadFolder and ReadFiles fill one SzArchive through a shared SzBuf cursor, so
 * they must consume tags in the order the format lays out. OpenFolder later walks a folder's coder
 * graph from its main coder and feeds bonded outputs and packed file ranges into the decoder that
 * matches each coder ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace GaltaLia
{
    /// <summary>
    /// 7z 보따리 읽기.
    /// 레이아웃: 첫머리 32바이트(시그니처/버전/다음 머리 위치·크기·CRC) + 압축된 자료 + 끝 머리(목록).
    /// 코더는 복사/LZMA/LZMA2/Deflate/BZip2/PPMd/AES-256과 BCJ/BCJ2/ARM/ARMT/ARM64/Delta 필터를 풀어요.
    /// 목록이 압축·암호화된 경우(EncodedHeader)는 풀어서 다시 읽어요.
    /// </summary>
    public static class SevenZip
    {
        /// <summary>
        /// Sorts a failure into environment problems (memory, access, security and any other
        /// IOException) or data problems. EndOfStreamException is tested before the IOException
        /// fallback because it derives from IOException. OpenCore uses this split to decide whether
        /// a failure while decoding an encrypted list means a wrong password.
        /// </summary>
        internal static bool IsEnvError(Exception ex)
        {
            if (ex is OutOfMemoryException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                return true;
            if (ex is EndOfStreamException || ex is InvalidDataException)
                return false;
            return ex is IOException; // 모르는 입출력 오류 → 환경 오류
        }

        /// <summary>
        /// One shared exception for every malformed list structure; callers throw the instance this
        /// returns.
        /// </summary>
        internal static InvalidDataException Bad()
        {
            return new InvalidDataException("7z 목록이 손상됐습니다.");
        }

        /// <summary>
        /// Coder IDs are the raw method ID bytes written as uppercase hex with no separators.
        /// ReadFolder builds the same form with BitConverter.ToString, so Decoder can switch on
        /// these strings.
        /// </summary>
        public const string IdCopy = "00";
        public const string IdLzma = "030101";
        public const string IdLzma2 = "21";
        public const string IdDeflate = "040108";
        public const string IdBzip2 = "040202";
        public const string IdPpmd = "030401";
        public const string IdAes = "06F10701";
        public const string IdBcj = "03030103";
        public const string IdBcj2 = "0303011B";
        public const string IdArm64 = "0A";
        public const string IdArm = "03030501";
        public const string IdArmt = "03030701";
        public const string IdDelta = "03";

        // 목록 속성 태그
        const byte kEnd = 0x00, kHeader = 0x01, kArchiveProperties = 0x02,
            kAdditionalStreamsInfo = 0x03, kMainStreamsInfo = 0x04, kFilesInfo = 0x05,
            kPackInfo = 0x06, kUnpackInfo = 0x07, kSubStreamsInfo = 0x08,
            kSize = 0x09, kCrc = 0x0A, kFolder = 0x0B, kCodersUnpackSize = 0x0C,
            kNumUnpackStream = 0x0D, kEmptyStream = 0x0E, kEmptyFile = 0x0F, kAnti = 0x10,
            kName = 0x11, kMTime = 0x14, kWinAttributes = 0x15, kEncodedHeader = 0x17;

        /// <summary>
        /// 목록 크기 상한. 손상·조작된 파일이 터무니없는 크기로 메모리를 잡지 않도록
        /// 읽기 전에 끊어요.
        /// </summary>
        const long MaxHeader = 256L << 20;

        public static bool IsSevenZ(Stream fs)
        {
            // Reads the six signature bytes from position 0. The stream is left wherever the read
            // stopped, and a stream shorter than six bytes answers false.
            var b = new byte[6];
            fs.Position = 0;
            if (ReadUpTo(fs, b) < 6) return false;
            return b[0] == '7' && b[1] == 'z' && b[2] == 0xBC && b[3] == 0xAF && b[4] == 0x27 && b[5] == 0x1C;
        }

        /// <summary>자체 풀기 엔진이 있어야 하나(암호화되었거나 PPMd·ARM64 코더를 쓰는 경우).
        /// 손상 등으로 열리지 않으면 false.</summary>
        public static bool NeedsOwnEngine(Stream fs)
        {
            try
            {
                if (!IsSevenZ(fs)) return false;
                // Probe mode lets OpenCore return as soon as it finds an encrypted list, so no
                // password is needed here.
                var m = Open(fs, null, true);
                // An encrypted archive or a PPMd or ARM64 coder anywhere needs the own engine (libarchive
                // before 3.7 knows no ARM64). An encrypted list without a password raises
                // WrongPasswordException, which also answers true.
                return m.Encrypted || m.Folders.Any(f => f.Coders.Any(c => c.Id == IdPpmd || c.Id == IdArm64));
            }
            catch (WrongPasswordException) { return true; }
            catch (Exception) { return false; } // 손상 등
        }

        /// <summary>
        /// OpenCore 래퍼 — 메모리 부족은 안내 가능한 InsufficientMemoryException 으로,
        /// 수 넘침은 손상 알림으로 바꿔요.
        /// </summary>
        public static SzArchive Open(Stream fs, string password, bool probe = false)
        {
            // InsufficientMemoryException derives from OutOfMemoryException, so it is rethrown
            // first; otherwise the next catch would wrap it a second time.
            try { return OpenCore(fs, password, probe); }
            catch (InsufficientMemoryException) { throw; }
            catch (OutOfMemoryException oe)
            {
                throw new InsufficientMemoryException(
                    "메모리가 부족해요(7z 목록이 너무 커요: 손상·조작이거나 메모리가 모자라요).", oe);
            }
            catch (OverflowException) { throw Bad(); } // 수 넘침 = 조각난 자료
        }

        static SzArchive OpenCore(Stream fs, string password, bool probe)
        {
            // As read here, the start header holds the signature in bytes 0-5, a CRC of bytes
            // 12-31 in bytes 8-11, the list offset (counted from byte 32) in bytes 12-19, the list
            // size in bytes 20-27 and the list CRC in bytes 28-31.
            var f = new byte[32];
            fs.Position = 0;
            // The signature check reuses IsSevenZ on a MemoryStream over the bytes already read.
            if (ReadUpTo(fs, f) < 32 || !IsSevenZ(new MemoryStream(f)))
                throw new InvalidDataException("7z 가 아닙니다.");
            // The start CRC covers the 20 bytes from offset 12, which are the offset, size and
            // list CRC fields.
            if (Crc32.Update(0, f, 12, 20) != BitConverter.ToUInt32(f, 8))
                throw new InvalidDataException("7z 시작 머리가 손상됐습니다.");

            long off = BitConverter.ToInt64(f, 12);
            long size = BitConverter.ToInt64(f, 20);
            uint crc = BitConverter.ToUInt32(f, 28);

            var arch = new SzArchive();
            // A list size of zero means an archive with no list; the fresh SzArchive is returned
            // without reading anything more.
            if (size == 0) return arch; // 빈 보따리

            // 목록 위치와 크기가 파일 안에 드는지 먼저 살펴요.
            if (off < 0 || size < 0 || size > MaxHeader || 32 + off + size > fs.Length || 32 + off < 32)
                throw new InvalidDataException("7z 목록 위치가 잘못됐습니다(파일이 잘렸거나 손상).");

            // Earlier bounds checks cap size at MaxHeader, and the 32 + off < 32 test catches a
            // sum that wraps negative. Example: off 100 and size 50 need a file of at least 182
            // bytes.
            var b = new byte[size];
            fs.Position = 32 + off;
            if (ReadUpTo(fs, b) < size)
                throw new InvalidDataException("7z 목록이 중간에 끝났습니다.");
            if (Crc32.Update(0, b, 0, b.Length) != crc)
                throw new InvalidDataException("7z 목록의 CRC 가 맞지 않습니다(손상).");

            // Each pass parses b from its first byte. An encoded header replaces b with its
            // decoded bytes and loops again. Because depth is checked before each decode, at most
            // five decodes happen before the next encoded tag is rejected.
            int depth = 0;
            for (;;)
            {
                var c = new SzBuf(b);
                byte tag = c.Byte();
                if (tag == kHeader)
                {
                    ReadHeader(c, arch);
                    return arch;
                }
                if (tag != kEncodedHeader || depth > 4) // 압축된 목록 — 풀어서 다시 읽어요
                    throw Bad();

                // The encoded header's streams info goes into a throwaway archive. Only its first
                // folder is decoded, and that folder holds the real list.
                var si = new SzArchive();
                ReadStreamsInfo(c, si);
                if (si.Folders.Count == 0) throw Bad();
                var f0 = si.Folders[0];

                if (f0.Encrypted) // 목록(file names)이 암호화된 갈래
                {
                    arch.HeaderEncrypted = true;
                    // In probe mode only HeaderEncrypted is set, and the returned archive has no
                    // folders or entries.
                    if (probe) return arch; // 가늠만 할 때는 암호 없이 돌아가요
                    if (password == null) throw new WrongPasswordException();
                }

                long usz = f0.Size;
                // The unpacked size is capped at 512 MB before the array is allocated. This is a
                // separate limit from MaxHeader, which applies only to the raw list read from the
                // file.
                if (usz < 0 || usz > 512L << 20) throw new InvalidDataException("7z 목록이 너무 큽니다.");
                // Every packed input of folder 0 is checked against the file length before any
                // decoding starts, so a truncated file fails with a clear message.
                for (int i = 0; i < f0.Packed.Length; i++) // 압축 자료가 파일 안인지 풀기 전에 살펴요
                {
                    int pi = f0.FirstPack + i;
                    if (pi >= si.PackPos.Length || si.PackPos[pi] + si.PackSizes[pi] > fs.Length)
                        throw new InvalidDataException("7z 목록의 압축 자료가 파일 밖입니다(파일이 잘렸거나 손상).");
                }
                byte[] dec;
                try
                {
                    dec = new byte[usz];
                }
                catch (OutOfMemoryException oe)
                {
                    throw new InsufficientMemoryException("메모리가 부족해요(7z 목록 " + (usz >> 20) + "MB).", oe);
                }
                try
                {
                    // Folder 0 of si is decoded by the same coder path as file data. The stream is
                    // disposed before the CRC check runs.
                    using (var s = OpenFolder(fs, si, 0, password))
                        if (ReadUpTo(s, dec) < usz) throw new InvalidDataException("7z 목록이 중간에 끝났습니다.");
                    if (f0.Crc != null && Crc32.Update(0, dec, 0, dec.Length) != f0.Crc.Value)
                        throw new InvalidDataException("7z 목록의 CRC 가 맞지 않습니다.");
                }
                catch (Exception ex)
                {
                    // When the list is encrypted, any data-level failure (short output, CRC
                    // mismatch, corrupt stream) is reported as a wrong password. Unsupported
                    // methods and environment errors pass through unchanged.
                    if (f0.Encrypted && !(ex is UnsupportedArchiveException) && !IsEnvError(ex))
                        throw new WrongPasswordException();
                    throw;
                }
                // The decoded bytes become the next list to parse, and that list may itself be
                // another encoded header.
                b = dec;
                depth++;
            }
        }

        static void ReadHeader(SzBuf b, SzArchive a)
        {
            // Blocks must come in this fixed order: archive properties, additional streams, main
            // streams, files info, end. Each optional block moves tag on to the next block.
            byte tag = b.Byte();
            if (tag == kArchiveProperties)
            {
                while (b.Byte() != kEnd) b.Skip(b.Long()); // 보따리 속성은 크기만큼 건너뛰어요
                tag = b.Byte();
            }
            if (tag == kAdditionalStreamsInfo) { ReadStreamsInfo(b, new SzArchive()); tag = b.Byte(); } // 덧붙은 흐름 정보는 읽고 버려요
            if (tag == kMainStreamsInfo) { ReadStreamsInfo(b, a); tag = b.Byte(); }
            if (tag == kFilesInfo) { ReadFiles(b, a); tag = b.Byte(); }
            else if (a.Folders.Count > 0) throw Bad(); // files-info 없음 = body가 없어야
            if (tag != kEnd) throw Bad();
        }

        /// <summary>
        /// Parses pack info, folders and sub-streams into a, in that order. It ends with one size
        /// and one CRC (or null) per unpacked stream in StreamSizes and StreamCrcs, and ReadFiles
        /// hands these out to entries in the same order.
        /// </summary>
        static void ReadStreamsInfo(SzBuf b, SzArchive a)
        {
            byte t = b.Byte();
            if (t == kPackInfo)
            {
                long packStart = b.Long();
                int n = b.Count();
                // Each pack size takes at least one byte, so a count larger than the bytes left is
                // rejected before the arrays are allocated.
                if (n > b.Left) throw Bad();
                a.PackSizes = new long[n];
                a.PackPos = new long[n];
                while ((t = b.Byte()) != kEnd)
                {
                    // Pack CRCs are read only to keep the cursor in step; they are not stored.
                    if (t == kSize) { for (int i = 0; i < n; i++) a.PackSizes[i] = b.Long(); }
                    else if (t == kCrc) ReadDigests(b, n);
                    else throw Bad();
                }
                // Pack positions are absolute file offsets: 32 plus packStart, then each size
                // added in turn. Example: packStart 0 with sizes 10 and 20 gives positions 32 and
                // 42. A running sum that goes negative means the sizes overflowed.
                long p = 32 + packStart;
                for (int i = 0; i < n; i++) { a.PackPos[i] = p; p += a.PackSizes[i]; if (p < 0) throw Bad(); }
                t = b.Byte();
            }
            if (t == kUnpackInfo)
            {
                if (b.Byte() != kFolder) throw Bad();
                int folderCount = b.Count();
                // The byte after the folder count is the external flag, and only inline folders
                // (0) are accepted.
                if (b.Byte() != 0) throw Bad();
                int firstPack = 0;
                for (int i = 0; i < folderCount; i++)
                {
                    var f = ReadFolder(b);
                    // FirstPack records where this folder's packed streams start in the shared
                    // PackSizes and PackPos arrays. Example: folders with 1 and 4 packed streams
                    // start at 0 and 1.
                    f.FirstPack = firstPack;
                    firstPack += f.Packed.Length;
                    if (firstPack > a.PackSizes.Length) throw Bad();
                    a.Folders.Add(f);
                }
                if (b.Byte() != kCodersUnpackSize) throw Bad();
                foreach (var f in a.Folders)
                {
                    // Each coder gets one unpack size, in coder order, because ReadFolder allows
                    // exactly one output per coder.
                    f.UnpackSizes = new long[f.Coders.Count];
                    for (int i = 0; i < f.UnpackSizes.Length; i++) f.UnpackSizes[i] = b.Long();
                }
                while ((t = b.Byte()) != kEnd)
                {
                    if (t == kCrc)
                    {
                        // Folder CRCs come with a defined-bit vector, so any folder may keep a
                        // null Crc.
                        var d = ReadDigests(b, folderCount);
                        for (int i = 0; i < folderCount; i++) a.Folders[i].Crc = d[i];
                    }
                    else throw Bad();
                }
                t = b.Byte();
            }
            var sizes = new List<long>();
            var crcs = new List<uint?>();
            if (t == kSubStreamsInfo)
            {
                t = b.Byte();
                if (t == kNumUnpackStream)
                {
                    foreach (var f in a.Folders) f.NumStreams = b.Count();
                    t = b.Byte();
                }
                foreach (var f in a.Folders)
                {
                    // A folder with no streams adds nothing to sizes or crcs.
                    if (f.NumStreams == 0) continue;
                    long sum = 0;
                    if (t == kSize)
                    {
                        // Only NumStreams-1 sizes are listed; the last is the folder size minus
                        // their sum. Example: a folder of 100 with three streams and listed sizes
                        // 30 and 50 gives 30, 50 and 20.
                        for (int i = 1; i < f.NumStreams; i++)
                        {
                            long s = b.Long(); sizes.Add(s);
                            sum += s; if (sum < 0) throw Bad();
                        }
                    }
                    else if (f.NumStreams > 1) throw Bad(); // 크기 목록 없음 — 스트림이 하나면 폴더 풀린 크기로
                    // A sum larger than the folder size would make the implied last size negative.
                    if (sum > f.Size) throw Bad();
                    sizes.Add(f.Size - sum);
                }
                if (t == kSize) t = b.Byte();
                long numDigests = 0;
                // Digests are listed only for streams whose CRC is not already known, because a
                // single-stream folder with a folder CRC reuses that CRC. Example: folders with 1
                // stream (CRC known), 3 streams and 1 stream (no CRC) expect 4 digests.
                foreach (var f in a.Folders) if (f.NumStreams != 1 || f.Crc == null) numDigests += f.NumStreams;
                if (numDigests > int.MaxValue) throw Bad();
                int n = (int)numDigests;
                uint?[] digests = null;
                for (; t != kEnd; t = b.Byte())
                {
                    if (t == kCrc) digests = ReadDigests(b, n);
                    else throw Bad();
                }
                // Walks the folders again in the same order and takes either the folder CRC or the
                // next digest, so crcs lines up entry by entry with sizes.
                int di = 0;
                foreach (var f in a.Folders)
                    if (f.NumStreams == 1 && f.Crc != null) crcs.Add(f.Crc);
                    else for (int i = 0; i < f.NumStreams; i++) crcs.Add(digests == null ? null : digests[di++]);
                t = b.Byte();
            }
            else
            {
                // Without sub-streams info, each folder is one stream of its full size.
                foreach (var f in a.Folders) { sizes.Add(f.Size); crcs.Add(f.Crc); }
            }
            if (t != kEnd) throw Bad();
            a.StreamSizes = sizes;
            a.StreamCrcs = crcs;
        }

        /// <summary>
        /// Reads one folder and checks that it forms a single tree. Each bond input and each packed
        /// input is used once, each coder output feeds at most one bond, and a walk from the main
        /// coder reaches each coder exactly once. Input indices are global: the inputs of coder i
        /// start after the sum of NumIn over the earlier coders.
        /// </summary>
        static SzFolder ReadFolder(SzBuf b)
        {
            var f = new SzFolder();
            int numCoders = b.Count(64);
            if (numCoders == 0) throw Bad();
            int totalIn = 0;
            for (int i = 0; i < numCoders; i++)
            {
                byte flags = b.Byte();
                if ((flags & 0x80) != 0) throw new UnsupportedArchiveException("이 7z 의 풀기 방식 적음 꼴은 아직 모릅니다.");
                // The low four bits of the flags give the length of the ID in bytes.
                var id = b.Bytes(flags & 0x0F);
                int numIn = 1, numOut = 1;
                // Flag 0x10 marks a coder with explicit input and output counts; without it, both
                // counts are one.
                if ((flags & 0x10) != 0) { numIn = b.Count(64); numOut = b.Count(64); }
                if (numOut != 1) throw new UnsupportedArchiveException("이 7z 의 코더 꼴(나가는 칸 여럿)은 아직 풀지 못합니다.");
                if (numIn < 1) throw Bad(); // 입력 칸 0개 코더는 손상
                // Flag 0x20 means a property block with a count prefix follows.
                var props = (flags & 0x20) != 0 ? b.Bytes(b.Count()) : new byte[0];
                f.Coders.Add(new SzCoder { Id = BitConverter.ToString(id).Replace("-", ""), NumIn = numIn, Props = props });
                totalIn += numIn;
            }
            // A folder of n coders has n-1 bonds. Each bond pairs a global input index with the
            // coder whose output feeds that input.
            for (int i = 0; i < numCoders - 1; i++)
            {
                int pi = b.Count(totalIn - 1);
                int to = b.Count(numCoders - 1);
                f.Bonds.Add(new[] { pi, to });
            }
            // Inputs that no bond feeds are packed streams. Example: coders with 4, 1 and 1 inputs
            // give totalIn 6, 2 bonds and 4 packed inputs.
            int numPacked = totalIn - (numCoders - 1);
            if (numPacked < 1) throw Bad();
            f.Packed = new int[numPacked];
            // A single packed input is not stored in the list; it is the first input index that no
            // bond uses.
            if (numPacked == 1)
            {
                f.Packed[0] = -1;
                for (int i = 0; i < totalIn; i++)
                    if (!f.Bonds.Any(x => x[0] == i)) { f.Packed[0] = i; break; }
                if (f.Packed[0] < 0) throw Bad();
            }
            else
            {
                for (int i = 0; i < numPacked; i++) f.Packed[i] = b.Count(totalIn - 1);
            }

            var ins = new HashSet<int>();
            var outs = new HashSet<int>();
            foreach (var x in f.Bonds)
            {
                if (!ins.Add(x[0]) || !outs.Add(x[1])) throw Bad();
            }
            // A packed input that is also a bond input is rejected as a duplicate.
            foreach (var x in f.Packed) if (!ins.Add(x)) throw Bad();

            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            // The walk starts at f.MainCoder(). A coder reached twice means a cycle or a shared
            // output, and a coder never reached means one is disconnected.
            stack.Push(f.MainCoder());
            while (stack.Count > 0)
            {
                int ci = stack.Pop();
                if (!seen.Add(ci)) throw Bad();
                int first = 0;
                for (int i = 0; i < ci; i++) first += f.Coders[i].NumIn;
                for (int k = 0; k < f.Coders[ci].NumIn; k++)
                {
                    var bo = f.Bonds.FirstOrDefault(x => x[0] == first + k);
                    if (bo != null) stack.Push(bo[1]);
                }
            }
            if (seen.Count != numCoders) throw Bad();
            return f;
        }

        static uint?[] ReadDigests(SzBuf b, int n)
        {
            var d = ReadDefined(b, n);
            var r = new uint?[n];
            for (int i = 0; i < n; i++) if (d[i]) r[i] = b.UInt32();
            return r;
        }

        static bool[] ReadDefined(SzBuf b, int n)
        {
            // A nonzero leading byte means all n items are defined; otherwise a bit vector
            // follows. With all items defined, the n four-byte CRCs must fit in the bytes left.
            if (b.Byte() != 0) { if (n * 4L > b.Left) throw Bad(); var all = new bool[n]; for (int i = 0; i < n; i++) all[i] = true; return all; }
            return ReadBits(b, n);
        }

        static bool[] ReadBits(SzBuf b, int n)
        {
            // Bits are packed most-significant first: item i is bit 7-(i mod 8) of byte i/8.
            // Example: byte 0xA0 marks items 0 and 2.
            if ((n + 7L) / 8 > b.Left) throw Bad();
            var r = new bool[n];
            byte x = 0;
            for (int i = 0; i < n; i++)
            {
                if ((i & 7) == 0) x = b.Byte();
                r[i] = (x & (0x80 >> (i & 7))) != 0;
            }
            return r;
        }

        /// <summary>
        /// Reads each file property as a sub-buffer with a size prefix, so property types the
        /// switch does not handle are skipped by their size. Afterwards it builds one entry per
        /// file.
        /// </summary>
        static void ReadFiles(SzBuf b, SzArchive a)
        {
            int n = b.Count();
            // The count is capped before any array sized by n is allocated.
            if (n > 50000000) throw new UnsupportedArchiveException("7z 항목 수가 너무 많아 풀지 않습니다.");
            bool[] emptyStream = null, emptyFile = null, anti = null;
            int emptyCount = 0;
            string[] names = null;
            long?[] mtime = null;
            uint?[] attrs = null;
            for (byte t; (t = b.Byte()) != kEnd;)
            {
                long sz = b.Long();
                var s = b.Sub(sz);
                switch (t)
                {
                    case kEmptyStream:
                        emptyStream = ReadBits(s, n);
                        emptyCount = emptyStream.Count(x => x);
                        break;
                    // Empty-file and anti bits are indexed among empty-stream entries only, so
                    // their length is emptyCount. This relies on kEmptyStream being read before
                    // them.
                    case kEmptyFile: emptyFile = ReadBits(s, emptyCount); break;
                    case kAnti: anti = ReadBits(s, emptyCount); break;
                    case kName:
                        if (s.Byte() != 0) throw new UnsupportedArchiveException("7z 이름이 바깥 자료에 있어 아직 풀지 못합니다.");
                        // Each name needs at least a two-byte terminator, so n names need at least
                        // 2n bytes.
                        if (n * 2L > s.Left) throw Bad();
                        names = new string[n];
                        var d = s.Bytes(s.Left);
                        int p = 0;
                        for (int i = 0; i < n; i++)
                        {
                            int e = p;
                            // Names are UTF-16LE, and each ends at a zero code unit found at an
                            // even offset. A missing terminator is rejected as corrupt.
                            for (;;) { if (e + 1 >= d.Length) throw Bad(); if (d[e] == 0 && d[e + 1] == 0) break; e += 2; }
                            names[i] = Encoding.Unicode.GetString(d, p, e - p);
                            p = e + 2;
                        }
                        break;
                    case kMTime:
                        var ds = ReadDefined(s, n);
                        if (s.Byte() != 0) throw new UnsupportedArchiveException("7z 시간이 바깥 자료에 있어 아직 풀지 못합니다.");
                        mtime = new long?[n];
                        // Times are stored as 64-bit FILETIME ticks and are later turned into
                        // DateTime with FromFileTimeUtc.
                        for (int i = 0; i < n; i++) if (ds[i]) mtime[i] = (long)s.UInt64();
                        break;
                    case kWinAttributes:
                        var da = ReadDefined(s, n);
                        if (s.Byte() != 0) throw new UnsupportedArchiveException("7z 속성이 바깥 자료에 있어 아직 풀지 못합니다.");
                        attrs = new uint?[n];
                        for (int i = 0; i < n; i++) if (da[i]) attrs[i] = s.UInt32();
                        break;
                }
            }
            // si counts streams handed out, fo is the current folder, streamsInFolder counts
            // streams used from it, and emptyIdx is the position among empty-stream entries.
            int si = 0, fo = 0, streamsInFolder = 0, emptyIdx = 0;
            for (int i = 0; i < n; i++)
            {
                var e = new SzEntry { Name = names != null ? names[i] : null };
                // Without an empty-stream vector, every entry has a stream.
                e.HasStream = emptyStream == null || !emptyStream[i];
                if (e.HasStream)
                {
                    if (si >= a.StreamSizes.Count) throw Bad();
                    // 스트림이 다 찬(또는 스트림 없는) 폴더는 건너뛰어 다음 폴더로
                    while (fo < a.Folders.Count && streamsInFolder >= a.Folders[fo].NumStreams) { fo++; streamsInFolder = 0; }
                    if (fo >= a.Folders.Count) throw Bad();
                    e.Folder = fo;
                    e.Size = a.StreamSizes[si];
                    e.Crc = a.StreamCrcs[si];
                    si++; streamsInFolder++;
                }
                else
                {
                    // An empty-stream entry is a directory unless it is marked as an empty file.
                    e.IsDir = emptyFile == null || !emptyFile[emptyIdx];
                    e.IsAnti = anti != null && anti[emptyIdx];
                    emptyIdx++;
                }
                if (attrs != null && attrs[i] != null)
                {
                    uint at = attrs[i].Value;
                    // The 0x10 attribute bit also marks an empty-stream entry as a directory, even
                    // when the empty-file bit is set.
                    if (!e.HasStream && (at & 0x10) != 0) e.IsDir = true;
                    // IsLink is set when flag 0x8000 is present and the file-type field in the
                    // high 16 bits equals 0xA000, or when flag 0x400 is present.
                    if ((at & 0x8000) != 0 && ((at >> 16) & 0xF000) == 0xA000 || (at & 0x400) != 0) e.IsLink = true;
                }
                // Times of zero or less, or past DateTime.MaxValue, are left unset instead of
                // throwing.
                if (mtime != null && mtime[i] != null) { long t = mtime[i].Value; if (t > 0 && t < DateTime.MaxValue.ToFileTimeUtc()) e.MTimeUtc = DateTime.FromFileTimeUtc(t); }
                a.Entries.Add(e);
            }
            // Every unpacked stream must be claimed by some entry, or the list is rejected.
            if (si != a.StreamSizes.Count) throw Bad();
        }

        /// <summary>
        /// index 번째 폴더(코더 한벌)의 나가는 쪽 스트림. 닫기는 부르는 쪽이 맡아요.
        /// </summary>
        public static Stream OpenFolder(Stream fs, SzArchive a, int index, string password)
        {
            // Decoding starts at the folder's main coder, whose output is the folder's unpacked
            // data.
            var f = a.Folders[index];
            return CoderStream(fs, a, f, f.MainCoder(), password, 0);
        }

        /// <summary>
        /// Builds the decoder for coder ci. Each bonded input is opened recursively from the coder
        /// that feeds it, and each other input becomes a SubStream over its packed range of the
        /// file. The result is wrapped in SzExact for the coder's unpack size.
        /// </summary>
        static Stream CoderStream(Stream fs, SzArchive a, SzFolder f, int ci, string password, int depth)
        {
            // ReadFolder already rejects cycles, but this depth limit guards the recursion on its
            // own.
            if (depth > 32) throw Bad(); // 코더 되풀이(조각난 머리 → 무한 재귀) 막기
            var c = f.Coders[ci];
            // 이 코더의 첫 입력 자리 번호(앞 코더들 자릿수 합)
            int first = 0;
            for (int i = 0; i < ci; i++) first += f.Coders[i].NumIn;

            var ins = new Stream[c.NumIn];
            var inSizes = new long[c.NumIn];
            // Streams already opened for this coder are closed when a later input or the
            // decoder itself fails.
            try
            {
                for (int i = 0; i < c.NumIn; i++)
                {
                    int pi = first + i;
                    var bo = f.Bonds.FirstOrDefault(x => x[0] == pi);
                    if (bo != null)
                    {
                        ins[i] = CoderStream(fs, a, f, bo[1], password, depth + 1);
                        // A bonded input's size is the unpack size of the coder that feeds it.
                        inSizes[i] = f.UnpackSizes[bo[1]];
                    }
                    else
                    {
                        int pk = Array.IndexOf(f.Packed, pi);
                        // The packed slot is found by its position in f.Packed, offset by
                        // FirstPack into the archive-wide pack arrays.
                        if (pk < 0 || f.FirstPack + pk >= a.PackSizes.Length) throw Bad();
                        long pos = a.PackPos[f.FirstPack + pk];
                        long len = a.PackSizes[f.FirstPack + pk];
                        if (pos + len > fs.Length || pos + len < pos)
                            throw new InvalidDataException("7z 압축 자료가 파일 밖을 가리킵니다(잘렸거나 손상).");
                        ins[i] = new SubStream(fs, pos, len);
                        inSizes[i] = len;
                    }
                }
                long outSize = f.UnpackSizes[ci];
                // 나가는 크기가 0이면 입력 흐름을 닫고 빈 흐름을 돌려줘요.
                if (outSize == 0)
                {
                    // The inputs are disposed here because the empty stream that replaces the
                    // decoder does not own them.
                    foreach (var s in ins) s.Dispose();
                    return new SzExact(new MemoryStream(new byte[0]), 0);
                }
                return new SzExact(Decoder(c, ins, inSizes, outSize, password), outSize);
            }
            catch
            {
                foreach (var s in ins) if (s != null) s.Dispose();
                throw;
            }
        }

        static Stream Decoder(SzCoder c, Stream[] ins, long[] inSizes, long outSize, string password)
        {
            // Every case except BCJ2 reads only ins[0]; any extra inputs are not used.
            switch (c.Id)
            {
                case IdCopy:
                    return ins[0];
                case IdLzma:
                    if (c.Props.Length < 5) throw Bad();
                    // Byte 0 of the LZMA properties is the lc/lp/pb byte, and bytes 1-4 are the
                    // dictionary size.
                    uint dict = BitConverter.ToUInt32(c.Props, 1);
                    // Example: a dictionary of 3,000,000 rounds up to 4,194,304.
                    uint blk = 4096; while (blk < dict && blk < (1u << 30)) blk <<= 1; // 사전 크기를 2의 거듭제곱으로 올림(1GB 상한)
                    // Builds a 13-byte LZMA-alone header from the properties byte, the rounded
                    // dictionary size and the known unpacked size as 8 bytes.
                    var alone = new byte[13];
                    alone[0] = c.Props[0];
                    Buffer.BlockCopy(BitConverter.GetBytes(blk), 0, alone, 1, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(outSize), 0, alone, 5, 8);
                    return new LibFilterStream(ins[0], alone);
                case IdLzma2:
                    // An LZMA2 dictionary property above 40 is rejected as invalid.
                    if (c.Props.Length < 1 || c.Props[0] > 40) throw Bad();
                    XzWrap(c.Props[0], inSizes[0], outSize, out var pre, out var post);
                    return new LibFilterStream(ins[0], pre, post);
                case IdDeflate:
                    return new DeflateStream(ins[0], CompressionMode.Decompress);
                case IdBzip2:
                    return new LibFilterStream(ins[0]);
                case IdAes:
                    return SzAes.Open(ins[0], c.Props, password);
                case IdBcj:
                    return new SzFilterStream(ins[0], new SzX86());
                case IdArm64:
                    return new SzFilterStream(ins[0], new SzArm64());
                case IdArm:
                    return new SzFilterStream(ins[0], new SzArm());
                case IdArmt:
                    return new SzFilterStream(ins[0], new SzArmt());
                case IdDelta:
                    int dist = c.Props.Length == 0 ? 1 : c.Props[0] + 1; // 0~255 → 1~256
                    return new SzFilterStream(ins[0], new SzDelta(dist));
                case IdBcj2:
                    // BCJ2 needs exactly four inputs: the main stream and three helper streams, in
                    // that order.
                    if (ins.Length != 4) throw Bad();
                    return new SzBcj2Stream(ins[0], ins[1], ins[2], ins[3], outSize);
                case IdPpmd:
                    return new SzPpmdStream(ins[0], c.Props, outSize);
                default:
                    throw new UnsupportedArchiveException("모르는 7z 압축 방식(" + c.Id + ")입니다.");
            }
        }

        /// <summary>7z 의 LZMA2 흐름을 xz 한 블록으로 감싸는 앞뒤 바이트를 맹글어요(LibFilterStream 이 앞뒤를 덧붙여 풀어요).</summary>
        static void XzWrap(byte dictProp, long packed, long unpacked, out byte[] pre, out byte[] post)
        {
            // The prefix is the 12-byte stream header plus a 12-byte block header. The suffix pads
            // the packed data to four bytes, then writes an index with one record and the stream
            // footer, so an xz reader sees one complete block.
            var head = new MemoryStream();
            head.Write(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00, 0x00, 0x00 }, 0, 8); // xz 시그니처 + 흐름 플래그(체크 없음)
            // The stream header CRC covers the two flag bytes, and both are zero.
            head.Write(BitConverter.GetBytes(Crc32.Update(0, new byte[2], 0, 2)), 0, 4);

            // --- 블록 머리: 크기(12바이트), 필터 1개, LZMA2(21) + 사전 속성, 채움 ---
            var block = new byte[] { 0x02, 0x00, 0x21, 0x01, 0x00, 0x00, 0x00, 0x00 };
            // Only the dictionary property byte changes between archives.
            block[4] = dictProp;
            head.Write(block, 0, 8);
            head.Write(BitConverter.GetBytes(Crc32.Update(0, block, 0, 8)), 0, 4);
            pre = head.ToArray();

            // --- 블록 채움 + 인덱스 + 꼬리 ---
            var tail = new MemoryStream();
            // Block padding example: packed 10 needs (4 - 2) % 4 = 2 zero bytes, and a multiple of
            // four needs none.
            tail.Write(new byte[(4 - packed % 4) % 4], 0, (int)((4 - packed % 4) % 4));
            var footCore = new MemoryStream();
            footCore.WriteByte(0x00); // 인덱스 표시
            WriteVli(footCore, 1);
            // The index records the unpadded block size, which is the 12-byte block header plus
            // the packed data, since the block has no check bytes.
            WriteVli(footCore, 12 + packed);
            WriteVli(footCore, unpacked);
            while (footCore.Length % 4 != 0) footCore.WriteByte(0x00);
            var foot = footCore.ToArray();
            tail.Write(foot, 0, foot.Length);
            tail.Write(BitConverter.GetBytes(Crc32.Update(0, foot, 0, foot.Length)), 0, 4);
            var backward = new byte[6];
            // The backward size is the index length (padded records plus their CRC) in four-byte
            // units minus one. Example: 8 index bytes plus a 4-byte CRC gives 12/4-1 = 2.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)((foot.Length + 4) / 4 - 1)), 0, backward, 0, 4);
            // The footer CRC covers the backward size and the two zero stream-flag bytes, and the
            // footer magic follows them.
            tail.Write(BitConverter.GetBytes(Crc32.Update(0, backward, 0, 6)), 0, 4);
            tail.Write(backward, 0, 6);
            tail.WriteByte(0x59);
            tail.WriteByte(0x5A);
            post = tail.ToArray();
        }

        static void WriteVli(Stream s, long v)
        {
            // Writes base-128 little-endian: seven bits per byte, with the high bit set on every
            // byte but the last. Example: 300 is written as 0xAC 0x02.
            ulong u = (ulong)v;
            while (u >= 0x80) { s.WriteByte((byte)(u | 0x80)); u >>= 7; }
            s.WriteByte((byte)u);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. The count returned is below
        /// the buffer length only when the stream ends first.
        /// </summary>
        internal static int ReadUpTo(Stream s, byte[] buf)
        {
            int n = 0;
            while (n < buf.Length)
            {
                int r = s.Read(buf, n, buf.Length - n);
                if (r <= 0) break;
                n += r;
            }
            return n;
        }
    }
}
