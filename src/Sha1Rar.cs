/*
 * Computes SHA-1 over data fed in pieces. Update keeps a partial block in _buf and runs Transform
 * on each complete 64-byte block. Final pads the message, appends its bit length big-endian and
 * returns a copy of the five state words. With rar29 set, each whole block hashed straight from
 * the caller's array is then overwritten with the last sixteen schedule words. Clone copies the
 * running state so one prefix can be finished more than once.
 */
using System;
namespace GaltaLia
{
    /// <summary>SHA-1 as RAR uses it. On request, the last sixteen schedule words of each whole block
    /// are written back over the bytes that were hashed, as RAR 2.9 does.</summary>
    internal sealed class Sha1Rar
    {
        uint[] _h = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 };
        long _count;
        readonly byte[] _buf = new byte[64];
        /// <summary>
        /// Scratch schedule that every Transform fully rewrites before reading it, which is why
        /// Clone leaves it out.
        /// </summary>
        readonly uint[] _w = new uint[80];

        public Sha1Rar Clone()
        {
            Sha1Rar k = new Sha1Rar();
            k._h = (uint[])_h.Clone();
            Buffer.BlockCopy(_buf, 0, k._buf, 0, 64);
            k._count = _count;
            return k;
        }

        void Transform(byte[] block, int off, bool writeBack)
        {
            uint[] w = _w;
            int i;
            for (i = 0; i < 16; i++)
                w[i] = ((uint)block[off + 4 * i] << 24) | ((uint)block[off + 4 * i + 1] << 16) | ((uint)block[off + 4 * i + 2] << 8) | block[off + 4 * i + 3];
            for (int t = 16; t < 80; t++)
            {
                uint v = w[t - 3] ^ w[t - 8] ^ w[t - 14] ^ w[t - 16];
                w[t] = (v << 1) | (v >> 31);
            }
            uint a = _h[0], b = _h[1], c = _h[2], d = _h[3], e = _h[4];
            for (int t = 0; t < 80; t++)
            {
                uint f, k;
                if (t < 20) { f = (b & c) | (~b & d); k = 0x5A827999; }
                else if (t < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
                else if (t < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; }
                else { f = b ^ c ^ d; k = 0xCA62C1D6; }
                uint x = ((a << 5) | (a >> 27)) + f + e + k + w[t];
                e = d; d = c; c = (b << 30) | (b >> 2); b = a; a = x;
            }
            _h[0] += a; _h[1] += b; _h[2] += c; _h[3] += d; _h[4] += e;
            if (writeBack)
                for (int p = 0; p < 16; p++)
                {
                    uint word = w[64 + p];
                    block[off + 4 * p] = (byte)word;
                    block[off + 4 * p + 1] = (byte)(word >> 8);
                    block[off + 4 * p + 2] = (byte)(word >> 16);
                    block[off + 4 * p + 3] = (byte)(word >> 24);
                }
        }

        public void Update(byte[] data, int off, int len, bool rar29)
        {
            // Bytes already waiting in _buf. For example, fill 10 and len 60 top up the buffer
            // with 54 bytes and transform it, then keep the last 6 bytes at the start of _buf.
            int fill = (int)(_count & 63);
            _count += len;
            int done = 0;
            if (fill + len > 63)
            {
                done = 64 - fill;
                Buffer.BlockCopy(data, off, _buf, fill, done);
                Transform(_buf, 0, false);
                // Only blocks taken directly from data get written back. The block assembled in
                // _buf is hashed unchanged.
                for (; done + 63 < len; done += 64) Transform(data, off + done, rar29);
                fill = 0;
            }
            if (len > done) Buffer.BlockCopy(data, off + done, _buf, fill, len - done);
        }

        public uint[] Final()
        {
            long bits = _count * 8;
            // Pads so the length field starts at 56 mod 64. With 10 bytes in the last block that
            // is 46 bytes; with 60 it is 60 bytes, spilling into the next block.
            byte[] pad = new byte[(_count % 64 < 56 ? 56 : 120) - (int)(_count % 64)];
            pad[0] = 0x80;
            Update(pad, 0, pad.Length, false);
            byte[] tail = new byte[8];
            for (int i = 0; i < 8; i++) tail[i] = (byte)(bits >> (56 - 8 * i));
            Update(tail, 0, 8, false);
            return (uint[])_h.Clone();
        }
    }
}
