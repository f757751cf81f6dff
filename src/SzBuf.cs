using System;

namespace GaltaLia
{
    /// <summary>
    /// Reads a 7z header held in memory. Every read checks the bounds first, and a read past the
    /// end means damaged data, so it throws SevenZip.Bad().
    /// </summary>
    public sealed class SzBuf
    {
        readonly byte[] _data;
        int _pos;
        readonly int _end;

        public SzBuf(byte[] data) : this(data, 0, data.Length) { }

        SzBuf(byte[] data, int pos, int end)
        {
            _data = data;
            _pos = pos;
            _end = end;
        }

        /// <summary>Bytes not read yet.</summary>
        public int Left => _end - _pos;

        public byte Byte()
        {
            if (_pos >= _end) throw SevenZip.Bad();
            return _data[_pos++];
        }

        /// <summary>
        /// 7z's variable-length number. The leading one bits of the first byte tell how many
        /// whole bytes follow (little endian), and the rest of the first byte gives the top bits.
        /// For example 0x05 is 5, 0x81 0x02 is 0x102 (one extra byte, top bits 1), and 0xFF is
        /// followed by a full 8-byte value.
        /// </summary>
        public long Long()
        {
            int first = Byte();
            ulong v = 0;
            int mask = 0x80;
            for (int i = 0; i < 8; i++)
            {
                if ((first & mask) == 0)
                {
                    v |= (ulong)(first & (mask - 1)) << (8 * i);
                    break;
                }
                v |= (ulong)Byte() << (8 * i);
                mask >>= 1;
            }
            // No size or count in a 7z header comes near 2^63, so a larger value is damage.
            if (v > long.MaxValue) throw SevenZip.Bad();
            return (long)v;
        }

        /// <summary>
        /// A number of items. Every item takes at least one bit of the header, so a count above
        /// eight times the bytes left cannot be real.
        /// </summary>
        public int Count()
        {
            long v = Long();
            if (v > int.MaxValue || v > Left * 8L) throw SevenZip.Bad();
            return (int)v;
        }

        /// <summary>A number that must not be above max.</summary>
        public int Count(int max)
        {
            long v = Long();
            if (v > max || v < 0) throw SevenZip.Bad();
            return (int)v;
        }

        public byte[] Bytes(int n)
        {
            if (n < 0 || n > Left) throw SevenZip.Bad();
            var r = new byte[n];
            Buffer.BlockCopy(_data, _pos, r, 0, n);
            _pos += n;
            return r;
        }

        public void Skip(long n)
        {
            if (n < 0 || n > Left) throw SevenZip.Bad();
            _pos += (int)n;
        }

        /// <summary>The next n bytes as their own reader. This reader moves past them.</summary>
        public SzBuf Sub(long n)
        {
            if (n < 0 || n > Left) throw SevenZip.Bad();
            var s = new SzBuf(_data, _pos, _pos + (int)n);
            _pos += (int)n;
            return s;
        }

        public uint UInt32()
        {
            if (Left < 4) throw SevenZip.Bad();
            uint v = BitConverter.ToUInt32(_data, _pos);
            _pos += 4;
            return v;
        }

        public ulong UInt64()
        {
            ulong lo = UInt32();
            ulong hi = UInt32();
            return lo | hi << 32;
        }
    }
}
