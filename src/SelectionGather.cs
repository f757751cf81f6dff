using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GaltaLia
{
    /// <summary>Gathers the paths of processes started together for one selection into a single process.</summary>
    public static class SelectionGather
    {
        /// <summary>How long the first process waits for another one to connect:
        /// Windows starts one process per file, a fraction of a second apart.</summary>
        public const int FirstWaitMs = 600;
        public const int ReadTimeoutMs = 2000;

        internal static string Tag(string key)
        {
            string who = Environment.UserDomainName + "\\" + Environment.UserName;
            // A 32-bit FNV-1a hash of the account name keeps each user's mutex and pipe names
            // apart.
            uint h = 2166136261;
            foreach (char c in who) h = (h ^ c) * 16777619;
            return @"GaltaLia-gather-" + key + "-" + h.ToString("x");
        }

        /// <summary>The process that leads gets back every gathered path. The others hand theirs over, get null
        /// and must do nothing more. If no leader can be reached, a process gets back its own paths.</summary>
        public static List<string> Collect(string key, IList<string> mine, int quietMs)
        {
            string tag = Tag(key);
            // A process can find the mutex taken yet fail to reach the pipe, as when the leader
            // has just stopped listening. It then tries again and may become the leader itself.
            // After four misses it handles its own paths alone.
            for (int tries = 0; tries < 4; tries++)
                {
                    bool first;
                    var mx = new System.Threading.Mutex(true, @"Local\" + tag, out first);
                    // The mutex is held until gathering ends, so only one process leads at a time.
                    // Mono shares no named mutex between processes, so a lock on one file in the temp
                    // folder, which every process sees, settles who leads.
                    FileStream lk = null;
                    if (first) try { lk = new FileStream(Path.Combine(Path.GetTempPath(), tag + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); lk.Lock(0, 1); } catch (IOException) { lk?.Dispose(); first = false; }
                    if (first) { try { return Lead(tag, mine, quietMs); } finally { lk.Dispose(); try { mx.ReleaseMutex(); } catch (ApplicationException) { } mx.Dispose(); } }
                    mx.Dispose();
                    if (Send(tag, mine)) return null;
                }
            return new List<string>(mine);
        }

        static List<string> Lead(string tag, IList<string> mine, int quietMs)
        {
            var all = new List<string>(mine);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // The first connection may take up to FirstWaitMs. After each connection the wait
            // becomes quietMs, so the run ends after a quiet spell or at the ten-second deadline,
            // which is checked only between connections.
            int wait = FirstWaitMs;
            var next = Listen(tag);
            while (DateTime.UtcNow < deadline)
            {
                // A new server instance is made for each connection, before the previous one is
                // closed: under Mono all instances share one socket, and a client that connected
                // meanwhile would be dropped with it.
                using (var server = next)
                {
                    var accept = server.BeginWaitForConnection(null, null);
                    if (!accept.AsyncWaitHandle.WaitOne(wait)) return all;
                    wait = quietMs;
                    server.EndWaitForConnection(accept);
                    next = Listen(tag);
                    var got = new List<string>();
                    var read = new System.Threading.Thread(() => {
                        try
                        {
                            using (var r = new StreamReader(server, new UTF8Encoding(false)))
                            {
                                string line;
                                while ((line = r.ReadLine()) != null)
                                    if (line.Length > 0) { lock (got) got.Add(line); }
                            }
                        }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                    });
                    read.IsBackground = true;
                    read.Start();
                    // A client that connects but never finishes writing is cut off after
                    // ReadTimeoutMs by disposing the pipe. Lines read before that are kept.
                    if (!read.Join(ReadTimeoutMs)) { try { server.Dispose(); } catch (Exception) { } read.Join(300); }
                    // The lock is needed because the reader may still be running if the second
                    // Join timed out.
                    lock (got) { all.AddRange(got); }
                }
            }
            next.Dispose();
            return all;
        }

        static System.IO.Pipes.NamedPipeServerStream Listen(string tag)
        {
            return new System.IO.Pipes.NamedPipeServerStream(tag, System.IO.Pipes.PipeDirection.In, 4, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        }

        static bool Send(string tag, IList<string> paths)
        {
            try
            {
                using (var c = new System.IO.Pipes.NamedPipeClientStream(".", tag, System.IO.Pipes.PipeDirection.Out))
                {
                    // A leader that does not accept within 1.5 s counts as unreachable, and the
                    // caller tries again.
                    c.Connect(1500);
                    // Disposing the writer flushes the lines and closes the pipe, which ends the
                    // leader's read loop. UTF-8 without a BOM matches the reader.
                    using (var w = new StreamWriter(c, new UTF8Encoding(false)))
                        foreach (string s in paths) w.WriteLine(s);
                }
                // true only once every path is written, which is what lets the caller do nothing
                // more.
                return true;
            }
            catch (TimeoutException) { return false; }
            catch (IOException) { return false; }
        }
    }
}
