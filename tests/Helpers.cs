using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A stand-in server of stubs/bin on a free port, for one class's tests.</summary>
    public abstract class Server : IDisposable
    {
        private readonly Process process;
        internal readonly int Port;

        protected Server(string exe, string folder)
        {
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Helpers.Stubs, exe) + "\" \"" + folder + "\" 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Port = int.Parse(process.StandardOutput.ReadLine().Split(':')[1]);
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// Starts programs apart from the test's process (Mono names a process it started "mono"); ends, by
    /// id, each one and each new stand-in process that the programs under test started.
    /// </summary>
    public abstract class ProcessTest : IDisposable
    {
        private static readonly string[] StandIns = { "DalriMex", "PosService", "AnyDesk" };
        private readonly List<int> started = new List<int>();
        private readonly int[] before = StandIns.SelectMany(Helpers.Ids).ToArray();

        /// <summary>Starts the program under mono and returns its process id.</summary>
        protected int Start(string exe)
        {
            var psi = new ProcessStartInfo("sh", "-c 'mono \"$0\" >/dev/null 2>&1 & echo $!' \"" + exe + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var sh = Process.Start(psi))
            {
                var pid = int.Parse(sh.StandardOutput.ReadLine());
                sh.WaitForExit();
                started.Add(pid);
                // A stand-in first runs as mono, then under its own name (stubs/Runtime.cs).
                Child.WaitFor(() => File.ReadAllText("/proc/" + pid + "/comm").Trim() == Path.GetFileNameWithoutExtension(exe), 20);
                return pid;
            }
        }

        public void Dispose()
        {
            var ended = started.Concat(StandIns.SelectMany(Helpers.Ids).Except(before)).Distinct().ToList();
            foreach (var pid in ended) Helpers.Kill(pid);
            // The system reaps them; until then they would still be listed.
            Child.WaitFor(() => !ended.Intersect(Process.GetProcesses().Select(p => p.Id)).Any(), 20);
        }
    }

    internal static class Helpers
    {
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        internal static readonly string Stubs = Path.Combine(Root, "stubs", "bin");

        // A test body run by Child has no checkout above it, and no need of one.
        private static string FindRoot(string dir) =>
            dir == "/" || File.Exists(Path.Combine(dir, "Program.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        internal static string Built(string exe) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);

        internal static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static int[] Ids(string name) => Process.GetProcessesByName(name).Select(p => p.Id).ToArray();

        internal static void Kill(int pid)
        {
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }

        /// <summary>Runs a built program under mono as the user does and returns its exit code and output.</summary>
        internal static (int Code, string Output) Run(string exe, string args, IDictionary<string, string> env = null, string user = null)
        {
            var command = "\"" + exe + "\" " + args;
            var psi = new ProcessStartInfo(user == null ? "mono" : "runuser", user == null ? command : "-p -u " + user + " -- mono " + command)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            if (env != null) foreach (var pair in env) psi.EnvironmentVariables[pair.Key] = pair.Value;
            var output = new StringBuilder();
            DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
            // Programs it starts keep its output open: its exit is awaited, not the output's end. Nor is it
            // disposed: Mono's readers, still waiting, would then read from whatever reuses the pipes' numbers.
            var p = Process.Start(psi);
            p.OutputDataReceived += keep;
            p.ErrorDataReceived += keep;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(180000)) p.Kill();
            p.WaitForExit(1000);
            Thread.Sleep(200);
            lock (output) return (p.ExitCode, output.ToString());
        }
    }
}
