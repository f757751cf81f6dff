using System;

namespace GaltaLia
{
    /// <summary>One item of an archive, as a listing shows it and as the extractor walks it.</summary>
    public sealed class ArchiveEntry
    {
        /// <summary>The safe relative path (parts joined with '\'), or null when the name would leave the destination.</summary>
        public string Path;
        /// <summary>The name as the archive stores it, decoded.</summary>
        public string RawName;
        public bool IsDir, Encrypted, IsLink;
        public long Size;
        /// <summary>MinValue when the archive keeps no time.</summary>
        public DateTime MTimeUtc = DateTime.MinValue;
    }

    /// <summary>One engine's walk through an archive, entry by entry, as Extractor drives it.</summary>
    internal interface IEntryReader : IDisposable
    {
        /// <summary>The engine's name, as ExtractResult.Engine shows it.</summary>
        string Engine { get; }
        /// <summary>The next entry, or null after the last one; whatever was left of the previous entry's data is passed over.</summary>
        ArchiveEntry Next();
        /// <summary>The current entry's data, 0 at its end. At the end the engine checks what the format
        /// carries (a CRC) and throws InvalidDataException on damage, WrongPasswordException on a wrong or missing key.</summary>
        int Read(byte[] buf, int off, int count);
        /// <summary>How many of the archive's own bytes have been read, for the progress bar.</summary>
        long Position { get; }
    }
}
