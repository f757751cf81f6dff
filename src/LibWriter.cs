/*
 * Writes a 7z archive or a TAR (optionally gzip, xz, zstd or bzip2 compressed) through libarchive
 * into a caller-owned Stream. The constructor sets the format, filter and level, then opens
 * libarchive with OnWrite, which copies each block libarchive produces into the stream. A GCHandle
 * to this instance is the callback's client data, and stream exceptions are kept in _cbError until
 * Fail rethrows them. Callers go BeginEntry, WriteData, EndEntry for each entry, then Close or
 * Abort, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GaltaLia
{
    /// <summary>Writes 7z and the TAR family through libarchive into a .NET stream.</summary>
    public sealed class LibWriter : IDisposable
    {
        public enum Kind { Tar, TarGz, TarXz, TarZst, TarBz2, SevenZip }

        /// <summary>
        /// Kept in static fields so the delegates stay alive while native code holds their function
        /// pointers.
        /// </summary>
        static readonly LibArchive.WriteCb WriteFn = OnWrite;
        /// <summary>
        /// Open and close do nothing and report Ok, so libarchive never opens or closes the
        /// caller's stream.
        /// </summary>
        static readonly LibArchive.OpenCloseCb NoOp = (a, d) => LibArchive.Ok;

        readonly Stream _out;
        IntPtr _a, _entry;
        GCHandle _self;
        /// <summary>
        /// Reused for every callback and replaced by a larger array when libarchive hands over a
        /// block bigger than 64 KiB.
        /// </summary>
        byte[] _chunk = new byte[1 << 16];
        /// <summary>
        /// Holds an exception thrown inside OnWrite, where it cannot pass back through libarchive,
        /// until Fail throws it.
        /// </summary>
        Exception _cbError;

        /// <summary>A note about how this archive will be made (for example a level the format turned down), or null.</summary>
        public string Warning;
        /// <summary>Where warnings libarchive gives along the way go.</summary>
        public List<string> WarnSink;

        /// <summary>Whether this libarchive can write the kind at all.</summary>
        public static bool Available(Kind k)
        {
            try
            {
                IntPtr a = LibArchive.archive_write_new();
                // Tries Setup on a throwaway handle; Warn or better counts as writable, and a
                // missing library or function gives false.
                try { return Setup(a, k) >= LibArchive.Warn; }
                finally { LibArchive.archive_write_free(a); }
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        static int Setup(IntPtr a, Kind k)
        {
            // 7z gets the 7zip format and every TAR kind gets pax_restricted; if that fails, no
            // filter is added.
            int r = k == Kind.SevenZip ? LibArchive.archive_write_set_format_7zip(a) : LibArchive.archive_write_set_format_pax_restricted(a);
            if (r < LibArchive.Warn) return r;
            switch (k)
            {
                case Kind.TarGz: return LibArchive.archive_write_add_filter_gzip(a);
                case Kind.TarXz: return LibArchive.archive_write_add_filter_xz(a);
                case Kind.TarZst: return LibArchive.archive_write_add_filter_zstd(a);
                case Kind.TarBz2: return LibArchive.archive_write_add_filter_bzip2(a);
                default: return r;
            }
        }

        /// <summary>level 0–9 as Creator.NormalizeLevel left it; 7z level 0 stores without compressing.</summary>
        public LibWriter(Stream output, Kind kind, int level)
        {
            _out = output;
            _a = LibArchive.archive_write_new();
            // The handle's IntPtr reaches OnWrite as its data argument; Dispose frees it.
            _self = GCHandle.Alloc(this);
            if (Setup(_a, kind) < LibArchive.Warn) Fail("이 형식으로 만들 수 없어요");
            string opt = null;
            switch (kind)
            {
                // Level 5 gives "7zip:compression=lzma2,7zip:compression-level=5"; plain Tar
                // leaves opt null and sets no options.
                case Kind.SevenZip: opt = level == 0 ? "7zip:compression=store" : "7zip:compression=lzma2,7zip:compression-level=" + level; break;
                case Kind.TarGz: opt = "gzip:compression-level=" + level; break;
                case Kind.TarXz: opt = "xz:compression-level=" + level; break;
                case Kind.TarZst: opt = "zstd:compression-level=" + level; break;
                case Kind.TarBz2: opt = "bzip2:compression-level=" + level; break;
            }
            // A rejected level is not fatal: the archive is still made at the default level and
            // Warning says so.
            if (opt != null && LibArchive.archive_write_set_options(_a, LibArchive.Utf8Z(opt)) < LibArchive.Warn)
                Warning = "압축 수준 " + level + " 을(를) 이 형식이 받지 않아 기본 수준으로 만들어요.";
            // No padding after the last block: the file ends where the data ends.
            LibArchive.archive_write_set_bytes_in_last_block(_a, 1);
            // Anything but Ok fails here, whereas Check accepts Warn elsewhere.
            if (LibArchive.archive_write_open(_a, GCHandle.ToIntPtr(_self), NoOp, WriteFn, NoOp) != LibArchive.Ok) Fail("압축 파일을 쓰기 시작하지 못했어요");
            _entry = LibArchive.archive_entry_new();
        }

        /// <summary>name uses '/' between parts. A file must then get exactly size bytes through WriteData.</summary>
        public void BeginEntry(string name, bool dir, long size, DateTime mtimeUtc, bool readOnly)
        {
            // The single entry object is reused, so clearing drops the previous entry's fields.
            LibArchive.archive_entry_clear(_entry);
            LibArchive.archive_entry_update_pathname_utf8(_entry, LibArchive.Utf8Z(name));
            LibArchive.archive_entry_set_filetype(_entry, dir ? LibArchive.IfDir : LibArchive.IfReg);
            LibArchive.archive_entry_set_perm(_entry, dir ? 0x1EDu : readOnly ? 0x124u : 0x1A4u);   // 0755, 0444, 0644
            LibArchive.archive_entry_set_size(_entry, dir ? 0 : size);
            // Floored seconds since the Unix epoch: 1969-12-31 23:59:59.5 UTC gives -0.5, floored
            // to -1.
            long sec = (long)Math.Floor((mtimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            LibArchive.archive_entry_set_mtime(_entry, sec, 0);
            Check(LibArchive.archive_write_header(_a, _entry), name);
        }

        public unsafe void WriteData(byte[] buf, int n)
        {
            long w;
            // The array is pinned only for the native call; a negative count means libarchive
            // failed.
            fixed (byte* p = buf) w = (long)LibArchive.archive_write_data(_a, p, (UIntPtr)n);
            if (w < 0) Fail("압축 파일을 쓰지 못했어요");
        }

        public void EndEntry() { Check(LibArchive.archive_write_finish_entry(_a), null); }

        /// <summary>Writes what libarchive still holds (all of a 7z is written here) and ends the archive.</summary>
        public void Close() { Check(LibArchive.archive_write_close(_a), null); }

        /// <summary>Gives up: nothing more is written.</summary>
        public void Abort() { if (_a != IntPtr.Zero) LibArchive.archive_write_fail(_a); }

        void Check(int r, string name)
        {
            // Warn adds libarchive's message, prefixed by the entry name, when WarnSink is set;
            // below Warn throws.
            if (r == LibArchive.Warn && WarnSink != null) WarnSink.Add((name != null ? name + ": " : "") + LibArchive.Error(_a));
            if (r < LibArchive.Warn) Fail("압축 파일을 쓰지 못했어요" + (name != null ? " (" + name + ")" : ""));
        }

        void Fail(string what)
        {
            var ex = _cbError; _cbError = null;
            // An exception from the stream wins over libarchive's text, non-IO ones are wrapped as
            // IOException, and clearing it first means it is thrown once.
            if (ex != null) throw ex is IOException ? ex : new IOException(ex.Message, ex);
            throw new IOException(what + " — " + LibArchive.Error(_a));
        }

        static IntPtr OnWrite(IntPtr a, IntPtr data, IntPtr buffer, UIntPtr length)
        {
            var w = (LibWriter)GCHandle.FromIntPtr(data).Target;
            try
            {
                int n = (int)length;
                if (w._chunk.Length < n) w._chunk = new byte[n];
                Marshal.Copy(buffer, w._chunk, 0, n);
                w._out.Write(w._chunk, 0, n);
                // Reports the whole block written; on an exception Fatal makes libarchive fail, so
                // the calling method reaches Fail.
                return (IntPtr)n;
            }
            catch (Exception ex) { w._cbError = ex; return (IntPtr)LibArchive.Fatal; }
        }

        public void Dispose()
        {
            // Zeroing each handle lets Dispose run twice and makes a later Abort do nothing.
            if (_entry != IntPtr.Zero) { LibArchive.archive_entry_free(_entry); _entry = IntPtr.Zero; }
            if (_a != IntPtr.Zero) { LibArchive.archive_write_free(_a); _a = IntPtr.Zero; }
            if (_self.IsAllocated) _self.Free();
        }
    }
}
