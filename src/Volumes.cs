using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace GaltaLia
{
    /// <summary>One piece of a split archive.</summary>
    public sealed class Volume
    {
        public string Path;
        public long Length;
    }

    /// <summary>Split archives: a.7z.001, a.7z.002, … read as one.</summary>
    public static class Volumes
    {
        static readonly Regex Piece = new Regex(@"^(.*)\.(\d{3})$");

        /// <summary>The pieces from .001 on while they follow without a gap, or null when the name is not a
        /// numbered piece or the set does not hold it. a.7z.002 with .001–.003 present gives all three.</summary>
        public static List<Volume> Numbered(string path)
        {
            var m = Piece.Match(path ?? "");
            if (!m.Success) return null;
            var list = new List<Volume>();
            bool holds = false;
            for (int i = 1; i < 1000; i++)
            {
                string p = m.Groups[1].Value + "." + i.ToString("D3");
                if (!File.Exists(PathGuard.ForceLong(p))) break;
                holds |= string.Equals(Path.GetFullPath(p), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
                list.Add(new Volume { Path = p, Length = new FileInfo(PathGuard.ForceLong(p)).Length });
            }
            return holds ? list : null;
        }
    }

    /// <summary>Streams read one after another as one: the pieces of a split archive, or a packed stream
    /// with the bytes a decoder wants before and after it. Seeking works when every part can seek.</summary>
    internal sealed class ConcatStream : ReadOnlyStream
    {
        readonly Stream[] _parts;
        int _cur;
        long _pos;

        public ConcatStream(params Stream[] parts) { _parts = parts; }
        public override bool CanSeek { get { return Array.TrueForAll(_parts, p => p.CanSeek); } }
        public override long Length { get { long n = 0; foreach (var p in _parts) n += p.Length; return n; } }
        public override long Position { get { return _pos; } set { Seek(value, SeekOrigin.Begin); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_cur < _parts.Length)
            {
                int n = _parts[_cur].Read(buffer, offset, count);
                if (n > 0) { _pos += n; return n; }
                // The next part is read from its start, wherever an earlier seek left it.
                if (++_cur < _parts.Length && _parts[_cur].CanSeek) _parts[_cur].Position = 0;
            }
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long to = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _pos + offset : Length + offset;
            if (to < 0) throw new IOException("앞쪽 밖으로 옮길 수 없어요.");
            // Example: parts of 100 and 50 bytes, position 120 is 20 bytes into the second part.
            long start = 0;
            for (_cur = 0; _cur < _parts.Length - 1 && to >= start + _parts[_cur].Length; _cur++) start += _parts[_cur].Length;
            _parts[_cur].Position = to - start;
            _pos = to;
            return to;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var p in _parts) p.Dispose();
            base.Dispose(disposing);
        }
    }
}
