using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// A read-only window of len bytes from pos in a shared seekable stream. Several windows may
    /// be read in turns (BCJ2 reads four of them), so each read seeks the base stream to this
    /// window's own place first. Disposing the window leaves the base stream open.
    /// </summary>
    public sealed class SubStream : ReadOnlyStream
    {
        readonly Stream _base;
        readonly long _start, _len;
        long _pos;

        public SubStream(Stream fs, long pos, long len)
        {
            _base = fs;
            _start = pos;
            _len = len;
        }
        public override bool CanSeek => true;
        public override long Length => _len;

        public override long Position { get { return _pos; } set { _pos = value; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = _len - _pos;
            if (left <= 0 || count <= 0) return 0;
            if (count > left) count = (int)left;
            _base.Position = _start + _pos;
            int n = _base.Read(buffer, offset, count);
            if (n > 0) _pos += n;
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long p = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _pos + offset : _len + offset;
            Position = p;
            return _pos;
        }
    }
}
