/*
 * Runs the command line with --trash and checks which items end up in the trash under the test's
 * own XDG_DATA_HOME. The constructor points that variable at the test folder, and Dispose restores
 * it together with the RecycleBin.RegRead hook that one test replaces. Trashed lists the names
 * sorted, or none when the trash folder does not exist yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>--trash through the stand-in of stubs/win32.c, which moves items into $XDG_DATA_HOME/Trash/files.</summary>
    public class RecycleTests : TestKit
    {
        readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly Func<string, string, object> _regRead = RecycleBin.RegRead;

        public RecycleTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", P("xdg")); }
        public override void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg); RecycleBin.RegRead = _regRead; base.Dispose(); }

        /// <summary>
        /// Sorting keeps comparisons with expected arrays independent of directory listing order.
        /// </summary>
        string[] Trashed() { return Directory.Exists(P("xdg", "Trash", "files")) ? Directory.GetFileSystemEntries(P("xdg", "Trash", "files")).Select(Path.GetFileName).OrderBy(x => x).ToArray() : new string[0]; }

        [Fact]
        public void ExtractTrashSendsTheArchiveOnlyAfterAWholeExtract()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "zip", src, "-o:" + P("a.zip")));
            // Extracting a single chosen entry keeps the archive and says why.
            Assert.Equal(0, Run("x", P("a.zip"), "-o:" + P("x"), "-s:top/a.txt", "--trash"));
            Assert.Contains("원본 유지: 고른 것만", Out);
            // Unpacking into x again hits existing files, so the archive is kept.
            Assert.Equal(0, Run("x", P("a.zip"), "-o:" + P("x"), "--trash"));
            Assert.Contains("원본 유지: 건너뛰거나", Out);
            Assert.True(File.Exists(P("a.zip")));
            // A complete extract into an empty folder sends the archive to the trash.
            Assert.Equal(0, Run("x", P("a.zip"), "-o:" + P("y"), "--trash"));
            Assert.False(File.Exists(P("a.zip")));
            Assert.Equal(new[] { "a.zip" }, Trashed());
        }

        [Fact]
        public void ExtractTrashSendsEveryPieceOfASplitArchive()
        {
            string src = Tree("top");
            Assert.Equal(0, Run("c", "7z", src));
            var all = File.ReadAllBytes(P("top.7z"));
            // Splitting the bytes at 30000 gives two numbered pieces; extracting from the first
            // one has to trash both.
            File.WriteAllBytes(P("top.7z.001"), all.Take(30000).ToArray());
            File.WriteAllBytes(P("top.7z.002"), all.Skip(30000).ToArray());
            File.Delete(P("top.7z"));
            Assert.Equal(0, Run("x", P("top.7z.001"), "-o:" + P("x"), "--trash"));
            Assert.Equal(new[] { "top.7z.001", "top.7z.002" }, Trashed());
        }

        [Fact]
        public void CreateTrashKeepsASourceThatHoldsTheArchive()
        {
            string src = Tree("top");
            Write("lone.txt", "lone");
            // The output lands inside the source folder, so the source is kept and named in the
            // output.
            Assert.Equal(0, Run("c", "zip", src, "-o:" + P("top", "in.zip"), "--trash"));
            Assert.Contains("원본 유지: top", Out);
            Assert.True(Directory.Exists(src));
            Assert.Equal(0, Run("c", "zip", P("lone.txt"), "--trash"));
            Assert.Equal(new[] { "lone.txt" }, Trashed());
        }

        [Fact]
        public void ThePolicyAgainstTheBinIsObeyed()
        {
            Write("lone.txt", "lone");
            // Only the NoRecycleFiles value reads as 1, so the tool reports the policy and leaves
            // the file where it is.
            RecycleBin.RegRead = (sub, name) => name == "NoRecycleFiles" ? (object)1 : null;
            Assert.Equal(0, Run("c", "zip", P("lone.txt"), "--trash"));
            Assert.Contains("휴지통을 쓰지 않도록", Out);
            Assert.True(File.Exists(P("lone.txt")));
            Assert.Empty(Trashed());
        }

        [Fact]
        public void ALinkedFolderIsNotFollowed()
        {
            Write("outside/secret.txt", "s");
            Write("dir/in.txt", "i");
            // dir/link points outside dir; zipping dir warns about the symbolic link, and the
            // listing shows that nothing behind the link was stored.
            Process.Start("ln", "-s \"" + P("outside") + "\" \"" + P("dir", "link") + "\"").WaitForExit();
            Assert.Equal(0, Run("c", "zip", P("dir")));
            Assert.Contains("심볼릭 링크", Err);
            Assert.Equal(0, Run("l", P("dir.zip")));
            Assert.Contains("in.txt", Out);
            Assert.DoesNotContain("secret", Out);
        }
    }
}
