using System;
using System.Collections.Generic;
using System.Linq;
namespace GaltaLia
{
    /// <summary>One coder of a folder: its method id, how many inputs it takes and its properties.</summary>
    public sealed class SzCoder { public string Id; public int NumIn; public byte[] Props; }

    /// <summary>One compression pass and the coders it runs.</summary>
    public sealed class SzFolder
    {
        public List<SzCoder> Coders = new List<SzCoder>();
        public List<int[]> Bonds = new List<int[]>();            // output of one coder fed to the input of another
        public int NumStreams = 1;
        public int[] Packed;                                     // coder inputs fed from outside the folder
        public long[] UnpackSizes;                               // size of each coder's output
        public uint? Crc;
        public int FirstPack;
        public bool Encrypted => Coders.Any(c => c.Id == SevenZip.IdAes);
        /// <summary>The coder whose output leaves the folder.</summary>
        public int MainCoder()
        {
            // A coder that appears as b[1] in a bond feeds another coder, so the first coder that
            // appears in none is the main one. If every coder is bound there is no main coder, and
            // the method throws.
            for (int i = 0; i < Coders.Count; i++)
                if (!Bonds.Any(b => b[1] == i)) return i;
            throw SevenZip.Bad();
        }
        /// <summary>
        /// The folder's unpacked size is its main coder's output size.
        /// </summary>
        public long Size => UnpackSizes[MainCoder()];
    }

    /// <summary>A name, whether it is a folder, and the folder it belongs to if it has contents.</summary>
    public sealed class SzEntry
    {
        /// <summary>
        /// Folder stays -1 for an entry with no contents.
        /// </summary>
        public string Name; public bool IsDir, IsAnti, HasStream, IsLink; public long Size; public int Folder = -1; public uint? Crc;
        /// <summary>
        /// MinValue means no modification time was read.
        /// </summary>
        public DateTime MTimeUtc = DateTime.MinValue;
    }

    /// <summary>Everything read off the header. Nothing here is extracted yet.</summary>
    public sealed class SzArchive
    {
        public bool HeaderEncrypted;
        public long[] PackPos = new long[0], PackSizes = new long[0]; // positions and sizes of the packed streams
        public List<SzFolder> Folders = new List<SzFolder>();
        public List<SzEntry> Entries = new List<SzEntry>();
        public List<long> StreamSizes = new List<long>();
        public List<uint?> StreamCrcs = new List<uint?>();
        public bool Encrypted => HeaderEncrypted || Folders.Any(f => f.Encrypted);
    }
}
