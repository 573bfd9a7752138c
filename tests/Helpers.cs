using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A stand-in server (stubs/bin), started on a free port for the tests of one class.</summary>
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

        /// <summary>Ends, by id, the processes of that name that were started after the given time.</summary>
        internal static void End(string name, DateTime since)
        {
            foreach (var p in Process.GetProcessesByName(name).Where(p => p.StartTime >= since.AddSeconds(-1)))
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        /// <summary>Runs a built program under mono as the user does and returns its exit code and output.</summary>
        internal static (int Code, string Output) Run(string exe, string args, IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (env != null) foreach (var pair in env) psi.EnvironmentVariables[pair.Key] = pair.Value;
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(180000)) p.Kill();
                p.WaitForExit();
                return (p.ExitCode, output.Result + error.Result);
            }
        }
    }
}
