using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// Gives exactly size bytes of the inner stream and then ends, whatever follows. An inner
    /// stream that ends sooner means damaged or cut data. For example a coder declared to
    /// unpack 1000 bytes that yields only 900 throws at byte 900.
    /// </summary>
    public sealed class SzExact : ReadOnlyStream
    {
        readonly Stream _inner;
        readonly long _size;
        long _pos;

        public SzExact(Stream inner, long size)
        {
            _inner = inner;
            _size = size;
        }

        public override long Length => _size;

        public override long Position
        {
            get { return _pos; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = _size - _pos;
            if (left <= 0 || count <= 0) return 0;
            if (count > left) count = (int)left;
            int n = _inner.Read(buffer, offset, count);
            if (n <= 0) throw new InvalidDataException("7z 자료가 중간에 끝났습니다.");
            _pos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
