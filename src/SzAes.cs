using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaltaLia
{
    /// <summary>
    /// 7z AES-256 decryption (coder 06F10701): CBC without padding, with a key made from the
    /// password by many rounds of SHA-256. The packed data is a whole number of 16-byte blocks,
    /// and the bytes past the unpacked size are filler that SzExact cuts off.
    /// </summary>
    public sealed class SzAes : ReadOnlyStream
    {
        const int MaxCyclesPower = 24;

        readonly Stream _packed;
        readonly ICryptoTransform _dec;
        readonly byte[] _in = new byte[1 << 16];
        readonly byte[] _out = new byte[(1 << 16) + 32];
        int _inLen, _outPos, _outLen;
        bool _eof, _finished;

        SzAes(Stream packed, ICryptoTransform dec)
        {
            _packed = packed;
            _dec = dec;
        }

        /// <summary>
        /// props: byte 0 holds the cycles power in its low 6 bits, bit 7 = a salt follows,
        /// bit 6 = an IV follows. Byte 1 adds its high nibble to the salt size and its low nibble
        /// to the IV size. For example 0xD3 0x07 means 2^19 rounds, a 1-byte salt and an 8-byte IV.
        /// </summary>
        public static Stream Open(Stream packed, byte[] props, string password)
        {
            if (password == null) throw new WrongPasswordException();
            int power = 0, saltSize = 0, ivSize = 0;
            if (props.Length > 0)
            {
                int b0 = props[0];
                power = b0 & 0x3F;
                if ((b0 & 0xC0) != 0)
                {
                    if (props.Length < 2) throw SevenZip.Bad();
                    int b1 = props[1];
                    saltSize = (b0 >> 7 & 1) + (b1 >> 4);
                    ivSize = (b0 >> 6 & 1) + (b1 & 0x0F);
                    if (props.Length != 2 + saltSize + ivSize) throw SevenZip.Bad();
                }
                else if (props.Length != 1) throw SevenZip.Bad();
            }
            if (power > MaxCyclesPower && power != 0x3F)
                throw new UnsupportedArchiveException("7z 암호 키 반복 횟수가 너무 커서 풀지 않습니다.");
            var salt = new byte[saltSize];
            if (saltSize > 0) Buffer.BlockCopy(props, 2, salt, 0, saltSize);
            // The IV is padded with zeros to the 16-byte AES block.
            var iv = new byte[16];
            if (ivSize > 0) Buffer.BlockCopy(props, 2 + saltSize, iv, 0, ivSize);

            var key = MakeKey(salt, Encoding.Unicode.GetBytes(password), power);
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.KeySize = 256;
            aes.Key = key;
            aes.IV = iv;
            return new SzAes(packed, aes.CreateDecryptor());
        }

        /// <summary>
        /// The key is one SHA-256 over 2^power pieces, each piece being salt, password (UTF-16LE)
        /// and an 8-byte little-endian round counter 0, 1, 2 and so on. Power 0x3F instead takes
        /// salt then password as the key itself, cut or zero-padded to 32 bytes.
        /// </summary>
        static byte[] MakeKey(byte[] salt, byte[] pw, int power)
        {
            if (power == 0x3F)
            {
                var k = new byte[32];
                int n = Math.Min(salt.Length, 32);
                Buffer.BlockCopy(salt, 0, k, 0, n);
                Buffer.BlockCopy(pw, 0, k, n, Math.Min(pw.Length, 32 - n));
                return k;
            }
            int piece = salt.Length + pw.Length + 8;
            // Many pieces are laid out side by side so that SHA-256 gets large blocks; only the
            // counters change between batches.
            int per = Math.Max(1, (1 << 16) / piece);
            long rounds = 1L << power;
            if (per > rounds) per = (int)rounds;
            var buf = new byte[per * piece];
            for (int i = 0; i < per; i++)
            {
                Buffer.BlockCopy(salt, 0, buf, i * piece, salt.Length);
                Buffer.BlockCopy(pw, 0, buf, i * piece + salt.Length, pw.Length);
            }
            using (var sha = SHA256.Create())
            {
                for (long r = 0; r < rounds; r += per)
                {
                    int m = (int)Math.Min(per, rounds - r);
                    for (int i = 0; i < m; i++)
                    {
                        long c = r + i;
                        int at = i * piece + piece - 8;
                        for (int k = 0; k < 8; k++) buf[at + k] = (byte)(c >> (8 * k));
                    }
                    sha.TransformBlock(buf, 0, m * piece, null, 0);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return sha.Hash;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_outPos == _outLen)
            {
                if (_finished) return 0;
                _outPos = _outLen = 0;
                while (!_eof && _inLen < 16)
                {
                    int r = _packed.Read(_in, _inLen, _in.Length - _inLen);
                    if (r <= 0) _eof = true;
                    else _inLen += r;
                }
                int whole = _inLen & ~15;
                if (whole > 0)
                {
                    _outLen = _dec.TransformBlock(_in, 0, whole, _out, 0);
                    Buffer.BlockCopy(_in, whole, _in, 0, _inLen - whole);
                    _inLen -= whole;
                }
                else
                {
                    // A tail shorter than one block cannot be decrypted; the unpacked size never
                    // reaches into it, so it is dropped.
                    var last = _dec.TransformFinalBlock(_in, 0, 0);
                    Buffer.BlockCopy(last, 0, _out, 0, last.Length);
                    _outLen = last.Length;
                    _finished = true;
                }
            }
            int n = Math.Min(count, _outLen - _outPos);
            Buffer.BlockCopy(_out, _outPos, buffer, offset, n);
            _outPos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dec.Dispose();
                _packed.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
