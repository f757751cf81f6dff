using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// Reads the inner stream through a 7z filter (decode direction). A filter may leave the last
    /// few bytes of a buffer alone when an instruction could run on into data not read yet; those
    /// bytes are kept and offered again with the next data, and at the end of input they pass
    /// through as they are, just as the packer left them.
    /// </summary>
    public sealed class SzFilterStream : ReadOnlyStream
    {
        readonly Stream _inner;
        readonly SzFilter _filter;
        readonly byte[] _buf = new byte[1 << 16];
        int _pos, _ready, _len;   // [_pos, _ready) decoded and unread, [_ready, _len) held back
        bool _eof;

        public SzFilterStream(Stream inner, SzFilter filter)
        {
            _inner = inner;
            _filter = filter;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_pos == _ready)
            {
                if (_eof) return 0;
                int keep = _len - _ready;
                Buffer.BlockCopy(_buf, _ready, _buf, 0, keep);
                _pos = _ready = 0;
                _len = keep;
                int r = _inner.Read(_buf, _len, _buf.Length - _len);
                if (r <= 0) _eof = true;
                else _len += r;
                _ready = _eof ? _len : _filter.Decode(_buf, 0, _len);
            }
            int n = Math.Min(count, _ready - _pos);
            Buffer.BlockCopy(_buf, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A 7z filter in the decode direction. It keeps its own state between calls.</summary>
    public abstract class SzFilter
    {
        /// <summary>
        /// Decodes buf[off, off+len) in place and returns how many leading bytes are final. The
        /// rest must be passed again, in front of the next data.
        /// </summary>
        public abstract int Decode(byte[] buf, int off, int len);
    }

    /// <summary>
    /// BCJ for x86: E8 (CALL) and E9 (JMP) followed by a 32-bit operand whose top byte is 00 or
    /// FF hold absolute addresses in packed data; decoding subtracts the position after the
    /// 5-byte instruction. For example E8 at offset 0x100 with stored 0x00001234 gives
    /// 0x1234 - 0x105 = 0x112F. A 3-bit mask remembers E8/E9 bytes seen in the last three
    /// positions, since an operand that holds such a byte is treated specially.
    /// </summary>
    public sealed class SzX86 : SzFilter
    {
        static readonly bool[] MaskAllowed = { true, true, true, false, true, false, false, false };
        static readonly int[] MaskToBit = { 0, 1, 2, 2, 3, 3, 3, 3 };
        uint _ip;
        int _mask;

        static bool IsMsb(byte b) { return b == 0 || b == 0xFF; }

        public override int Decode(byte[] d, int off, int len)
        {
            if (len < 5) return 0;
            uint ip = _ip + 5;
            int mask = _mask;
            int pos = 0, prev = -1, limit = len - 4;
            for (;;)
            {
                while (pos < limit && (d[off + pos] & 0xFE) != 0xE8) pos++;
                if (pos >= limit) break;
                int gap = pos - prev;
                if (gap > 3) mask = 0;
                else
                {
                    mask = (mask << (gap - 1)) & 7;
                    if (mask != 0 && (!MaskAllowed[mask] || IsMsb(d[off + pos + 4 - MaskToBit[mask]])))
                    {
                        prev = pos;
                        mask = ((mask << 1) & 7) | 1;
                        pos++;
                        continue;
                    }
                }
                prev = pos;
                int p = off + pos;
                if (IsMsb(d[p + 4]))
                {
                    uint src = (uint)d[p + 4] << 24 | (uint)d[p + 3] << 16 | (uint)d[p + 2] << 8 | d[p + 1];
                    uint dest;
                    for (;;)
                    {
                        dest = src - (ip + (uint)pos);
                        if (mask == 0) break;
                        int bit = MaskToBit[mask] * 8;
                        if (!IsMsb((byte)(dest >> (24 - bit)))) break;
                        src = dest ^ ((1u << (32 - bit)) - 1);
                    }
                    // The top byte is rebuilt from bit 24: 00 or FF.
                    d[p + 4] = (dest & 0x1000000) != 0 ? (byte)0xFF : (byte)0;
                    d[p + 3] = (byte)(dest >> 16);
                    d[p + 2] = (byte)(dest >> 8);
                    d[p + 1] = (byte)dest;
                    pos += 5;
                }
                else
                {
                    mask = ((mask << 1) & 7) | 1;
                    pos++;
                }
            }
            // The mask is kept relative to the byte just before the next call's first byte.
            int last = pos - prev;
            _mask = last > 3 ? 0 : (mask << (last - 1)) & 7;
            _ip += (uint)pos;
            return pos;
        }
    }

    /// <summary>
    /// ARM BL: a 4-byte word whose top byte is EB holds a 24-bit word offset; packed data stores
    /// it absolute, from PC = position + 8.
    /// </summary>
    public sealed class SzArm : SzFilter
    {
        uint _ip;

        public override int Decode(byte[] d, int off, int len)
        {
            int i = 0;
            for (; i + 4 <= len; i += 4)
            {
                int p = off + i;
                if (d[p + 3] != 0xEB) continue;
                uint src = ((uint)d[p + 2] << 16 | (uint)d[p + 1] << 8 | d[p]) << 2;
                uint dest = (src - (_ip + (uint)i + 8)) >> 2;
                d[p + 2] = (byte)(dest >> 16);
                d[p + 1] = (byte)(dest >> 8);
                d[p] = (byte)dest;
            }
            _ip += (uint)i;
            return i;
        }
    }

    /// <summary>
    /// ARM Thumb BL: two 16-bit halves F000-F7FF then F800-FFFF, 2-byte aligned, with an
    /// 22-bit halfword offset from PC = position + 4.
    /// </summary>
    public sealed class SzArmt : SzFilter
    {
        uint _ip;

        public override int Decode(byte[] d, int off, int len)
        {
            int i = 0;
            for (; i + 4 <= len; i += 2)
            {
                int p = off + i;
                if ((d[p + 1] & 0xF8) != 0xF0 || (d[p + 3] & 0xF8) != 0xF8) continue;
                uint src = ((uint)(d[p + 1] & 7) << 19 | (uint)d[p] << 11 | (uint)(d[p + 3] & 7) << 8 | d[p + 2]) << 1;
                uint dest = (src - (_ip + (uint)i + 4)) >> 1;
                d[p + 1] = (byte)(0xF0 | (dest >> 19 & 7));
                d[p] = (byte)(dest >> 11);
                d[p + 3] = (byte)(0xF8 | (dest >> 8 & 7));
                d[p + 2] = (byte)dest;
                i += 2;
            }
            _ip += (uint)i;
            return i;
        }
    }

    /// <summary>
    /// ARM64: BL (top 6 bits 100101) with a 26-bit word offset, and ADRP with a 21-bit page
    /// offset, of which only values within +-512 MB (the top bits all equal) are converted.
    /// </summary>
    public sealed class SzArm64 : SzFilter
    {
        uint _ip;

        public override int Decode(byte[] d, int off, int len)
        {
            int i = 0;
            for (; i + 4 <= len; i += 4)
            {
                int p = off + i;
                uint v = (uint)d[p] | (uint)d[p + 1] << 8 | (uint)d[p + 2] << 16 | (uint)d[p + 3] << 24;
                uint pc = _ip + (uint)i;
                if ((v & 0xFC000000) == 0x94000000)
                {
                    v = 0x94000000 | ((v - (pc >> 2)) & 0x03FFFFFF);
                }
                else if ((v & 0x9F000000) == 0x90000000)
                {
                    // immlo sits in bits 29-30 and immhi in bits 5-23.
                    uint src = (v >> 29 & 3) | (v >> 3 & 0x001FFFFC);
                    if (((src + 0x00020000) & 0x001C0000) != 0) continue;
                    uint dest = src - (pc >> 12);
                    v &= 0x9000001F;
                    v |= (dest & 3) << 29;
                    v |= (dest & 0x0003FFFC) << 3;
                    v |= (0u - (dest & 0x00020000)) & 0x00E00000;
                }
                else continue;
                d[p] = (byte)v;
                d[p + 1] = (byte)(v >> 8);
                d[p + 2] = (byte)(v >> 16);
                d[p + 3] = (byte)(v >> 24);
            }
            _ip += (uint)i;
            return i;
        }
    }

    /// <summary>
    /// Delta: each byte was stored as its difference from the byte dist places back, so
    /// decoding adds that earlier output byte. For example with dist 2, stored 10 1 2 3 gives
    /// 10 1 12 4.
    /// </summary>
    public sealed class SzDelta : SzFilter
    {
        readonly int _dist;
        readonly byte[] _hist = new byte[256];
        int _pos;

        public SzDelta(int dist)
        {
            if (dist < 1 || dist > 256) throw SevenZip.Bad();
            _dist = dist;
        }

        public override int Decode(byte[] d, int off, int len)
        {
            for (int i = off, end = off + len; i < end; i++)
            {
                byte v = (byte)(d[i] + _hist[(_pos - _dist) & 255]);
                d[i] = v;
                _hist[_pos] = v;
                _pos = (_pos + 1) & 255;
            }
            return len;
        }
    }
}
