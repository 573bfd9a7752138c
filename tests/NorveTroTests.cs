/*
 * Tests the NorveTro backup program end to end, against the SqlServerStandIn fixture. Each test
 * makes its own run folder holding a copy of the built NorveTro.exe, a local backup month folder
 * and a share month folder. Norve writes a config into the run folder, runs the copy through
 * Helpers.Run and returns its exit code and output. The test then checks that output, the agent
 * log and which files remain in each folder. xunit starts the fixture once for the class and
 * shares its port with every test, but it builds a new NorveTroTests instance for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// Starts SqlServer.exe from stubs/bin on a new data folder; disposing it kills the process
    /// after the class's last test.
    /// </summary>
    public sealed class SqlServerStandIn : Server
    {
        public SqlServerStandIn() : base("SqlServer.exe", Data()) { }

        private static string Data()
        {
            var data = NewFolder();
            // The file is a new Guid's 16 bytes followed by 100000 zero bytes, 100016 bytes in
            // all, so no two runs write the same content.
            File.WriteAllBytes(Path.Combine(data, "DalriMex.mdf"), Guid.NewGuid().ToByteArray().Concat(new byte[100000]).ToArray());
            return data;
        }
    }

    public class NorveTroTests : IClassFixture<SqlServerStandIn>
    {
        /// <summary>
        /// Field initialisers run for each test, because xunit builds a new instance for each one,
        /// so no two tests share this folder.
        /// </summary>
        private readonly string run = NewFolder();
        private readonly int port;
        /// <summary>
        /// The current year and month as two folder levels, so the local and share folders are the
        /// month folders under STORE01.
        /// </summary>
        private readonly string month = DateTime.Now.ToString("yyyy" + Path.DirectorySeparatorChar + "MM");
        private readonly string local, share;

        public NorveTroTests(SqlServerStandIn server)
        {
            port = server.Port;
            File.Copy(Built("NorveTro.exe"), Path.Combine(run, "NorveTro.exe"));
            local = Path.Combine(run, "backup", "STORE01", month);
            // On Linux a backslash is an ordinary file name character, so this is a single folder
            // named \\fileserver\backup inside the run folder; Run makes the run folder the
            // working directory, and the share checks in these tests look here.
            share = Path.Combine(run, @"\\fileserver\backup", "STORE01", month);
            Directory.CreateDirectory(local);
            Directory.CreateDirectory(share);
        }

        // Runs the built NorveTro.exe in its run folder with the run's config (stubs/NorveTro.exe.config)
        // pointed at the stand-in; a setting given as null is left out.
        private (int Code, string Output) Norve(string args, params string[] settings)
        {
            // The template is reloaded on each call, so settings changed by an earlier call in the
            // same test don't carry over.
            var config = XDocument.Load(Path.Combine(Root, "stubs", "NorveTro.exe.config"));
            // SqlServer takes the form host,port, here the fixture's port; a zero retry delay
            // keeps the retry tests from waiting between attempts.
            var values = new Dictionary<string, string> { ["SqlServer"] = "127.0.0.1," + port, ["CopyRetryDelaySeconds"] = "0" };
            // Settings come as key/value pairs that override the defaults; for example
            // ("CopyRetryCount", "2") sets one key, and an odd count throws on settings[i + 1].
            for (var i = 0; i < settings.Length; i += 2) values[settings[i]] = settings[i + 1];
            // The add elements are listed first because removing one while Descendants is still
            // being enumerated would break the loop; only keys already in the template change, and
            // other keys are ignored rather than added.
            foreach (var add in config.Descendants("add").ToList())
                if (values.TryGetValue((string)add.Attribute("key"), out var value))
                    if (value == null) add.Remove(); else add.SetAttributeValue("value", value);
            config.Save(Path.Combine(run, "NorveTro.exe.config"));
            File.WriteAllText(Path.Combine(run, "ntlm-user"), "WORKGROUP:shop:shop\n");
            return Run(Path.Combine(run, "NorveTro.exe"), args, new Dictionary<string, string> { ["NTLM_USER_FILE"] = Path.Combine(run, "ntlm-user") });
        }

        /// <summary>
        /// Writes a local backup whose content is its own name, with an optional .verified marker
        /// and an optional share copy holding the given text; both get a write time the given
        /// number of days back, and the local path is returned.
        /// </summary>
        private string Backup(string name, bool verified, int age = 0, string shared = null)
        {
            var path = Path.Combine(local, name);
            File.WriteAllText(path, name);
            if (verified) File.WriteAllText(path + ".verified", "");
            if (shared != null) File.WriteAllText(Path.Combine(share, name), shared);
            // Where(File.Exists) drops the share path when no share copy was written.
            foreach (var file in new[] { path, Path.Combine(share, name) }.Where(File.Exists))
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-age));
            return path;
        }

        /// <summary>
        /// Sorted, so assertions can compare whole arrays in a fixed order.
        /// </summary>
        private static string[] Names(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Theory]
        [InlineData("--run")]
        [InlineData("")]
        public void RunBacksUpVerifiesCopiesAndCleansUp(string mode)
        {
            // An 8-day-old verified backup with a matching share copy: the local file must be
            // removed by retention, while the share copy must stay.
            var expired = Backup("DalriMex_old.bak", true, 8, "DalriMex_old.bak");
            // A 31-day-old share file with no local twin, which network retention must remove.
            File.WriteAllText(Path.Combine(share, "DalriMex_older.bak"), "");
            File.SetLastWriteTime(Path.Combine(share, "DalriMex_older.bak"), DateTime.Now.AddDays(-31));
            var (code, output) = Norve(mode);
            Assert.Equal(0, code);
            // Single also proves that no other DalriMex_*.bak remains, since the old one must be
            // gone.
            var made = Directory.GetFiles(local, "DalriMex_*.bak").Single();
            Assert.True(File.Exists(made + ".verified"));
            Assert.Equal(File.ReadAllBytes(made), File.ReadAllBytes(Path.Combine(share, Path.GetFileName(made))));
            Assert.Equal(new[] { Path.GetFileName(made), "DalriMex_old.bak" }, Names(share));
            Assert.False(File.Exists(expired));
            // Each step is looked for in the output and the log together, so it may appear in
            // either one.
            var log = File.ReadAllText(Path.Combine(run, "backup", "logs", "agent-" + DateTime.Now.ToString("yyyy-MM") + ".log"));
            foreach (var step in new[] { "[BACKUP_START] " + made, "[LOCAL_SUCCESS] " + made + " (VERIFYONLY passed)", "[NETWORK_SUCCESS]", "[LOCAL_RETENTION] " + expired, "[NETWORK_RETENTION]" })
                Assert.Contains(step, output + log);
        }

        [Fact]
        public void EnsureTodayMakesABackupOnlyWhenTodayHasNone()
        {
            // The first run must make today's backup; the second run must keep the same file list
            // and start no backup.
            Assert.Contains("[BACKUP_START]", Norve("--ensure-today").Output);
            var made = Names(local);
            var (code, output) = Norve("--ensure-today");
            Assert.Equal(0, code);
            Assert.Contains("[TODAY_BACKUP_EXISTS]", output);
            Assert.DoesNotContain("[BACKUP_START]", output);
            Assert.Equal(made, Names(local));
        }

        [Fact]
        public void CopyOnlyCopiesVerifiedBackupsAndNeverOverwritesADifferentCopy()
        {
            // a.bak is verified, b.bak is not, and c.bak is verified and 8 days old but its share
            // copy differs; only a.bak may be copied, and c.bak must keep both copies.
            Backup("a.bak", true);
            Backup("b.bak", false);
            Backup("c.bak", true, 8, "another c");
            // With two attempts, the retry message for c.bak must read attempt 2/2, and the run
            // must end with code 4.
            var (code, output) = Norve("--copy-only", "CopyRetryCount", "2");
            Assert.Equal(4, code);
            Assert.DoesNotContain("[BACKUP_START]", output);
            Assert.Equal(new[] { "a.bak", "c.bak" }, Names(share));
            Assert.Equal("another c", File.ReadAllText(Path.Combine(share, "c.bak")));
            Assert.Contains("[COPY_RETRY] attempt 2/2: Destination exists with different contents", output);
            Assert.Contains("[COPY_PENDING] " + Path.Combine(local, "c.bak"), output);
            // Unlike the expired file in the run test, c.bak is kept locally, because its copy is
            // still pending.
            Assert.True(File.Exists(Path.Combine(local, "c.bak")));
        }

        [Fact]
        public void NetworkRetentionAlwaysKeepsOneBackup()
        {
            // Both share files are 40 days old, older than the 31-day file that retention removes
            // elsewhere, so only the keep-one rule can leave one of them.
            foreach (var name in new[] { "x.bak", "y.bak" })
            {
                File.WriteAllText(Path.Combine(share, name), name);
                File.SetLastWriteTime(Path.Combine(share, name), DateTime.Now.AddDays(-40));
            }
            Assert.Equal(0, Norve("--copy-only").Code);
            Assert.Single(Names(share));
        }

        [Theory]
        [InlineData("true", 0, "[NETWORK_TEST_OK]")]
        [InlineData("false", 4, "[NETWORK_TEST_FAILED] EnableNetworkCopy must be true.")]
        [InlineData("unwritable", 4, "[NETWORK_TEST_FAILED]")]
        public void TestNetworkWritesReadsAndDeletesOnTheShare(string copy, int exit, string logged)
        {
            var store = Path.Combine(run, @"\\fileserver\backup", "STORE01");
            // The STORE01 folder becomes a plain file, so nothing can be created beneath it.
            if (copy == "unwritable") { Directory.Delete(store, true); File.WriteAllText(store, ""); }
            var (code, output) = Norve("--test-network", "EnableNetworkCopy", copy == "false" ? "false" : "true");
            Assert.Equal(exit, code);
            Assert.Contains(logged, output);
            // In the other two cases, the test must leave no file behind in STORE01.
            Assert.True(copy == "unwritable" || Directory.GetFiles(store).Length == 0);
        }

        [Theory]
        [InlineData("--bogus")]
        [InlineData("--run --copy-only")]
        public void OtherArgumentsPrintTheUsage(string args)
        {
            // An unknown flag and two modes at once are both rejected with code 2 and only the
            // usage line.
            var (code, output) = Norve(args);
            Assert.Equal(2, code);
            Assert.Equal("Usage: NorveTro.exe [--run | --ensure-today | --copy-only | --test-network]", output.Trim());
        }

        [Fact]
        public void AnotherInstanceHoldingTheLockExits3()
        {
            // A named mutex is seen within one process only under Mono, so both run in this one.
            var main = Assembly.LoadFrom(Built("NorveTro.exe")).GetType("NorveTro.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // held tells the test that the thread owns the mutex; done keeps that thread holding
            // it until Main has returned.
            using (var held = new ManualResetEvent(false))
            using (var done = new ManualResetEvent(false))
            {
                // The mutex is released on the thread that acquired it, as Mutex requires, which
                // is why the thread waits on done before releasing.
                new Thread(() => { using (var m = new Mutex(true, @"Local\MajorSoft_NorveTro")) { held.Set(); done.WaitOne(); m.ReleaseMutex(); } }).Start();
                held.WaitOne();
                // Main is non-public and static, so it is called by reflection with the argument
                // array wrapped in an object[]; it must return 3 while the other thread holds the
                // lock.
                Assert.Equal(3, main.Invoke(null, new object[] { new[] { "--run" } }));
                done.Set();
            }
        }

        [Theory]
        [InlineData("Database", null, "Missing setting: Database")]
        [InlineData("CopyRetryCount", "0", "Invalid setting: CopyRetryCount")]
        [InlineData("NetworkRoot", "/srv/backup", @"NetworkRoot must be a UNC path (\\server\share).")]
        public void ASettingMissingOrOutOfRangeExits1(string key, string value, string error)
        {
            // A null value removes the key from the config, which is how the Database case
            // produces a missing setting.
            var (code, output) = Norve("--run", key, value);
            Assert.Equal(1, code);
            Assert.Contains("ERROR: System.Configuration.ConfigurationErrorsException: " + error, output);
        }

        [Fact]
        public void AnUnknownDatabaseFailsTheBackupYetCopyAndCleanupRun()
        {
            // A verified earlier backup, so that the copy step has work even when the new backup
            // fails.
            var pending = Backup("DalriMex_earlier.bak", true);
            var (code, output) = Norve("--run", "Database", "Nowhere");
            Assert.Equal(1, code);
            Assert.Contains("[BACKUP_FAILED] System.Data.SqlClient.SqlException (0x80131904): Database 'Nowhere' does not exist.", output);
            Assert.Contains("[NETWORK_SUCCESS]", output);
            Assert.True(File.Exists(Path.Combine(share, Path.GetFileName(pending))));
        }
    }
}
