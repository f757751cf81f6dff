/*
 * Exercises the program through Run, which takes command-line style arguments ("c" to create, "x"
 * to extract, "l" to list, "t" to test) and returns the exit code each test checks, with the
 * printed text left in Out and Err. Each test builds its input under the kit's directory with
 * Tree, Write or hand-made bytes, runs one or more commands and compares the resulting files,
 * hashes or messages. The codes checked are 0 for success, 1 when some items failed, 2 for refused
 * arguments or input that cannot be read, 3 for an aborted create and 4 for password trouble.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace GaltaLia.Tests
{
    public class CliTests : TestKit
    {
        /// <summary>
        /// Each row gives the create format, the extension the archive gets and the hex its first
        /// bytes must start with.
        /// </summary>
        [Theory]
        [InlineData("zip", ".zip", "504B0304")]
        [InlineData("7z", ".7z", "377ABCAF271C")]
        [InlineData("tar", ".tar", "746F702F")]
        [InlineData("tgz", ".tar.gz", "1F8B")]
        [InlineData("txz", ".tar.xz", "FD377A585A00")]
        [InlineData("tzst", ".tar.zst", "28B52FFD")]
        [InlineData("tbz2", ".tar.bz2", "425A68")]
        public void CreateThenExtractGivesTheSameTree(string fmt, string ext, string magic)
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", fmt, src, "-l:9"));
            Assert.True(File.Exists(P("top" + ext)), Out + Err);
            // Six bytes become twelve hex digits once the dashes are removed, so a shorter magic,
            // such as the tgz row's four digits, still matches as a prefix; the archive must be at
            // least six bytes long.
            Assert.StartsWith(magic, BitConverter.ToString(File.ReadAllBytes(P("top" + ext)), 0, 6).Replace("-", ""));
            Directory.CreateDirectory(P("x"));
            // The tree is expected back under x/top, so extraction keeps the top folder's name.
            Assert.Equal(0, Run("x", P("top" + ext), "-o:" + P("x")));
            SameTree(src, P("x", "top"));
        }

        [Fact]
        public void ZipPasswordRightWrongAndMissing()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "zip", src, "-p:s3cret", "-o:" + P("e.zip")));
            // The create output must name AES-256 when a password is given.
            Assert.Contains("AES-256", Out);
            Directory.CreateDirectory(P("x"));
            // A wrong password ends with 4 and leaves x without any file; no password at all also
            // ends with 4.
            Assert.Equal(4, Run("x", P("e.zip"), "-o:" + P("x"), "-p:wrong"));
            Assert.Empty(Directory.GetFiles(P("x"), "*", SearchOption.AllDirectories));
            Assert.Equal(4, Run("x", P("e.zip"), "-o:" + P("x")));
            Assert.Equal(0, Run("x", P("e.zip"), "-o:" + P("x"), "-p:s3cret"));
            SameTree(src, P("x", "top"));
            // A password is for ZIP only.
            Assert.Equal(2, Run("c", "7z", src, "-p:s3cret"));
        }

        [Fact]
        public void Cp949NamesWithoutTheUtf8FlagReadRight()
        {
            // The entry name is encoded with code page 949 rather than UTF-8, so the archive holds
            // CP949 name bytes that listing must decode both by guessing and with --charset:cp949.
            using (var z = new ZipArchive(File.Create(P("k.zip")), ZipArchiveMode.Create, false, Encoding.GetEncoding(949)))
            using (var w = new StreamWriter(z.CreateEntry("한글/파일.txt").Open())) w.Write("내용");
            Assert.Equal(0, Run("l", P("k.zip")));
            // Listing prints the inner path with a backslash separator.
            Assert.Contains("한글\\파일.txt", Out);
            Assert.Equal(0, Run("l", P("k.zip"), "--charset:cp949"));
            Assert.Contains("한글\\파일.txt", Out);
            Assert.Equal(0, Run("x", P("k.zip")));
            Assert.Equal("내용", File.ReadAllText(P("한글", "파일.txt")));
        }

        [Fact]
        public void ModesPlaceTheContent()
        {
            Write("flat/1.txt", "1"); Write("flat/2.txt", "2");
            Assert.Equal(0, Run("c", "zip", P("flat", "1.txt"), P("flat", "2.txt"), "-o:" + P("many.zip")));
            Assert.Equal(0, Run("c", "zip", P("flat", "1.txt"), "-o:" + P("one.zip")));
            Directory.CreateDirectory(P("d"));
            // smart: several top names → a folder named after the archive; a single file → beside it.
            Assert.Equal(0, Run("x", P("many.zip"), "-o:" + P("d")));
            Assert.True(File.Exists(P("d", "many", "2.txt")));
            Assert.Equal(0, Run("x", P("one.zip"), "-o:" + P("d")));
            Assert.True(File.Exists(P("d", "1.txt")));
            // -m:folder puts even a single file into a folder named after the archive.
            Assert.Equal(0, Run("x", P("one.zip"), "-o:" + P("d"), "-m:folder"));
            Assert.True(File.Exists(P("d", "one", "1.txt")));
            // -m:here puts the several top names straight into d.
            Assert.Equal(0, Run("x", P("many.zip"), "-o:" + P("d"), "-m:here"));
            Assert.True(File.Exists(P("d", "2.txt")));
        }

        [Fact]
        public void TakenNamesFollowSkipOverwriteRename()
        {
            Write("s/n.txt", "new");
            Assert.Equal(0, Run("c", "zip", P("s", "n.txt"), "-o:" + P("n.zip")));
            Write("d/n.txt", "old");
            // By default a taken name is skipped: the old text stays and the summary counts one
            // skip.
            Assert.Equal(0, Run("x", P("n.zip"), "-o:" + P("d")));
            Assert.Equal("old", File.ReadAllText(P("d", "n.txt")));
            Assert.Contains("건너뜀 1개", Out);
            // -r keeps both files, giving the new copy the name n (2).txt.
            Assert.Equal(0, Run("x", P("n.zip"), "-o:" + P("d"), "-r"));
            Assert.Equal("new", File.ReadAllText(P("d", "n (2).txt")));
            // -y overwrites the existing n.txt.
            Assert.Equal(0, Run("x", P("n.zip"), "-o:" + P("d"), "-y"));
            Assert.Equal("new", File.ReadAllText(P("d", "n.txt")));
        }

        [Fact]
        public void SelectionTakesOnlyTheNamedItems()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "zip", src));
            // A selection without an output folder is refused with 2, and so is one that climbs
            // out with "..".
            Assert.Equal(2, Run("x", P("top.zip"), "-s:top/sub"));    // no -o:
            Assert.Equal(2, Run("x", P("top.zip"), "-s:../x", "-o:" + P("x")));
            Assert.Equal(0, Run("x", P("top.zip"), "-s:top/sub", "-o:" + P("x")));
            // Hashes keys are relative paths with forward slashes; only the two files under
            // top/sub may come out.
            Assert.Equal(new[] { "top/sub/b.bin", "top/sub/c.txt" }, Hashes(P("x")).Keys.OrderBy(k => k));
        }

        [Fact]
        public void NoTarKeepsTheTarAndPlainGzUnpacks()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "tgz", src));
            // --no-tar stops after the gzip layer and leaves top.tar instead of unpacking the tar
            // inside it.
            Assert.Equal(0, Run("x", P("top.tar.gz"), "--no-tar"));
            Assert.True(File.Exists(P("top.tar")));
            // A bare gzip holding the bytes 65, 66, 67 unpacks to the name without .gz.
            using (var g = new GZipStream(File.Create(P("note.txt.gz")), CompressionMode.Compress)) g.Write(new byte[] { 65, 66, 67 }, 0, 3);
            Assert.Equal(0, Run("x", P("note.txt.gz")));
            Assert.Equal("ABC", File.ReadAllText(P("note.txt")));
        }

        [Fact]
        public void ZoneMarkFollowsUnlessNoZone()
        {
            Write("s/z.txt", "z");
            Assert.Equal(0, Run("c", "zip", P("s", "z.txt"), "-o:" + P("z.zip")));
            // The archive gets a Zone.Identifier mark under its name plus a colon; extraction
            // copies that text to each extracted file unless --no-zone is given.
            File.WriteAllText(P("z.zip") + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            Directory.CreateDirectory(P("a")); Directory.CreateDirectory(P("b"));
            Assert.Equal(0, Run("x", P("z.zip"), "-o:" + P("a")));
            Assert.Contains("ZoneId=3", File.ReadAllText(P("a", "z.txt") + ":Zone.Identifier"));
            Assert.Equal(0, Run("x", P("z.zip"), "-o:" + P("b"), "--no-zone"));
            Assert.False(File.Exists(P("b", "z.txt") + ":Zone.Identifier"));
        }

        [Fact]
        public void UnsafeNamesAreNeverWrittenAndAreReported()
        {
            // A tar by hand: ustar headers for "../evil.txt" and "ok.txt", 3 bytes each.
            using (var f = File.Create(P("evil.tar")))
            {
                // Each entry is a 512-byte header followed by one 512-byte data block holding ABC
                // and zero padding; the 1024 zero bytes after them are the two empty blocks that
                // end a tar.
                foreach (string n in new[] { "../evil.txt", "ok.txt" }) { f.Write(TarHeader(n, 3), 0, 512); var d = new byte[512]; d[0] = 65; d[1] = 66; d[2] = 67; f.Write(d, 0, 512); }
                f.Write(new byte[1024], 0, 1024);
            }
            Assert.Equal(0, Run("l", P("evil.tar")));
            // Listing still succeeds and flags the climbing name.
            Assert.Contains("[위험한 경로] ../evil.txt", Out);
            Directory.CreateDirectory(P("d", "in"));
            // Extracting ends with 1, names the bad entry in Err, writes nothing into d beside the
            // target and still writes ok.txt.
            Assert.Equal(1, Run("x", P("evil.tar"), "-o:" + P("d", "in"), "-m:here"));
            Assert.Contains("../evil.txt", Err);
            Assert.False(File.Exists(P("d", "evil.txt")));
            Assert.True(File.Exists(P("d", "in", "ok.txt")));
        }

        /// <summary>
        /// Builds a ustar header: name at 0, mode at 100, size as 11 octal digits and a NUL at 124,
        /// mtime at 136, type '0' at 156 and the magic with its version at 257; for size 3 the size
        /// field reads 00000000003.
        /// </summary>
        static byte[] TarHeader(string name, int size)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes(name).CopyTo(h, 0);
            Encoding.ASCII.GetBytes("0000644\0").CopyTo(h, 100);
            Encoding.ASCII.GetBytes(System.Convert.ToString(size, 8).PadLeft(11, '0') + "\0").CopyTo(h, 124);
            Encoding.ASCII.GetBytes("00000000000\0").CopyTo(h, 136);
            h[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar\0" + "00").CopyTo(h, 257);
            // The checksum is summed with its own eight bytes counted as spaces, then written as
            // six octal digits, a NUL and a space.
            for (int i = 148; i < 156; i++) h[i] = 32;
            int sum = h.Sum(b => b);
            Encoding.ASCII.GetBytes(System.Convert.ToString(sum, 8).PadLeft(6, '0') + "\0 ").CopyTo(h, 148);
            return h;
        }

        [Fact]
        public void TestFindsAFlippedByteAndNamesTheFile()
        {
            Write("s/big.txt", string.Join("\n", Enumerable.Range(0, 20000)));
            Write("s/small.txt", "small");
            Assert.Equal(0, Run("c", "zip", P("s"), "-o:" + P("g.zip")));
            // The source folder is removed so that afterwards only the two archives are left in
            // the directory.
            Directory.Delete(P("s"), true);
            Assert.Equal(0, Run("t", P("g.zip")));
            Assert.Contains("확인한 범위", Out);
            var b = File.ReadAllBytes(P("g.zip"));
            // Every bit of byte 300 is flipped; testing the copy must end with 1 and name big.txt
            // in Err.
            b[300] ^= 0xFF;
            File.WriteAllBytes(P("bad.zip"), b);
            Assert.Equal(1, Run("t", P("bad.zip")));
            Assert.Contains("big.txt", Err);
            // Testing writes nothing: only the two archives are here.
            Assert.Equal(new[] { P("bad.zip"), P("g.zip") }, Directory.GetFileSystemEntries(Dir).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void NonArchivesAndMissingFilesEndWithTwo()
        {
            Write("n.txt", "just a note");
            // A text file is not an archive: extract and list both end with 2, and so does testing
            // a file that does not exist.
            Assert.Equal(2, Run("x", P("n.txt")));
            Assert.Contains("압축 파일이 아니거나", Err);
            Assert.Equal(2, Run("l", P("n.txt")));
            Assert.Equal(2, Run("t", P("missing.zip")));
            Assert.Contains("찾을 수 없어요", Err);
        }

        [Fact]
        public void SplitSevenZipOpensThroughItsPieces()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "7z", src));
            var all = File.ReadAllBytes(P("top.7z"));
            // Cuts the archive into 40000-byte pieces named .001, .002 and so on; opening by .002
            // needs at least two pieces, so the archive must be larger than 40000 bytes, and the
            // whole set has to be found from that second name.
            for (int i = 0, part = 1; i < all.Length; i += 40000, part++)
                File.WriteAllBytes(P("top.7z." + part.ToString("D3")), all.Skip(i).Take(40000).ToArray());
            File.Delete(P("top.7z"));
            Directory.CreateDirectory(P("x"));
            Assert.Equal(0, Run("x", P("top.7z.002"), "-o:" + P("x")));
            SameTree(src, P("x", "top"));
        }

        [Fact]
        public void RarSamplesUnpackAsExpected()
        {
            string tsv = Samples("expected.tsv");
            foreach (var arc in new[] { "test_read_format_rar.rar", "test_read_format_rar_compress_normal.rar", "test_read_format_rar5_multiple_files_solid.rar" })
            {
                string d = P("r", arc); Directory.CreateDirectory(d);
                Assert.Equal(0, Run("x", Samples(arc), "-o:" + d, "-m:here"));
                var got = Hashes(d);
                // Column 0 of expected.tsv names the archive, column 1 holds the expected hash and
                // column 3 the path inside; the hash from Hashes loses its dashes and is
                // lowercased before comparing.
                foreach (var line in File.ReadAllLines(tsv).Select(l => l.Split('\t')).Where(c => c[0] == arc))
                    Assert.Equal(line[1], got[line[3]].Replace("-", "").ToLowerInvariant());
            }
        }

        [Fact]
        public void UnreadableSourceSkipsOrStops()
        {
            string src = Tree("top");
            // The static Creator.TestReadFault hook makes reading any entry ending in b.bin fail;
            // the finally clears it so later tests do not see it.
            Creator.TestReadFault = (entry, at) => entry.EndsWith("b.bin");
            try
            {
                // By default the unreadable file is named in Err and creating ends with 1; with
                // --abort-on-error it ends with 3 and no stop.tgz is left.
                Assert.Equal(1, Run("c", "tgz", src));
                Assert.Contains("b.bin", Err);
                Assert.Equal(3, Run("c", "tgz", src, "--abort-on-error", "-o:" + P("stop.tgz")));
                Assert.False(File.Exists(P("stop.tgz")));
            }
            finally { Creator.TestReadFault = null; }
        }
    }
}
