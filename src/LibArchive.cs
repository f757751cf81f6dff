using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GaltaLia
{
    /// <summary>Windows' own libarchive (archiveint.dll in System32). Strings go in and out as UTF-8 bytes.</summary>
    internal static class LibArchive
    {
        /// <summary>
        /// The libarchive that Windows ships in System32.
        /// </summary>
        const string Dll = "archiveint.dll";
        /// <summary>
        /// libarchive status codes. Values below Warn are ARCHIVE_FAILED (-25) and ARCHIVE_FATAL;
        /// only FATAL ends the whole archive.
        /// </summary>
        public const int Eof = 1, Ok = 0, Warn = -20, Fatal = -30;

        /// <summary>
        /// The return value is ssize_t: the number of bytes placed in buffer, 0 at end, or a
        /// negative status.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr ReadCb(IntPtr a, IntPtr data, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate long SeekCb(IntPtr a, IntPtr data, long offset, int whence);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate long SkipCb(IntPtr a, IntPtr data, long request);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr WriteCb(IntPtr a, IntPtr data, IntPtr buffer, UIntPtr length);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int OpenCloseCb(IntPtr a, IntPtr data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_read_new();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_support_filter_all(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_support_format_all(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_support_format_raw(IntPtr a);
        /// <summary>
        /// The passphrase goes in as NUL-terminated UTF-8 from Utf8Z.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_add_passphrase(IntPtr a, byte[] utf8);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_set_options(IntPtr a, byte[] utf8);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_set_read_callback(IntPtr a, ReadCb cb);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_set_seek_callback(IntPtr a, SeekCb cb);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_set_skip_callback(IntPtr a, SkipCb cb);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_set_callback_data(IntPtr a, IntPtr data);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_open1(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_next_header(IntPtr a, out IntPtr entry);
        /// <summary>
        /// Returns bytes read into buf, 0 at the end of the entry, or a negative status.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern unsafe IntPtr archive_read_data(IntPtr a, byte* buf, UIntPtr size);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_read_free(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_filter_count(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_format_name(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_format(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_error_string(IntPtr a);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_write_new();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_set_format_7zip(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_set_format_pax_restricted(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_add_filter_gzip(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_add_filter_xz(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_add_filter_zstd(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_add_filter_bzip2(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_set_options(IntPtr a, byte[] utf8);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_set_bytes_in_last_block(IntPtr a, int n);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_open(IntPtr a, IntPtr data, OpenCloseCb open, WriteCb write, OpenCloseCb close);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_header(IntPtr a, IntPtr entry);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern unsafe IntPtr archive_write_data(IntPtr a, byte* buf, UIntPtr size);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_finish_entry(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_close(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_fail(IntPtr a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_write_free(IntPtr a);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_entry_new();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void archive_entry_free(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_entry_clear(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_entry_update_pathname_utf8(IntPtr e, byte[] utf8);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void archive_entry_set_size(IntPtr e, long size);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void archive_entry_set_filetype(IntPtr e, uint type);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void archive_entry_set_perm(IntPtr e, uint perm);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void archive_entry_set_mtime(IntPtr e, long sec, long nsec);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr archive_entry_pathname(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_entry_filetype(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern long archive_entry_size(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern long archive_entry_mtime(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_entry_mtime_is_set(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int archive_entry_is_encrypted(IntPtr e);

        /// <summary>File types of archive_entry_filetype: AE_IFREG, AE_IFLNK, AE_IFDIR.</summary>
        public const uint IfMask = 0xF000, IfReg = 0x8000, IfLnk = 0xA000, IfDir = 0x4000;

        /// <summary>
        /// Called only off Windows.
        /// </summary>
        [DllImport("libc", EntryPoint = "setlocale")] static extern IntPtr SetLocale(int category, string locale);

        static LibArchive()
        {
            // Off Windows, libarchive converts names through the C library's locale; a UTF-8 LC_CTYPE (0)
            // keeps UTF-8 names whole instead of turning them into '?'.
            if (Path.DirectorySeparatorChar == '/') try { SetLocale(0, "C.UTF-8"); } catch (Exception) { }
        }

        /// <summary>
        /// The NUL is appended because the bytes go to C as a char*: "abc" becomes 4 bytes.
        /// </summary>
        public static byte[] Utf8Z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        /// <summary>The bytes of a C string, without converting them.</summary>
        public static byte[] Bytes(IntPtr p)
        {
            // A null pointer gives null rather than an empty array; callers use ?? for that case.
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return b;
        }

        public static string Error(IntPtr a)
        {
            var b = Bytes(archive_error_string(a));
            // libarchive may have no message set, and then the pointer is null.
            return b == null ? "알 수 없는 오류" : Encoding.UTF8.GetString(b);
        }
    }

    /// <summary>Reads an archive through libarchive from a .NET stream: the default engine, and (raw) the
    /// decompressor behind LibFilterStream.</summary>
    internal sealed class LibReader : IEntryReader
    {
        /// <summary>
        /// Static fields keep these delegates alive for the life of the process, so the function
        /// pointers handed to native code are never collected. Per-reader state comes through the
        /// callback data pointer.
        /// </summary>
        static readonly LibArchive.ReadCb ReadFn = OnRead;
        static readonly LibArchive.SeekCb SeekFn = OnSeek;
        static readonly LibArchive.SkipCb SkipFn = OnSkip;
        /// <summary>
        /// 65,536 bytes per read callback.
        /// </summary>
        const int BufSize = 1 << 16;

        readonly Stream _s;
        readonly byte[] _managed = new byte[BufSize];
        readonly string _rawName, _charset;
        IntPtr _a, _buf;
        GCHandle _self;
        Exception _cbError;
        bool _fatal, _dataDone;
        int _entries;
        string _engine = "libarchive";
        ArchiveEntry _cur, _first;
        bool _peeked;

        /// <summary>raw: the stream is one compressed file (x.gz, or a tar kept whole); rawName names it.
        /// charset: "CP949" or "UTF-8" to read names that way, null to tell from the bytes.</summary>
        public LibReader(Stream s, bool raw, string password, string charset, string rawName)
        {
            _s = s; _rawName = rawName; _charset = charset;
            _a = LibArchive.archive_read_new();
            // libarchive reads the block after OnRead returns, so it must live in unmanaged memory
            // until Dispose.
            _buf = Marshal.AllocHGlobal(BufSize);
            // A normal handle keeps this reader reachable and lets the static callbacks find it
            // from the data pointer. Dispose frees it.
            _self = GCHandle.Alloc(this);
            LibArchive.archive_read_support_filter_all(_a);
            // The raw format treats the whole stream as a single entry.
            if (raw) LibArchive.archive_read_support_format_raw(_a);
            else LibArchive.archive_read_support_format_all(_a);
            if (!string.IsNullOrEmpty(password)) LibArchive.archive_read_add_passphrase(_a, LibArchive.Utf8Z(password));
            // Names are then handed over already converted to UTF-8 (the locale's charset).
            if (charset != null) LibArchive.archive_read_set_options(_a, LibArchive.Utf8Z("hdrcharset=" + charset));
            LibArchive.archive_read_set_read_callback(_a, ReadFn);
            // Seek and skip are set only for seekable streams; without them libarchive can only
            // read forward.
            if (s.CanSeek)
            {
                LibArchive.archive_read_set_seek_callback(_a, SeekFn);
                LibArchive.archive_read_set_skip_callback(_a, SkipFn);
            }
            // Set before open1, because opening already calls OnRead.
            LibArchive.archive_read_set_callback_data(_a, GCHandle.ToIntPtr(_self));
            // Throw reports an exception kept by a callback ahead of libarchive's own message.
            if (LibArchive.archive_read_open1(_a) != LibArchive.Ok) Throw("압축 파일이 아니거나 읽을 수 없는 형식이에요");
        }

        public string Engine { get { return _engine; } }
        /// <summary>
        /// Reports 0 when the stream cannot seek.
        /// </summary>
        public long Position { get { return _s.CanSeek ? _s.Position : 0; } }
        /// <summary>How many filters libarchive stacked, the read-as-is one included: 1 means nothing was decompressed.</summary>
        public int FilterCount { get { return LibArchive.archive_filter_count(_a); } }

        /// <summary>Reads the first header now, so a file libarchive does not know fails here; Next gives it later.</summary>
        public void Peek()
        {
            // Call it at most once before Next; a second call would drop the first entry.
            _first = Next();
            _peeked = true;
        }

        public ArchiveEntry Next()
        {
            if (_peeked) { _peeked = false; return _first; }
            // After a fatal error libarchive will not go on; the error was already reported for that entry.
            if (_fatal) return null;
            IntPtr e;
            int r = LibArchive.archive_read_next_header(_a, out e);
            if (r == LibArchive.Eof) return null;
            // The first header failing means the file was not recognised; a later failure means a
            // damaged listing. Only FATAL stops the next call.
            if (r < LibArchive.Warn) { _fatal = r == LibArchive.Fatal; Throw(_entries == 0 ? "압축 파일이 아니거나 읽을 수 없는 형식이에요" : "압축 목록을 읽지 못했어요"); }
            // mtree takes any text file for a list of files; here it would make an archive of every note.
            if (_entries == 0 && (LibArchive.archive_format(_a) & 0xFF0000) == 0x80000) throw new InvalidDataException("압축 파일이 아니거나 읽을 수 없는 형식이에요");
            // The post-increment makes this run only for the first entry.
            if (_entries++ == 0) _engine = "libarchive(" + Encoding.UTF8.GetString(LibArchive.Bytes(LibArchive.archive_format_name(_a)) ?? new byte[0]) + ")";
            // The mask keeps only the file-type bits and drops the permissions.
            uint type = (uint)LibArchive.archive_entry_filetype(e) & LibArchive.IfMask;
            _cur = new ArchiveEntry
            {
                RawName = _rawName ?? Name(LibArchive.Bytes(LibArchive.archive_entry_pathname(e))),
                IsDir = type == LibArchive.IfDir,
                IsLink = type == LibArchive.IfLnk,
                Size = LibArchive.archive_entry_size(e),
                Encrypted = LibArchive.archive_entry_is_encrypted(e) > 0,
            };
            if (LibArchive.archive_entry_mtime_is_set(e) != 0)
                try { _cur.MTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(LibArchive.archive_entry_mtime(e)); }
                catch (ArgumentOutOfRangeException) { }
            // Reset for every entry so Read asks libarchive again.
            _dataDone = false;
            return _cur;
        }

        /// <summary>Names that say nothing of their charset (ZIP without the UTF-8 flag, TAR) are UTF-8 when the
        /// bytes are valid UTF-8, else CP949, the Korean Windows code page.</summary>
        string Name(byte[] b)
        {
            if (b == null) return null;
            // With hdrcharset set, libarchive has already converted the name to UTF-8.
            if (_charset != null) return Encoding.UTF8.GetString(b);
            // This strict decoder throws on invalid bytes instead of putting in replacement
            // characters.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(949).GetString(b); }
        }

        public unsafe int Read(byte[] buf, int off, int count)
        {
            // Once an entry has returned 0, later calls return 0 without calling libarchive.
            if (_dataDone || count == 0) return 0;
            long n;
            // The array is pinned only for the call; off + count must stay within buf.
            fixed (byte* p = buf) n = (long)LibArchive.archive_read_data(_a, p + off, (UIntPtr)count);
            if (n < 0)
            {
                // Warn (-20) also lands here and throws, but it leaves _fatal false.
                _fatal = n == LibArchive.Fatal;
                string msg = LibArchive.Error(_a);
                // "Incorrect passphrase" and "Passphrase required for this entry".
                if (_cur != null && _cur.Encrypted && msg.IndexOf("passphrase", StringComparison.OrdinalIgnoreCase) >= 0) throw new WrongPasswordException();
                if (_cur != null && _cur.Encrypted) throw new UnsupportedArchiveException("libarchive 가 이 암호를 풀지 못했어요 — " + msg);
                Throw("자료가 손상됐어요");
            }
            // 0 marks the end of this entry's data, not of the archive.
            if (n == 0) _dataDone = true;
            return (int)n;
        }

        void Throw(string what)
        {
            // The kept error is cleared so it cannot surface again with a later failure.
            var ex = _cbError; _cbError = null;
            // IO errors and cancellation pass through unchanged; anything else becomes an
            // IOException that keeps the original as its inner exception.
            if (ex != null) throw ex is IOException || ex is OperationCanceledException ? ex : new IOException(ex.Message, ex);
            throw new InvalidDataException(what + " — " + LibArchive.Error(_a));
        }

        static LibReader Of(IntPtr data) { return (LibReader)GCHandle.FromIntPtr(data).Target; }

        // The callbacks never let an exception into native code: they keep it, answer ARCHIVE_FATAL, and Throw rethrows it.
        static IntPtr OnRead(IntPtr a, IntPtr data, out IntPtr buffer)
        {
            var r = Of(data);
            // Set before the try, so the out parameter always points at valid memory.
            buffer = r._buf;
            try
            {
                // A 0 from the stream tells libarchive the input has ended.
                int n = r._s.Read(r._managed, 0, BufSize);
                Marshal.Copy(r._managed, 0, r._buf, n);
                return (IntPtr)n;
            }
            catch (Exception ex) { r._cbError = ex; return (IntPtr)LibArchive.Fatal; }
        }

        static long OnSeek(IntPtr a, IntPtr data, long offset, int whence)
        {
            var r = Of(data);
            // whence 0, 1, 2 are SEEK_SET, SEEK_CUR and SEEK_END.
            try { return r._s.Seek(offset, whence == 0 ? SeekOrigin.Begin : whence == 1 ? SeekOrigin.Current : SeekOrigin.End); }
            catch (Exception ex) { r._cbError = ex; return LibArchive.Fatal; }
        }

        static long OnSkip(IntPtr a, IntPtr data, long request)
        {
            var r = Of(data);
            try
            {
                // Clamped to what is left: a request of 100 with 40 bytes remaining skips 40.
                // Returning 0 on error tells libarchive nothing was skipped.
                long n = Math.Min(request, r._s.Length - r._s.Position);
                r._s.Seek(n, SeekOrigin.Current);
                return n;
            }
            catch (Exception ex) { r._cbError = ex; return 0; }
        }

        public void Dispose()
        {
            // The archive is freed first, because libarchive may use the buffer and the handle
            // until then. Zeroing the fields makes a second Dispose skip the native frees.
            if (_a != IntPtr.Zero) { LibArchive.archive_read_free(_a); _a = IntPtr.Zero; }
            if (_buf != IntPtr.Zero) { Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; }
            if (_self.IsAllocated) _self.Free();
            _s.Dispose();
        }
    }
}
