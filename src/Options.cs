using System;
using System.Collections.Generic;

namespace GaltaLia
{
    /// <summary>What one extract, test or list run is asked to do.</summary>
    public sealed class ExtractOptions
    {
        /// <summary>Where the output goes; null means the archive's own folder.</summary>
        public string DestRoot;
        public ExtractMode Mode = ExtractMode.Smart;
        public ConflictAction Conflict = ConflictAction.Ask;
        public string Password;
        public int Threads;
        public bool ForceLibArchive, Own7z, OwnRar, NoTar, TestOnly;
        /// <summary>Copies the archive's Zone.Identifier onto every file written.</summary>
        public bool PropagateZone = true;
        /// <summary>Safe paths inside the archive (see PathGuard.ToSafeRelative); null means everything.</summary>
        public HashSet<string> Selection;
        /// <summary>"CP949", "UTF-8", or null to tell from the bytes.</summary>
        public string NameCharset;
        /// <summary>Set when a cancelled run removed the new folder it had made for itself.</summary>
        public bool UsedStaging;
    }

    public sealed class ExtractResult
    {
        public List<string> Warnings = new List<string>();
        public List<string> Failed = new List<string>();
        public string Engine;
        public int Files, Dirs, Skipped;
        public long Bytes;
        public string OutputPath;
    }

    /// <summary>Counters the worker thread writes and the window reads.</summary>
    public sealed class ExtractProgress
    {
        public long Done, Total;
        public int Files;
        public string Current;
    }

    public sealed class CreateOptions
    {
        public CreateFormat Format;
        /// <summary>null: named after the sources, beside them. A folder: that name inside it.</summary>
        public string OutputPath;
        public int Level = 5;
        public string Password;
        public int Threads;
        /// <summary>Files that are already packed (.jpg, .zip …) are stored, not deflated again.</summary>
        public bool StoreCompressed = true;
    }

    public sealed class CreateResult
    {
        public List<string> Warnings = new List<string>();
        public List<string> Failed = new List<string>();
        public string Engine, OutputPath;
        public int Files, Dirs, Skipped;
        public long Bytes, ArchiveBytes;
    }

    public sealed class CreateProgress
    {
        public long Done, Total;
        public int Files;
        public string Current;
    }

    public sealed class ZipWriteOptions
    {
        public int Level = 5;
        public string Password;
        public bool StoreCompressed = true;
    }

    public sealed class WrongPasswordException : Exception
    {
        public WrongPasswordException() : base("암호가 맞지 않습니다.") { }
    }

    /// <summary>The archive uses something this program cannot unpack.</summary>
    public sealed class UnsupportedArchiveException : Exception
    {
        public UnsupportedArchiveException(string message) : base(message) { }
    }

    /// <summary>A source file could not be read while it was being packed.</summary>
    public sealed class SourceReadException : System.IO.IOException
    {
        public SourceReadException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The user chose to stop at a file that could not be read.</summary>
    public sealed class CreateAbortedException : Exception
    {
        public CreateAbortedException(string message) : base(message) { }
    }
}
