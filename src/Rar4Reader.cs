using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaltaLia
{
    /// <summary>
    /// Reads RAR 1.5–4.x archives (signature "Rar!\x1A\x07\x00"): block walk, names, stored data,
    /// RAR 2.9 compression through Rar29Unpack, and RAR 2.9 AES-128 encryption of data and headers.
    /// Dispose releases the unpacker and the stream, which a probe only borrows.
    /// </summary>
    internal sealed class Rar4Reader : IEntryReader
    {
        const int TypeMain = 0x73, TypeFile = 0x74, TypeNewSub = 0x7A, TypeEnd = 0x7B;
        const int NotStarted = 0, Running = 1, Done = 2;
        static readonly byte[] Signature = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };

        readonly Stream _fs;
        readonly string _password;
        readonly bool _encHeaders, _solidArc, _headerQuirk, _probe;
        readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>();
        readonly Encoding _charset;
        Rar29Unpack _unpack;
        FileHead _cur;
        Stream _data;
        long _nextBlock, _left;
        uint _crc;
        int _state;
        bool _ended, _keyProven, _windowBroken, _anyEncrypted;

        /// <summary>One file header as far as extraction needs it.</summary>
        sealed class FileHead
        {
            public ArchiveEntry Entry;
            public int Flags, UnpVer, Method;
            public uint Crc;
            public long PackSize, DataPos;
            public byte[] Salt;
        }

        /// <summary>One block: its header bytes (decrypted), where its data starts and where the next block is.</summary>
        sealed class Block
        {
            public int Type, Flags;
            public byte[] Head;
            public long DataPos, NextPos;
        }

        /// <summary>charset: "CP949" or "UTF-8" for names that carry no Unicode form, null to tell from the bytes.</summary>
        public Rar4Reader(Stream fs, string password, string charset) : this(fs, password, false)
        {
            if (charset != null) _charset = charset == "CP949" ? Encoding.GetEncoding(949) : Encoding.GetEncoding(charset);
        }

        Rar4Reader(Stream fs, string password, bool probe)
        {
            _fs = fs;
            _probe = probe;
            _password = string.IsNullOrEmpty(password) ? null : password;
            if (!IsRar4(fs)) throw new InvalidDataException("RAR 4 형식이 아닙니다.");
            Block main = ReadBlock(Signature.Length);
            if (main == null || main.Type != TypeMain) throw Damaged();
            // Main flags: 0x08 solid, 0x80 headers encrypted, 0x200 an encryption version byte
            // follows the 6 reserved bytes. Below version 36 the key setup keeps the SHA-1 quirk.
            _solidArc = (main.Flags & 0x08) != 0;
            _encHeaders = (main.Flags & 0x80) != 0;
            _headerQuirk = (main.Flags & 0x200) == 0 || main.Head.Length < 14 || main.Head[13] < 36;
            _nextBlock = main.NextPos;
            if (!_encHeaders || _probe) return;
            if (_password == null) throw new WrongPasswordException();
            // Decrypting the first header proves the password now: a wrong one fails its CRC.
            ReadBlock(_nextBlock);
        }

        public string Engine { get { return "자체 RAR 엔진"; } }

        public long Position { get { return Math.Min(_fs.Position, _fs.Length); } }

        public static bool IsRar4(Stream fs)
        {
            long keep = fs.Position;
            try
            {
                var b = new byte[Signature.Length];
                fs.Position = 0;
                if (ReadFull(fs, b, 0, b.Length) < b.Length) return false;
                for (int i = 0; i < b.Length; i++)
                    if (b[i] != Signature[i]) return false;
                return true;
            }
            finally { fs.Position = keep; }
        }

        /// <summary>True for a RAR 4 archive with anything encrypted (headers, or any file's data).
        /// Needs no password and reads headers only; false on damage.</summary>
        public static bool NeedsOwnEngine(Stream fs)
        {
            long keep = fs.Position;
            try
            {
                if (!IsRar4(fs)) return false;
                using (var r = new Rar4Reader(fs, null, true))
                {
                    if (r._encHeaders) return true;
                    while (r.Next() != null) { }
                    return r._anyEncrypted;
                }
            }
            catch (Exception) { return false; }
            finally { fs.Position = keep; }
        }

        public ArchiveEntry Next()
        {
            // In a solid archive the next file may go on from this one's window, so whatever the
            // caller left unread is still decoded (and thrown away). A failure there only marks
            // the window as lost; the file that needs it reports it.
            if (_cur != null && !_probe && _state != Done && _solidArc && _cur.Method != 0x30 && !_cur.Entry.IsDir)
            {
                try
                {
                    var sink = new byte[1 << 16];
                    while (Read(sink, 0, sink.Length) > 0) { }
                }
                catch (Exception) { _windowBroken = true; }
            }
            _cur = null;
            _data = null;
            _state = NotStarted;
            while (!_ended)
            {
                Block b;
                // A damaged header leaves no trustworthy size to step over, so the walk ends there.
                try { b = ReadBlock(_nextBlock); }
                catch (Exception) { _ended = true; throw; }
                if (b == null || b.Type == TypeEnd)
                {
                    _ended = true;
                    break;
                }
                _nextBlock = b.NextPos;
                if (b.Type != TypeFile) continue; // main, comment, av, sub, protect, sign, new sub
                FileHead f = ParseFile(b);
                if ((f.Flags & 0x04) != 0) _anyEncrypted = true;
                if ((f.Flags & 0x03) != 0)
                {
                    if (_probe) continue;
                    throw new UnsupportedArchiveException("여러 권으로 나뉜 RAR 의 파일(" + f.Entry.RawName + ")은 아직 풀지 못합니다.");
                }
                _cur = f;
                return f.Entry;
            }
            return null;
        }

        public int Read(byte[] buf, int off, int count)
        {
            if (_cur == null || _state == Done || _cur.Entry.IsDir) return 0;
            try
            {
                if (_state == NotStarted) Begin();
                if (_left > 0 && count > 0)
                {
                    int want = (int)Math.Min(count, _left);
                    int n = _unpack != null && _cur.Method != 0x30 ? _unpack.Read(buf, off, want) : _data.Read(buf, off, want);
                    if (n > 0)
                    {
                        _crc = Crc32.Update(_crc, buf, off, n);
                        _left -= n;
                        return n;
                    }
                }
                if (count == 0 && _left > 0) return 0;
                _state = Done;
                if (_left > 0) throw new InvalidDataException("'" + _cur.Entry.RawName + "' 파일의 자료가 손상됐거나 잘렸습니다.");
                if (_crc != _cur.Crc) throw new InvalidDataException("'" + _cur.Entry.RawName + "' 파일이 손상됐습니다(CRC 불일치).");
                if (_cur.Entry.Encrypted) _keyProven = true;
                return 0;
            }
            catch (Exception ex) when (IsDecodeFault(ex))
            {
                Fail();
                // RAR 2.9 keeps no password check value: a wrong key only shows as bad data. So the
                // first encrypted file that fails before any succeeded is taken as a wrong password.
                if (_cur.Entry.Encrypted && !_keyProven) throw new WrongPasswordException();
                if (ex is InvalidDataException) throw;
                throw new InvalidDataException("'" + _cur.Entry.RawName + "' 파일의 압축 자료가 손상됐습니다.", ex);
            }
            catch (Exception)
            {
                Fail();
                throw;
            }
        }

        public void Dispose()
        {
            if (_unpack != null)
            {
                _unpack.Dispose();
                _unpack = null;
            }
            // A probe borrows the caller's stream; a reader owns it.
            if (!_probe) _fs.Dispose();
        }

        static bool IsDecodeFault(Exception ex)
        {
            return !(ex is WrongPasswordException || ex is UnsupportedArchiveException || ex is IOException || ex is OutOfMemoryException);
        }

        void Fail()
        {
            _state = Done;
            if (_cur.Method != 0x30) _windowBroken = true;
        }

        void Begin()
        {
            FileHead f = _cur;
            int v = f.UnpVer;
            if (f.Entry.Encrypted)
            {
                if (_password == null) throw new WrongPasswordException();
                if (v < 29) throw new UnsupportedArchiveException("이 RAR 의 옛 암호 방식(버전 " + v / 10 + "." + v % 10 + ")은 아직 풀지 못합니다.");
            }
            if (f.Method < 0x30 || f.Method > 0x35 || (f.Method != 0x30 && v != 29 && v != 36))
                throw new UnsupportedArchiveException("이 RAR 의 압축 방식(버전 " + v / 10 + "." + v % 10 + ")은 아직 풀지 못합니다.");
            // Flag 0x10: this file goes on from the previous file's window (stored files never touch it).
            bool solid = (f.Flags & 0x10) != 0 && f.Method != 0x30;
            if (solid && _windowBroken)
                throw new InvalidDataException("앞 파일이 풀리지 않아 이어 묶인 '" + f.Entry.RawName + "' 파일도 풀 수 없습니다.");
            ICryptoTransform dec = null;
            if (f.Entry.Encrypted) dec = Decryptor(Key(f.Salt ?? new byte[8], v < 36));
            _data = new PackedStream(_fs, f.DataPos, f.PackSize, dec);
            _left = f.Entry.Size;
            _crc = 0;
            _state = Running;
            if (f.Method == 0x30) return;
            if (_unpack == null) _unpack = new Rar29Unpack();
            _unpack.StartFile(_data, f.Entry.Size, solid);
            _windowBroken = false;
        }

        // ---------------------------------------------------------------- blocks

        static InvalidDataException Damaged() { return new InvalidDataException("RAR 머리가 손상됐습니다."); }

        /// <summary>
        /// Reads the block at 'at', or null at a clean end of file. Layout of every header:
        /// CRC (2), type (1), flags (2), size (2), then the rest; flag 0x8000 adds a 4-byte data
        /// size at offset 7. Encrypted headers (-hp) are an 8-byte salt, then the header AES-CBC
        /// encrypted and padded to 16: a 45-byte header takes 8 + 48 bytes before its data.
        /// </summary>
        Block ReadBlock(long at)
        {
            if (at > _fs.Length) throw new InvalidDataException("RAR 파일이 중간에 잘렸습니다.");
            _fs.Position = at;
            byte[] h;
            long dataPos;
            int size;
            if (_encHeaders && at > Signature.Length)
            {
                var salt = new byte[8];
                int got = ReadFull(_fs, salt, 0, 8);
                if (got == 0) return null;
                if (got < 8) throw Damaged();
                ICryptoTransform dec = Decryptor(Key(salt, _headerQuirk));
                var first = new byte[16];
                if (ReadFull(_fs, first, 0, 16) < 16) throw HeaderFault();
                dec.TransformBlock(first, 0, 16, first, 0);
                size = U16(first, 5);
                if (size < 7) throw HeaderFault();
                int full = (size + 15) & ~15;
                h = new byte[full];
                Buffer.BlockCopy(first, 0, h, 0, 16);
                if (ReadFull(_fs, h, 16, full - 16) < full - 16) throw HeaderFault();
                if (full > 16) dec.TransformBlock(h, 16, full - 16, h, 16);
                dataPos = at + 8 + full;
            }
            else
            {
                var b7 = new byte[7];
                int got = ReadFull(_fs, b7, 0, 7);
                if (got == 0) return null;
                size = U16(b7, 5);
                if (got < 7 || size < 7) throw Damaged();
                h = new byte[size];
                Buffer.BlockCopy(b7, 0, h, 0, 7);
                if (ReadFull(_fs, h, 7, size - 7) < size - 7) throw Damaged();
                dataPos = at + size;
            }
            var b = new Block { Type = h[2], Flags = U16(h, 3), Head = h, DataPos = dataPos };
            if (b.Type < 0x72 || b.Type > TypeEnd) throw HeaderFault();
            // The CRC is the low 16 bits of CRC-32 over the header from its type byte on. Old
            // comments inside the main (flag 0x02) or a file header (flag 0x08) sit outside what
            // some versions covered, and the other old blocks are only skipped, so those go unchecked.
            bool check = _encHeaders || (b.Type == TypeMain && (b.Flags & 0x02) == 0) || (b.Type == TypeFile && (b.Flags & 0x08) == 0)
                || b.Type == TypeNewSub || b.Type == TypeEnd;
            if (check && (Crc32.Update(0, h, 2, size - 2) & 0xFFFF) != U16(h, 0)) throw HeaderFault();
            if (_encHeaders && at > Signature.Length) _keyProven = true;
            long add = 0;
            if ((b.Flags & 0x8000) != 0 && size >= 11) add = U32(h, 7);
            // Flag 0x100 on file and new-sub headers: the high 32 bits of the data size at offset 32.
            if ((b.Type == TypeFile || b.Type == TypeNewSub) && (b.Flags & 0x100) != 0 && size >= 36) add |= (long)U32(h, 32) << 32;
            b.NextPos = dataPos + add;
            return b;
        }

        Exception HeaderFault()
        {
            if (_encHeaders && !_keyProven) return new WrongPasswordException();
            return Damaged();
        }

        /// <summary>
        /// File header after the 7 common bytes: pack size (4) at 7, unpacked size (4) at 11, host
        /// OS at 15, file CRC at 16, DOS time at 20, unpack version at 24, method at 25, name size
        /// at 26, attributes at 28; then the high sizes (flag 0x100), the name, the salt (0x400)
        /// and the extended times (0x1000).
        /// </summary>
        FileHead ParseFile(Block b)
        {
            byte[] h = b.Head;
            int size = U16(h, 5);
            if (size < 32) throw Damaged();
            var f = new FileHead { Flags = b.Flags, Crc = U32(h, 16), UnpVer = h[24], Method = h[25], DataPos = b.DataPos };
            long pack = U32(h, 7), unp = U32(h, 11);
            int nameSize = U16(h, 26), p = 32;
            uint attr = U32(h, 28);
            if ((f.Flags & 0x100) != 0)
            {
                if (size < 40) throw Damaged();
                pack |= (long)U32(h, 32) << 32;
                unp |= (long)U32(h, 36) << 32;
                p = 40;
            }
            if (p + nameSize > size) throw Damaged();
            string name = DecodeName(h, p, nameSize, (f.Flags & 0x200) != 0, _charset);
            p += nameSize;
            if ((f.Flags & 0x400) != 0)
            {
                if (p + 8 > size) throw Damaged();
                f.Salt = new byte[8];
                Buffer.BlockCopy(h, p, f.Salt, 0, 8);
                p += 8;
            }
            long extraTicks = ParseExtTime(h, p, size, f.Flags);
            f.PackSize = pack;
            // Dictionary bits 0xE0 all set mark a directory. Host OS 3 is Unix, whose mode
            // S_IFLNK (0xA000 in the 0xF000 type bits) marks a symlink holding its target as data.
            bool dir = (f.Flags & 0xE0) == 0xE0;
            f.Entry = new ArchiveEntry
            {
                RawName = name,
                IsDir = dir,
                Size = dir ? 0 : unp,
                Encrypted = (f.Flags & 0x04) != 0,
                IsLink = !dir && h[15] == 3 && (attr & 0xF000) == 0xA000,
                MTimeUtc = DosToUtc(U32(h, 20), extraTicks),
            };
            return f;
        }

        /// <summary>
        /// Extended times: a 16-bit flag word, then for mtime, ctime, atime and arctime (nibbles
        /// from the top) a 4-bit mode: 8 present, 4 add one second, low 2 bits the count of extra
        /// bytes of 100 ns units, most significant first. The others also carry a 4-byte DOS time
        /// first. Example: mode 0xB with bytes 12 34 56 adds 0x123456 units to the mtime.
        /// Returns the mtime's extra ticks.
        /// </summary>
        static long ParseExtTime(byte[] h, int p, int size, int flags)
        {
            if ((flags & 0x1000) == 0 || p + 2 > size) return 0;
            int ef = U16(h, p);
            p += 2;
            long mtimeTicks = 0;
            for (int i = 0; i < 4; i++)
            {
                int mode = (ef >> ((3 - i) * 4)) & 15;
                if ((mode & 8) == 0) continue;
                if (i != 0) p += 4;
                int count = mode & 3;
                uint rem = 0;
                for (int j = 0; j < count && p < size; j++) rem |= (uint)h[p++] << ((j + 3 - count) * 8);
                if (i == 0) mtimeTicks = rem + ((mode & 4) != 0 ? TimeSpan.TicksPerSecond : 0);
            }
            return mtimeTicks;
        }

        /// <summary>DOS time, local: bits 0–4 seconds/2, 5–10 minute, 11–15 hour, 16–20 day, 21–24 month, 25–31 year − 1980.</summary>
        static DateTime DosToUtc(uint t, long extraTicks)
        {
            try
            {
                var local = new DateTime((int)(t >> 25) + 1980, (int)(t >> 21) & 15, (int)(t >> 16) & 31,
                    (int)(t >> 11) & 31, (int)(t >> 5) & 63, (int)(t & 31) * 2, DateTimeKind.Local);
                return local.AddTicks(extraTicks).ToUniversalTime();
            }
            catch (ArgumentException) { return DateTime.MinValue; }
        }

        // ---------------------------------------------------------------- names

        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        static Encoding _oem;

        static string DecodeName(byte[] h, int off, int len, bool unicode, Encoding charset)
        {
            if (unicode)
            {
                // Flag 0x200: an ANSI name, a NUL, then the Unicode form coded against it. Without
                // the NUL the whole field is UTF-8.
                int nul = Array.IndexOf(h, (byte)0, off, len);
                if (nul < 0) return Encoding.UTF8.GetString(h, off, len);
                return DecodeRarUnicode(h, off, nul - off, nul + 1, off + len);
            }
            if (charset != null) return charset.GetString(h, off, len);
            try { return StrictUtf8.GetString(h, off, len); }
            catch (ArgumentException) { }
            if (_oem == null)
            {
                try { _oem = Encoding.GetEncoding(949); }
                catch (Exception) { _oem = Encoding.GetEncoding(28591); }
            }
            return _oem.GetString(h, off, len);
        }

        /// <summary>
        /// RAR's Unicode name coding. The first byte is a high byte; then a flag byte gives four
        /// 2-bit ops, used before each next flag byte is read:
        /// 0 = one byte, high 0; 1 = one byte with the high byte; 2 = two bytes, low first;
        /// 3 = a run copied from the ANSI name at the same place: length byte L (+2 chars), and
        /// when L has 0x80, a correction byte added to each ANSI byte under the high byte.
        /// Example: high 0x30, flags 0x40 and byte 0x46 give U+3046 (う).
        /// </summary>
        static string DecodeRarUnicode(byte[] h, int ansiOff, int ansiLen, int p, int end)
        {
            var sb = new StringBuilder();
            if (p >= end) return sb.ToString();
            int high = h[p++] << 8, flags = 0, bits = 0;
            while (p < end)
            {
                if (bits == 0)
                {
                    flags = h[p++];
                    bits = 8;
                    if (p >= end) break;
                }
                switch (flags >> 6)
                {
                    case 0:
                        sb.Append((char)h[p++]);
                        break;
                    case 1:
                        sb.Append((char)(h[p++] | high));
                        break;
                    case 2:
                        if (p + 1 >= end) return sb.ToString();
                        sb.Append((char)(h[p] | (h[p + 1] << 8)));
                        p += 2;
                        break;
                    default:
                        int len = h[p++];
                        if ((len & 0x80) != 0)
                        {
                            if (p >= end) return sb.ToString();
                            int corr = h[p++];
                            for (len = (len & 0x7F) + 2; len > 0 && sb.Length < ansiLen; len--)
                                sb.Append((char)(((h[ansiOff + sb.Length] + corr) & 0xFF) | high));
                        }
                        else
                        {
                            for (len += 2; len > 0 && sb.Length < ansiLen; len--)
                                sb.Append((char)h[ansiOff + sb.Length]);
                        }
                        break;
                }
                flags = (flags << 2) & 0xFF;
                bits -= 2;
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- encryption

        /// <summary>
        /// RAR 2.9 key setup: password as UTF-16LE followed by the 8-byte salt, hashed 0x40000
        /// times, each time followed by the round number as 3 bytes low first. At rounds 0,
        /// 0x4000, 0x8000 … a copy of the hash is finished and its fifth word's low byte becomes IV
        /// byte round/0x4000. The key is the final digest's first four words, each low byte first:
        /// digest word 0x67452301 gives key bytes 01 23 45 67. Below version 36 whole 64-byte blocks
        /// of the password buffer are overwritten while hashing (long passwords only), and the
        /// changed buffer is what later rounds hash. Returns key (16) then IV (16); cached per salt.
        /// </summary>
        byte[] Key(byte[] salt, bool quirk)
        {
            string id = BitConverter.ToString(salt) + (quirk ? "q" : "");
            byte[] k;
            if (_keys.TryGetValue(id, out k)) return k;
            byte[] pw = Encoding.Unicode.GetBytes(_password);
            var raw = new byte[pw.Length + 8];
            Buffer.BlockCopy(pw, 0, raw, 0, pw.Length);
            Buffer.BlockCopy(salt, 0, raw, pw.Length, 8);
            var sha = new Sha1Rar();
            var num = new byte[3];
            k = new byte[32];
            for (int i = 0; i < 0x40000; i++)
            {
                sha.Update(raw, 0, raw.Length, quirk);
                num[0] = (byte)i;
                num[1] = (byte)(i >> 8);
                num[2] = (byte)(i >> 16);
                sha.Update(num, 0, 3, quirk);
                if ((i & 0x3FFF) == 0) k[16 + (i >> 14)] = (byte)sha.Clone().Final()[4];
            }
            uint[] d = sha.Final();
            for (int i = 0; i < 16; i++) k[i] = (byte)(d[i >> 2] >> ((i & 3) * 8));
            _keys[id] = k;
            return k;
        }

        static ICryptoTransform Decryptor(byte[] keyIv)
        {
            var key = new byte[16];
            var iv = new byte[16];
            Buffer.BlockCopy(keyIv, 0, key, 0, 16);
            Buffer.BlockCopy(keyIv, 16, iv, 0, 16);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                return aes.CreateDecryptor(key, iv);
            }
        }

        /// <summary>A file's packed bytes [pos, pos + length) of the archive, decrypted when a decryptor is given.
        /// Encrypted data is padded to whole 16-byte blocks; only whole blocks are decrypted.</summary>
        sealed class PackedStream : ReadOnlyStream
        {
            readonly Stream _src;
            readonly ICryptoTransform _dec;
            readonly byte[] _raw, _plain;
            long _pos, _left;
            int _start, _count;

            public PackedStream(Stream src, long pos, long length, ICryptoTransform dec)
            {
                _src = src;
                _pos = pos;
                _left = length;
                _dec = dec;
                if (dec != null)
                {
                    _raw = new byte[1 << 14];
                    _plain = new byte[1 << 14];
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_dec == null)
                {
                    int want = (int)Math.Min(count, _left);
                    if (want <= 0) return 0;
                    _src.Position = _pos;
                    int n = _src.Read(buffer, offset, want);
                    _pos += n;
                    _left = n > 0 ? _left - n : 0;
                    return n;
                }
                if (_count == 0)
                {
                    int want = (int)Math.Min(_raw.Length, _left) & ~15;
                    if (want == 0) return 0;
                    _src.Position = _pos;
                    int got = ReadFull(_src, _raw, 0, want) & ~15;
                    _pos += got;
                    _left = got < want ? 0 : _left - got;
                    if (got == 0) return 0;
                    _count = _dec.TransformBlock(_raw, 0, got, _plain, 0);
                    _start = 0;
                }
                int take = Math.Min(count, _count);
                Buffer.BlockCopy(_plain, _start, buffer, offset, take);
                _start += take;
                _count -= take;
                return take;
            }
        }

        // ---------------------------------------------------------------- little helpers

        static int U16(byte[] b, int i) { return b[i] | (b[i + 1] << 8); }

        static uint U32(byte[] b, int i) { return (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)); }

        static int ReadFull(Stream s, byte[] b, int off, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = s.Read(b, off + done, count - done);
                if (n <= 0) break;
                done += n;
            }
            return done;
        }
    }
}
