namespace GaltaLia
{
    /// <summary>CRC-32 (IEEE, reflected 0xEDB88320), as ZIP, 7z, RAR and gzip use it. Start from 0.</summary>
    public static class Crc32
    {
        static readonly uint[] Table = MakeTable();

        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>Continues crc over buf[off..off+len). Example: Update(0, "123456789") = 0xCBF43926.</summary>
        public static uint Update(uint crc, byte[] buf, int off, int len)
        {
            uint c = ~crc;
            for (int i = off, end = off + len; i < end; i++) c = Table[(c ^ buf[i]) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }
}
