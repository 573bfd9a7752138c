/*
 * Entry point. It parses at most one option, makes sure only one instance runs at a time, then
 * calls TestNetwork or Run. Exit codes are 2 for bad usage, 3 when another instance holds the
 * lock, 1 for an unhandled error, and otherwise whatever BackupRunner returns.
 */
using System;
using System.Threading;

namespace NorveTro {
    internal static class Program {
        private static int Main(string[] args) {
            var singleRun = args.Length == 1 && args[0].Equals("--run", StringComparison.OrdinalIgnoreCase);
            var ensureToday = args.Length == 1 && args[0].Equals("--ensure-today", StringComparison.OrdinalIgnoreCase);
            var copyOnly = args.Length == 1 && args[0].Equals("--copy-only", StringComparison.OrdinalIgnoreCase);
            var testNetwork = args.Length == 1 && args[0].Equals("--test-network", StringComparison.OrdinalIgnoreCase);
            // With no arguments every flag is false, so Run(false, false) does the same as --run:
            // a full backup followed by copy.
            if (args.Length != 0 && !ensureToday && !copyOnly && !testNetwork && !singleRun) {
                Console.WriteLine("Usage: NorveTro.exe [--run | --ensure-today | --copy-only | --test-network]");
                return 2;
            }

            var lockWasAcquired = false;
            // A "Local\" mutex is per session, so this lock only excludes other instances in the
            // same session.
            using (var mutex = new Mutex(false, @"Local\MajorSoft_NorveTro")) {
                try {
                    try {
                        // WaitOne(0) does not block: a second instance exits at once with 3.
                        lockWasAcquired = mutex.WaitOne(0);
                    } catch (AbandonedMutexException) {
                        // An abandoned mutex still passes ownership to this thread, so the run
                        // continues.
                        lockWasAcquired = true;
                    }
                    if (!lockWasAcquired) {
                        Console.Error.WriteLine("Backup agent is already running.");
                        return 3;
                    }

                    var settings = Settings.Load();
                    var runner = new BackupRunner(settings);
                    if (testNetwork) return runner.TestNetwork();
                    return runner.Run(copyOnly, ensureToday);
                } catch (Exception ex) {
                    Console.Error.WriteLine("ERROR: " + ex);
                    return 1;
                } finally {
                    // Released only when acquired, because ReleaseMutex throws if this thread does
                    // not own the mutex.
                    if (lockWasAcquired) mutex.ReleaseMutex();
                }
            }
        }
    }
}
