/*
 * Tests the TelviRo updater, which replaces app/DalriMex.exe with LastUpdate/DalriMex.exe. Each
 * test makes a folder whose app holds the old build from stubs/bin and whose LastUpdate holds the
 * served build. TelviRo runs with HOME set to that folder, so its log lands under .local/share
 * there. The tests check that log, the target's bytes, any Backup folder and whether the source
 * was used up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class TelviRoTests : ProcessTest
    {
        private readonly string folder = NewFolder();
        private readonly string app, target, source;
        /// <summary>
        /// Both builds are read at construction, so later checks compare bytes rather than trusting
        /// file names.
        /// </summary>
        private readonly byte[] old = File.ReadAllBytes(Path.Combine(Stubs, "DalriMex.exe"));
        private readonly byte[] served = File.ReadAllBytes(Path.Combine(Stubs, "served", "DalriMex.exe"));

        public TelviRoTests()
        {
            app = Path.Combine(folder, "app");
            target = Path.Combine(app, "DalriMex.exe");
            source = Path.Combine(folder, "LastUpdate", "DalriMex.exe");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllBytes(target, old);
            File.WriteAllBytes(source, served);
        }

        // As DalriMex runs it; the log is LocalApplicationData/DalriMex/Updater/Updater.log of the user.
        private string[] Update(string args)
        {
            // The exit code is ignored; the log alone decides each result.
            Run(Built("TelviRo.exe"), args, new Dictionary<string, string> { ["HOME"] = folder });
            return File.ReadAllLines(Path.Combine(folder, ".local", "share", "DalriMex", "Updater", "Updater.log"));
        }

        /// <summary>
        /// DalriMex.log in the app folder, or an empty string when it doesn't exist.
        /// </summary>
        private string Log => string.Concat(Directory.GetFiles(app, "DalriMex.log").Select(File.ReadAllText));

        [Fact]
        public void ReplacesDalriMexAfterItExitsAndStartsTheNewOne()
        {
            // DalriMex starts the updater and closes. Mono cannot wait for a process that is not its
            // own child (WaitForExit returns at once), so DalriMex has closed before TelviRo looks.
            var pid = Start(target);
            // The /proc entry must be gone before the updater runs, so the old file is no longer
            // in use.
            Kill(pid);
            Child.WaitFor(() => !Directory.Exists("/proc/" + pid));
            var log = Update("--pid " + pid + " --source " + source + " --target " + target);
            // The first 20 characters of the line are skipped before the START entry is compared.
            Assert.StartsWith("START: source=" + source + "; target=" + target + "; pid=" + pid, log[0].Substring(20));
            Assert.EndsWith("SUCCESS: updated and launched " + target, log[1]);
            Assert.Equal(served, File.ReadAllBytes(target));
            Assert.Equal(old, File.ReadAllBytes(Directory.GetFiles(Path.Combine(app, "Backup"), "DalriMex.exe", SearchOption.AllDirectories).Single()));
            Assert.False(File.Exists(source));
            // The newly launched build must log its version to DalriMex.log.
            Child.WaitFor(() => Log.Contains(" 2.0.0.0"), 20);
        }

        [Theory]
        [InlineData("")]
        [InlineData("--pid 0 --source {0} --target {1}")]
        [InlineData("--pid abc --source {0} --target {1}")]
        [InlineData("--pid 1 --target {1}")]
        public void MissingOrInvalidArgumentsAreSkipped(string args)
        {
            // The cases are no arguments, pid 0, a pid that is not a number and a missing
            // --source; each must be skipped with the app folder and source untouched.
            var log = Update(string.Format(args, source, target));
            Assert.EndsWith(" SKIPPED: Missing or invalid --pid, --source or --target.", log.Single());
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(app));
            Assert.Equal(served, File.ReadAllBytes(source));
        }

        [Theory]
        [InlineData("target", "Одоогийн DalriMex.exe олдсонгүй.")]
        [InlineData("source", "LastUpdate дотор шинэ DalriMex.exe олдсонгүй.")]
        [InlineData("pid", "DalriMex.exe 30 секундийн дотор хаагдсангүй.")]
        public void FailuresAreLoggedAndLeaveTheTargetAsItWas(string fault, string reason)
        {
            // The target or the source is deleted; in the pid case both stay and DalriMex is
            // started, so it is still running, while the others pass an unused pid 99999.
            if (fault != "pid") File.Delete(fault == "target" ? target : source);
            var pid = fault == "pid" ? Start(target) : 99999;
            var log = string.Join("\n", Update("--pid " + pid + " --source " + source + " --target " + target));
            Assert.Contains("FAILED: System.Exception: " + reason, log);
            Assert.Contains("ROLLBACK attempted. Original error: " + reason, log);
            // When the target was deleted, app has no exe; otherwise the old target must remain,
            // and no Backup folder may be left.
            Assert.Equal(fault == "target" ? new string[0] : new[] { target }, Directory.GetFiles(app, "*.exe"));
            Assert.True(fault == "target" || old.SequenceEqual(File.ReadAllBytes(target)));
            Assert.False(Directory.Exists(Path.Combine(app, "Backup")));
        }
    }
}
