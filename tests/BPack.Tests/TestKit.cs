/*
 * Base class for tests that run the CLI inside a fresh temporary folder per instance. Write and
 * Tree build input files there, Run calls Cli.Run and stores the captured console text in Out and
 * Err, and Hashes and SameTree compare folders by relative path and SHA-256 of content. The
 * assembly attribute keeps tests serial, since Run swaps the process-wide Console writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaLia.Tests
{
    /// <summary>A scratch folder per test, and Cli.Run with its console captured.</summary>
    public abstract class TestKit : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID give each instance its own folder name.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "bpack-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        protected string Out, Err;

        protected TestKit() { Directory.CreateDirectory(Dir); }
        /// <summary>
        /// Only IOException is swallowed, so a locked leftover file doesn't fail the test; other
        /// exceptions still propagate.
        /// </summary>
        public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }

        protected string P(params string[] parts) { return Path.Combine(new[] { Dir }.Concat(parts).ToArray()); }

        protected int Run(params string[] args)
        {
            var o = Console.Out; var e = Console.Error;
            var so = new StringWriter(); var se = new StringWriter();
            Console.SetOut(so); Console.SetError(se);
            try { return Cli.Run(args); }
            finally { Console.SetOut(o); Console.SetError(e); Out = so.ToString(); Err = se.ToString(); }
        }

        protected string Write(string rel, string text)
        {
            string f = P(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
            return f;
        }

        /// <summary>A small tree: top/a.txt, top/sub/b.bin (random), top/sub/c.txt.</summary>
        protected string Tree(string top)
        {
            Write(top + "/a.txt", "가나다 abc");
            // The text is the numbers 0 to 4999 joined by newlines.
            Write(top + "/sub/c.txt", string.Join("\n", Enumerable.Range(0, 5000)));
            // Seed 7 makes the 70000 bytes identical on every run.
            var rnd = new byte[70000]; new Random(7).NextBytes(rnd);
            File.WriteAllBytes(P(top, "sub", "b.bin"), rnd);
            return P(top);
        }

        /// <summary>Relative path → SHA-256 of every file under root.</summary>
        protected static Dictionary<string, string> Hashes(string root)
        {
            using (var sha = SHA256.Create())
                return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .ToDictionary(f => f.Substring(root.Length + 1).Replace('\\', '/'), f => BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))));
        }

        /// <summary>
        /// Sorting by key keeps the comparison independent of enumeration order.
        /// </summary>
        protected static void SameTree(string a, string b) { Assert.Equal(Hashes(a).OrderBy(x => x.Key), Hashes(b).OrderBy(x => x.Key)); }

        protected static string Samples(string name)
        {
            // CI lays shared/ beside the clone: <root>/../shared/samples/rar.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                // Each ancestor of the base directory is tried as the location of the sibling
                // shared/samples/rar folder.
                string s = Path.Combine(d.FullName, "..", "shared", "samples", "rar", name);
                if (File.Exists(s)) return Path.GetFullPath(s);
            }
            throw new FileNotFoundException(name);
        }
    }
}
