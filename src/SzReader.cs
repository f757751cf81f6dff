using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// The own 7z engine as Extractor walks it. A folder is one packed stream holding its files back to back, so a
    /// file's data starts where the files before it in that folder end; the folder is opened only when a file of it
    /// is read, and files passed over are decoded and dropped on the way.
    /// </summary>
    internal sealed class SzReader : IEntryReader
    {
        readonly Stream _fs;
        readonly SzArchive _a;
        readonly string _password;
        readonly long[] _start;           // each entry's offset in its folder's output
        readonly byte[] _skip = new byte[1 << 16];
        int _i = -1, _open = -1, _broken = -1;
        Stream _folder;
        long _at, _left;
        uint _crc;
        bool _keyProven;

        public SzReader(Stream fs, string password)
        {
            _fs = fs;
            _password = password;
            _a = SevenZip.Open(fs, password);
            _start = new long[_a.Entries.Count];
            long pos = 0;
            for (int i = 0, f = -1; i < _a.Entries.Count; i++)
            {
                var e = _a.Entries[i];
                if (!e.HasStream) continue;
                if (e.Folder != f) { f = e.Folder; pos = 0; }
                _start[i] = pos;
                pos += e.Size;
            }
        }

        public string Engine { get { return "자체 7z 엔진"; } }
        public long Position { get { return _fs.Position; } }

        public ArchiveEntry Next()
        {
            // Anti-items (deletions recorded by an update) say nothing about what to unpack.
            do _i++; while (_i < _a.Entries.Count && _a.Entries[_i].IsAnti);
            if (_i >= _a.Entries.Count) return null;
            var e = _a.Entries[_i];
            _left = e.HasStream ? e.Size : 0;
            _crc = 0;
            return new ArchiveEntry
            {
                RawName = e.Name, IsDir = e.IsDir, IsLink = e.IsLink, Size = e.Size, MTimeUtc = e.MTimeUtc,
                Encrypted = _a.HeaderEncrypted || (e.HasStream && _a.Folders[e.Folder].Encrypted),
            };
        }

        public int Read(byte[] buf, int off, int count)
        {
            var e = _a.Entries[_i];
            if (_left == 0 || count == 0) return 0;
            var f = _a.Folders[e.Folder];
            if (_broken == e.Folder) throw new InvalidDataException("같은 묶음의 앞 파일에서 자료가 손상되어 이 파일도 풀 수 없어요.");
            try
            {
                Seek(e);
                int n = _folder.Read(buf, off, (int)Math.Min(count, _left));
                if (n <= 0) throw new InvalidDataException("7z 자료가 중간에 끝났습니다.");
                _crc = Crc32.Update(_crc, buf, off, n);
                _at += n; _left -= n;
                if (_left == 0 && e.Crc != null && e.Crc.Value != _crc) throw new InvalidDataException("CRC 가 맞지 않아요(손상).");
                if (_left == 0 && f.Encrypted) _keyProven = true;
                return n;
            }
            catch (Exception ex) when (!(ex is WrongPasswordException) && !(ex is OperationCanceledException) && !SevenZip.IsEnvError(ex))
            {
                _broken = e.Folder;
                // With a wrong key AES gives noise that fails decoding or the CRC. Once a file of this
                // archive came out right, the key was right and the damage is real.
                if (f.Encrypted && !_keyProven) throw new WrongPasswordException();
                throw ex is InvalidDataException || ex is UnsupportedArchiveException ? ex : new InvalidDataException("7z 자료가 손상됐습니다: " + ex.Message, ex);
            }
        }

        /// <summary>Brings the folder's output to where the unread part of entry e starts, opening the folder if need be.</summary>
        void Seek(SzEntry e)
        {
            long want = _start[_i] + (e.Size - _left);
            if (_open != e.Folder || _at > want)
            {
                if (_folder != null) _folder.Dispose();
                _folder = null;
                _open = e.Folder;
                _folder = SevenZip.OpenFolder(_fs, _a, e.Folder, _password);
                _at = 0;
            }
            while (_at < want)
            {
                int n = _folder.Read(_skip, 0, (int)Math.Min(_skip.Length, want - _at));
                if (n <= 0) throw new InvalidDataException("7z 자료가 중간에 끝났습니다.");
                _at += n;
            }
        }

        public void Dispose()
        {
            if (_folder != null) _folder.Dispose();
            _fs.Dispose();
        }
    }
}
