/*
 * Starts the built programs under Mono as child processes, each confined to a fresh temporary home
 * through HOME and TMPDIR, and lets tests wait on what they print or log. Running gathers standard
 * output and standard error into one locked list of lines, which LineCount, Since and WaitFor read
 * while the process runs. Server copies its data into the home, picks a free loopback port and
 * returns once the process prints that it is listening. Host waits for the plug-in's log to report
 * start-up, then sends one command per line on standard input, each answered by a closing ok or
 * error line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrisaRio.Tests
{
    /// <summary>Paths of the built programs in out/ and a fresh HOME per run.</summary>
    static class Out
    {
        /// <summary>
        /// The built executables and data folders are looked up beside this test assembly, and this
        /// folder is the working directory of every started program.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(Out).Assembly.Location);
        public static string File(string name) => Path.Combine(Dir, name);

        public static string NewHome()
        {
            // Eight hex digits of a new GUID keep homes apart. The tmp subfolder must exist
            // because Mono below points TMPDIR at it, and the plug-in's log is read from there.
            string home = Path.Combine(Path.GetTempPath(), "prisario-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            return home;
        }

        public static ProcessStartInfo Mono(string exe, string args, string home, string server = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + File(exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Dir
            };
            // Pointing HOME at the test home keeps each run's settings, user folders and Mono
            // registry out of the real user's files.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            // Inherited values are dropped so they cannot move the config folder out of the home
            // or give programs a display; a test that needs a window sets DISPLAY itself.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("DISPLAY");
            // Without a server the variable is removed, not inherited, so the plug-in cannot reach
            // a server named by the caller's environment.
            if (server != null) psi.EnvironmentVariables["GH2ZH_SERVER"] = server;
            else psi.EnvironmentVariables.Remove("GH2ZH_SERVER");
            return psi;
        }

        /// <summary>Runs the installer silently into home; returns its exit code.</summary>
        public static int Install(string home)
        {
            using (var p = Process.Start(Mono("PrisaRioSetup.exe", "/s", home)))
            {
                // Closing standard input gives end of input to any read by the installer.
                p.StandardInput.Close();
                p.WaitForExit(60000);
                return p.ExitCode;
            }
        }
    }

    /// <summary>A running program whose output lines are collected as they come.</summary>
    class Running : IDisposable
    {
        protected readonly Process P;
        /// <summary>
        /// Output and error lines in arrival order. The handlers run on other threads, so every
        /// access locks this list.
        /// </summary>
        readonly List<string> _lines = new List<string>();

        public Running(ProcessStartInfo psi)
        {
            P = Process.Start(psi);
            // A null Data marks the end of that stream and is not stored.
            P.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            P.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
            P.BeginOutputReadLine();
            P.BeginErrorReadLine();
        }

        public int LineCount { get { lock (_lines) return _lines.Count; } }

        public string Since(int from)
        {
            // from must not exceed the count, or GetRange throws. Callers pass an earlier
            // LineCount, which is never larger because lines are never removed.
            lock (_lines) return string.Join("\n", _lines.GetRange(from, _lines.Count - from));
        }

        public string All => Since(0);

        /// <summary>Waits until a line after from contains text; returns the output since from.</summary>
        public string WaitFor(string text, int from = 0, int ms = 30000)
        {
            // Polls every 50 ms. An exited process ends the wait early, and the TimeoutException
            // then carries the output since from.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                string s = Since(from);
                if (s.Contains(text)) return s;
                if (P.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no '" + text + "' in:\n" + Since(from));
        }

        public virtual void Dispose()
        {
            // The process may exit between the check and Kill, so that exception is ignored.
            try { if (!P.HasExited) P.Kill(); } catch { }
            P.WaitForExit(5000);
            P.Dispose();
        }
    }

    /// <summary>The vendor web API stand-in on a free port of 127.0.0.1, with its own copy of the data.</summary>
    sealed class Server : Running
    {
        public readonly string Url;
        public readonly string Data;

        Server(ProcessStartInfo psi, string url, string data) : base(psi) { Url = url; Data = data; }

        public static Server Start(string home)
        {
            int port = FreePort();
            string data = Path.Combine(home, "server-data");
            // Each server gets its own data copy, so a test can edit files such as translate.tsv.
            // File.Copy throws on an existing file, so this needs a fresh home.
            Copy(Out.File("VendorServerData"), data);
            var s = new Server(Out.Mono("VendorServer.exe", "--port " + port + " --data \"" + data + "\"", home),
                "http://127.0.0.1:" + port, data);
            s.WaitFor("listening");
            return s;
        }

        static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is read back and
            // released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) System.IO.File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }

    /// <summary>
    /// The host stand-in with the installed plug-in: commands go to its standard input and each answer
    /// ends with "-- ok" or "-- error".
    /// </summary>
    sealed class Host : Running
    {
        public readonly string Home;

        Host(ProcessStartInfo psi, string home) : base(psi) { Home = home; }

        public static Host Start(string home, string server, params string[] documents)
        {
            var args = new StringBuilder();
            foreach (var d in documents) args.Append('"').Append(Out.File(Path.Combine("Grasshopper2Data", "examples", d))).Append("\" ");
            var h = new Host(Out.Mono("Rhino.exe", args.ToString(), home, server), home);
            // The named log argument selects the overload that polls the log file. The
            // two-argument WaitFor reads standard output instead.
            h.WaitFor("=== PrisaRio Bootstrap 完成 ===", 0, 60000, log: true);
            h.Send("wait 800");
            return h;
        }

        public string UserFolder => Path.Combine(Home, ".config", "PrisaRio");
        public string LogText => System.IO.File.Exists(LogPath) ? System.IO.File.ReadAllText(LogPath) : "";
        public string LogPath => Path.Combine(Home, "tmp", "PrisaRio.log");

        public string Send(string command)
        {
            // The count is taken before writing, so only this command's output is searched.
            int from = LineCount;
            P.StandardInput.WriteLine(command);
            P.StandardInput.Flush();
            // The ok line names the command's first word, so "print menu" ends at "-- ok print".
            // Any error line also ends the wait, and the caller then checks the text.
            string word = command.Split(' ')[0];
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 60000)
            {
                string s = Since(from);
                if (s.Contains("-- ok " + word) || s.Contains("-- error")) return s;
                if (P.HasExited) break;
                Thread.Sleep(30);
            }
            throw new TimeoutException(command + ":\n" + Since(from));
        }

        /// <summary>Waits until the plug-in's log holds text.</summary>
        public void WaitFor(string text, int from, int ms, bool log)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (LogText.Contains(text)) return;
                if (P.HasExited) break;
                Thread.Sleep(100);
            }
            throw new TimeoutException("log lacks '" + text + "':\n" + LogText + "\n--- output:\n" + All);
        }

        /// <summary>Repeats print until its output contains text (the plug-in works on worker threads).</summary>
        public string PrintUntil(string what, string text, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            string s = "";
            while (sw.ElapsedMilliseconds < ms)
            {
                // Each round waits for a full print answer before its 200 ms pause, so the time
                // limit is checked only between rounds.
                s = Send("print " + what);
                if (s.Contains(text)) return s;
                Thread.Sleep(200);
            }
            throw new TimeoutException("print " + what + " lacks '" + text + "':\n" + s + "\n--- log:\n" + LogText);
        }

        public override void Dispose()
        {
            // Quit is sent first so the host can stop by itself. base.Dispose kills it only if it
            // is still running.
            try { P.StandardInput.WriteLine("quit"); P.WaitForExit(5000); } catch { }
            base.Dispose();
        }
    }
}
