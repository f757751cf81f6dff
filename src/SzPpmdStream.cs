using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// 7z PPMd (coder 030401). props: the model order (1 byte) then the memory size (UInt32,
    /// little endian). For example 06 00 00 00 01 means order 6 with 16 MB.
    /// </summary>
    public sealed class SzPpmdStream : ReadOnlyStream
    {
        readonly Stream _packed;
        readonly long _outSize;
        long _outPos;
        Ppmd7 _model;
        readonly byte[] _in = new byte[1 << 16];
        int _inPos, _inLen, _overrun;
        bool _started, _ended;

        public SzPpmdStream(Stream packed, byte[] props, long outSize)
        {
            if (props.Length < 5) throw SevenZip.Bad();
            int order = props[0];
            uint mem = BitConverter.ToUInt32(props, 1);
            if (order < 2 || order > 64 || mem < (1u << 11) || mem > 0xFFFFFFFFu - 36)
                throw new InvalidDataException("7z PPMd 설정이 잘못됐습니다.");
            if (mem > 0x7FFFFF00u)
                throw new UnsupportedArchiveException("7z PPMd 메모리 크기(" + (mem >> 20) + "MB)가 너무 커서 풀지 못합니다.");
            _packed = packed;
            _outSize = outSize;
            try
            {
                _model = new Ppmd7(mem, order);
            }
            catch (OutOfMemoryException oe)
            {
                throw new InsufficientMemoryException("메모리가 부족해요(7z PPMd " + (mem >> 20) + "MB). 다른 프로그램을 닫고 다시 해 보세요.", oe);
            }
        }

        /// <summary>
        /// The next packed byte. Past the end it gives zeros, as the range decoder may look a
        /// little ahead; more than a few such bytes mean the data was cut.
        /// </summary>
        int NextByte()
        {
            if (_inPos == _inLen)
            {
                _inPos = 0;
                _inLen = _packed.Read(_in, 0, _in.Length);
                if (_inLen <= 0)
                {
                    _inLen = 0;
                    if (++_overrun > 16) throw new InvalidDataException("7z PPMd 자료가 중간에 끝났습니다.");
                    return 0;
                }
            }
            return _in[_inPos++];
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_started)
            {
                _started = true;
                if (!_model.Start7z(NextByte)) throw new InvalidDataException("7z PPMd 자료가 손상됐습니다.");
            }
            if (_ended) return 0;
            long left = _outSize - _outPos;
            if (count > left) count = (int)left;
            for (int i = 0; i < count; i++)
            {
                int c = _model.DecodeSymbol7z();
                if (c < 0)
                {
                    // -1 is an end mark before the declared size: what came so far is given
                    // and the next read returns nothing, so SzExact reports the early end.
                    // -2 is damage.
                    if (c != -1) throw new InvalidDataException("7z PPMd 자료가 손상됐습니다.");
                    _ended = true;
                    _outPos += i;
                    return i;
                }
                buffer[offset + i] = (byte)c;
            }
            _outPos += count;
            return count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_model != null) _model.Dispose();
                _model = null;
                _packed.Dispose();
            }
            base.Dispose(disposing);
        }
        public override long Length => _outSize;
        public override long Position { get { return _outPos; } set { throw new NotSupportedException(); } }
    }
}
