/*
 * Checks the program's own 7z and RAR readers. 7z archives are made by running the 7zz tool over a
 * top folder that holds /bin/ls, an empty file and an empty folder besides the kit's tree, then
 * extracted or tested through Run and compared with the source. RAR cases use the shared samples
 * with the hashes in expected.tsv, plus one archive built byte by byte with RarBlock. Output text
 * such as 자체 7z 엔진 or 자체 RAR 엔진 shows which engine did the work.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>The own 7z engine on archives 7zz makes, and the own RAR engine on the shared samples.</summary>
    public class EngineTests : TestKit
    {
        /// <summary>top/ with text, random bytes, an x86 program, an empty file and an empty folder.</summary>
        string Source()
        {
            string src = Tree("top");
            // Copying /bin/ls needs a host that has that file.
            File.Copy("/bin/ls", P("top", "ls"));
            File.WriteAllBytes(P("top", "empty.txt"), new byte[0]);
            Directory.CreateDirectory(P("top", "nothing"));
            return src;
        }

        string SevenZ(string name, string switches)
        {
            // Runs 7zz a -bd with the archive, top and the switches in the kit directory; standard
            // output is read to the end before waiting, since a full redirected pipe would
            // otherwise block the tool.
            var p = Process.Start(new ProcessStartInfo("7zz", "a -bd \"" + P(name) + "\" top " + switches) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return P(name);
        }

        [Theory]
        [InlineData("-ppw", "-p:pw")]
        [InlineData("-ppw -mhe=on", "-p:pw")]
        [InlineData("-m0=PPMd", "")]
        [InlineData("-m0=BCJ2 -m1=LZMA -m2=LZMA -m3=LZMA -mb0:1 -mb0s1:2 -mb0s2:3", "--own-7z")]
        [InlineData("-mf=ARM64", "")]
        [InlineData("-mf=ARM -m0=LZMA", "--own-7z")]
        [InlineData("-mf=ARMT -m0=BZip2", "--own-7z")]
        [InlineData("-mf=Delta:4 -m0=Deflate", "--own-7z")]
        [InlineData("-m0=Copy -ms=off", "--own-7z")]
        public void OwnSevenZipUnpacksByteForByte(string make, string flag)
        {
            string src = Source();
            string a = SevenZ("a.7z", make);
            // The flag string is split on spaces with empty pieces dropped, so "" adds no
            // argument, and rows without a flag still expect the own engine's name.
            Assert.Equal(0, Run(new[] { "x", a, "-o:" + P("x") }.Concat(flag.Split(' ').Where(s => s.Length > 0)).ToArray()));
            Assert.Contains("자체 7z 엔진", Out);
            SameTree(src, P("x", "top"));
            // The empty folder must come out too.
            Assert.True(Directory.Exists(P("x", "top", "nothing")));
        }

        [Fact]
        public void SevenZipPasswordsWrongMissingAndEncryptedNames()
        {
            Source();
            SevenZ("e.7z", "-ppw");
            SevenZ("h.7z", "-ppw -mhe=on");
            // A wrong password ends with 4 and writes nothing; a missing one also ends with 4.
            Assert.Equal(4, Run("x", P("e.7z"), "-o:" + P("x"), "-p:nope"));
            Assert.Empty(Directory.GetFiles(P("x"), "*", SearchOption.AllDirectories));
            Assert.Equal(4, Run("x", P("e.7z"), "-o:" + P("x")));
            // With -mhe=on even the names are encrypted, so listing h.7z needs the password, and
            // the listing then marks the entries with 암호.
            Assert.Equal(4, Run("l", P("h.7z")));
            Assert.Equal(0, Run("l", P("h.7z"), "-p:pw"));
            Assert.Contains(" 암호 top", Out);
            // libarchive cannot decrypt a 7z: a Korean refusal, not a crash.
            int lib = Run("x", P("h.7z"), "-o:" + P("y"), "-p:pw", "--lib");
            // The --lib route may end with 2 or 4, but its last non-empty error line must start
            // with 오류: .
            Assert.True(lib == 2 || lib == 4, Err);
            Assert.StartsWith("오류: ", Err.Split('\n').Last(l => l.Length > 0));
        }

        [Fact]
        public void SevenZipTestNamesTheDamagedFile()
        {
            Source();
            // Copy with solid mode off stores each file as is, so one flipped byte stays within a
            // single file's data.
            string a = SevenZ("d.7z", "-m0=Copy -ms=off");
            Assert.Equal(0, Run("t", a, "--own-7z"));
            var b = File.ReadAllBytes(a);
            b[40] ^= 0xFF;    // inside the first packed file, a.txt
            File.WriteAllBytes(a, b);
            // Testing the damaged copy ends with 1 and names a.txt in Err.
            Assert.Equal(1, Run("t", a, "--own-7z"));
            Assert.Contains("a.txt", Err);
        }

        [Fact]
        public void OwnRarUnpacksTheUnencryptedSamples()
        {
            string tsv = Samples("expected.tsv");
            // Every archive named in column 0 of expected.tsv except the rar5 ones goes through
            // --own-rar, and each file's hash must match column 1 for the path in column 3.
            foreach (var arc in File.ReadAllLines(tsv).Select(l => l.Split('\t')[0]).Distinct().Where(a => !a.Contains("rar5")))
            {
                string d = P("r", arc);
                Assert.Equal(0, Run("x", Samples(arc), "-o:" + d, "-m:here", "--own-rar"));
                Assert.Contains("자체 RAR 엔진", Out);
                var got = Hashes(d);
                foreach (var c in File.ReadAllLines(tsv).Select(l => l.Split('\t')).Where(c => c[0] == arc))
                    Assert.Equal(c[1], got[c[3]].Replace("-", "").ToLowerInvariant());
            }
        }

        [Fact]
        public void EncryptedRarTakesItsPasswords()
        {
            // In this sample only b.txt comes out: d.txt is named in Err and not written, and the
            // run ends with 1.
            Assert.Equal(1, Run("x", Samples("test_read_format_rar4_encrypted.rar"), "-o:" + P("e"), "-m:here", "-p:password"));
            Assert.Contains("자체 RAR 엔진", Out);
            Assert.Equal("This is from b.txt", File.ReadAllText(P("e", "b.txt")));
            Assert.Contains("d.txt", Err);
            Assert.False(File.Exists(P("e", "d.txt")));
            foreach (var a in new[] { "test_read_format_rar4_encrypted_filenames.rar", "test_read_format_rar4_solid_encrypted.rar" })
            {
                Assert.Equal(0, Run("x", Samples(a), "-o:" + P(a), "-m:here", "-p:password"));
                Assert.Equal("This is from d.txt", File.ReadAllText(P(a, "d.txt")));
            }
            foreach (var a in new[] { "test_read_format_rar_encryption_data.rar", "test_read_format_rar_encryption_header.rar" })
            {
                // Testing with the right password ends with 0; extracting with a wrong or missing
                // one ends with 4, and w must hold no file afterwards.
                Assert.Equal(0, Run("t", Samples(a), "-p:12345678"));
                Assert.Equal(4, Run("x", Samples(a), "-o:" + P("w"), "-p:wrong"));
                Assert.Equal(4, Run("x", Samples(a), "-o:" + P("w")));
            }
            Assert.False(Directory.Exists(P("w")) && Directory.GetFiles(P("w"), "*", SearchOption.AllDirectories).Length > 0);
            // Listing the header-encrypted sample without a password ends with 4.
            Assert.Equal(4, Run("l", Samples("test_read_format_rar_encryption_header.rar")));
        }

        /// <summary>A RAR 4 block: its header's CRC-32 (low half), type, flags, size, then body.</summary>
        static byte[] RarBlock(byte type, int flags, byte[] body)
        {
            // The header size counts the two CRC bytes, the type, two flag bytes and two size
            // bytes, 7 in all, plus the body, so the 6-byte body below gives 13; the CRC-32 runs
            // over everything after the CRC field and only its low 16 bits are kept, low byte
            // first.
            var h = new byte[] { type, (byte)flags, (byte)(flags >> 8), (byte)(7 + body.Length), (byte)((7 + body.Length) >> 8) }.Concat(body).ToArray();
            uint crc = Crc32.Update(0, h, 0, h.Length);
            return new[] { (byte)crc, (byte)(crc >> 8) }.Concat(h).ToArray();
        }

        [Fact]
        public void OwnRarReadsPlainNamesInTheCharsetAsked()
        {
            // One stored file whose name is CP949 bytes with no Unicode form.
            byte[] name = System.Text.Encoding.GetEncoding(949).GetBytes("한글.txt"), data = { 0x61 };
            var head = new MemoryStream();
            using (var w = new BinaryWriter(head))
            {
                // BinaryWriter writes these fields little endian; the name length goes in as a
                // short taken from name.Length, and the name bytes follow it.
                w.Write(1); w.Write(1); w.Write((byte)0); w.Write(Crc32.Update(0, data, 0, 1)); w.Write(0x5a8e3100);
                w.Write((byte)20); w.Write((byte)0x30); w.Write((short)name.Length); w.Write(0x20); w.Write(name);
            }
            // The file's one data byte sits right after its file block, and a closing block ends
            // the archive.
            File.WriteAllBytes(P("k.rar"), new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 7, 0 }.Concat(RarBlock(0x73, 0, new byte[6]))
                .Concat(RarBlock(0x74, 0x8000, head.ToArray())).Concat(data).Concat(RarBlock(0x7B, 0x4000, new byte[0])).ToArray());
            // By default the CP949 name is read as 한글.txt.
            Assert.Equal(0, Run("x", P("k.rar"), "-o:" + P("auto"), "-m:here", "--own-rar"));
            Assert.True(File.Exists(P("auto", "한글.txt")));
            // Forcing utf8 gives some other name, yet exactly one file is still written.
            Assert.Equal(0, Run("x", P("k.rar"), "-o:" + P("utf8"), "-m:here", "--own-rar", "--charset:utf8"));
            Assert.False(File.Exists(P("utf8", "한글.txt")));
            Assert.Single(Directory.GetFiles(P("utf8")));
        }

        [Fact]
        public void RarTestNamesTheDamagedFile()
        {
            var b = File.ReadAllBytes(Samples("test_read_format_rar_compress_normal.rar"));
            // Flipping byte 3000 must make testing end with 1 and name LibarchiveAddingTest.html
            // in Err.
            b[3000] ^= 0xFF;
            File.WriteAllBytes(P("cn.rar"), b);
            Assert.Equal(1, Run("t", P("cn.rar"), "--own-rar"));
            Assert.Contains("LibarchiveAddingTest.html", Err);
        }
    }
}
