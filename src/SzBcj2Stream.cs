using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// 7z BCJ2 decoder (the four-stream kind). The main stream holds the x86 code with the
    /// operands of CALL (E8), JMP (E9) and Jcc (0F 80-8F) taken out where the packer converted
    /// them. A range-coded bit after each such opcode says whether it did; if so the absolute
    /// target comes, big endian, from the call stream (E8) or the jump stream (the rest), and
    /// the relative operand is the target minus the position after the operand. Input order is
    /// main, call, jump, range coder.
    /// </summary>
    public sealed class SzBcj2Stream : ReadOnlyStream
    {
        readonly Input _main, _call, _jump, _rc;
        readonly long _outSize;
        long _outPos;
        readonly ushort[] _probs = new ushort[258];
        uint _range, _code;
        bool _started;
        int _prev;
        uint _pend;       // operand bytes still to give out, lowest first
        int _pendCount;

        public SzBcj2Stream(Stream main, Stream call, Stream jump, Stream rc, long outSize)
        {
            _main = new Input(main);
            _call = new Input(call);
            _jump = new Input(jump);
            _rc = new Input(rc);
            _outSize = outSize;
            for (int i = 0; i < _probs.Length; i++) _probs[i] = 1024;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_started)
            {
                _started = true;
                _range = 0xFFFFFFFF;
                for (int i = 0; i < 5; i++) _code = _code << 8 | (uint)RcByte();
            }
            int done = 0;
            while (done < count && _outPos < _outSize)
            {
                if (_pendCount > 0)
                {
                    buffer[offset + done++] = (byte)_pend;
                    _pend >>= 8;
                    _pendCount--;
                    _outPos++;
                    continue;
                }
                int b = _main.Byte();
                if (b < 0) break; // main stream ended early; SzExact reports it
                buffer[offset + done++] = (byte)b;
                _outPos++;
                bool jump = (b & 0xFE) == 0xE8 || (_prev == 0x0F && (b & 0xF0) == 0x80);
                // After the very last output byte no bit was coded.
                if (!jump || _outPos >= _outSize)
                {
                    _prev = b;
                    continue;
                }
                // E8 gets one probability per preceding byte, E9 and Jcc one each.
                int pi = b == 0xE8 ? _prev : b == 0xE9 ? 256 : 257;
                if (!Bit(pi))
                {
                    _prev = b;
                    continue;
                }
                var src = b == 0xE8 ? _call : _jump;
                uint v = 0;
                for (int i = 0; i < 4; i++)
                {
                    int x = src.Byte();
                    if (x < 0) throw new InvalidDataException("7z BCJ2 자료가 중간에 끝났습니다.");
                    v = v << 8 | (uint)x;
                }
                _pend = v - (uint)(_outPos + 4);
                _pendCount = 4;
                _prev = (int)(_pend >> 24);
            }
            return done;
        }

        int RcByte()
        {
            int x = _rc.Byte();
            return x < 0 ? 0 : x;
        }

        /// <summary>LZMA-style binary range decoding with 11-bit probabilities.</summary>
        bool Bit(int i)
        {
            uint p = _probs[i];
            uint bound = (_range >> 11) * p;
            bool one;
            if (_code < bound)
            {
                _range = bound;
                _probs[i] = (ushort)(p + ((2048 - p) >> 5));
                one = false;
            }
            else
            {
                _range -= bound;
                _code -= bound;
                _probs[i] = (ushort)(p - (p >> 5));
                one = true;
            }
            if (_range < (1u << 24))
            {
                _range <<= 8;
                _code = _code << 8 | (uint)RcByte();
            }
            return one;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _main.S.Dispose();
                _call.S.Dispose();
                _jump.S.Dispose();
                _rc.S.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>A small read buffer over one input; Byte() gives -1 at the end.</summary>
        sealed class Input
        {
            public readonly Stream S;
            readonly byte[] _buf = new byte[1 << 15];
            int _pos, _len;

            public Input(Stream s) { S = s; }

            public int Byte()
            {
                if (_pos == _len)
                {
                    _pos = 0;
                    _len = S.Read(_buf, 0, _buf.Length);
                    if (_len <= 0) { _len = 0; return -1; }
                }
                return _buf[_pos++];
            }
        }
        public override long Length => _outSize;
        public override long Position { get { return _outPos; } set { throw new NotSupportedException(); } }
    }
}
