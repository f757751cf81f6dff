using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// A packed stream decompressed by libarchive's filters (LZMA, xz, bzip2 …) read as one raw file. pre and post
    /// are bytes a filter needs around the data: the 13-byte .lzma header before raw LZMA, or the xz
    /// container around a bare LZMA2 block (SevenZip.XzWrap).
    /// </summary>
    internal sealed class LibFilterStream : ReadOnlyStream
    {
        readonly LibReader _r;

        public LibFilterStream(Stream packed) : this(packed, null, null) { }
        public LibFilterStream(Stream packed, byte[] pre) : this(packed, pre, null) { }

        public LibFilterStream(Stream packed, byte[] pre, byte[] post)
        {
            _r = new LibReader(new ConcatStream(new MemoryStream(pre ?? new byte[0]), packed, new MemoryStream(post ?? new byte[0])), true, null, null, "");
            if (_r.FilterCount < 2) { _r.Dispose(); throw new InvalidDataException("압축 자료의 형식을 알아보지 못했어요."); }
            _r.Next();
        }

        public override int Read(byte[] buffer, int offset, int count) { return _r.Read(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _r.Dispose();
            base.Dispose(disposing);
        }
    }
}
