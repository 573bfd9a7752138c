using System;
using System.IO;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class TelviRoTests
    {
        private static readonly string Log = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalriMex", "Updater", "Updater.log");

        private static string NewLogLines(Action run)
        {
            var before = File.Exists(Log) ? File.ReadAllText(Log).Length : 0;
            run();
            return File.ReadAllText(Log).Substring(before);
        }

        [Fact]
        public void NoArgumentsIsSkippedAndChangesNothing()
        {
            var app = NewFolder();
            var target = Path.Combine(app, "DalriMex.exe");
            File.WriteAllText(target, "old");
            var lines = NewLogLines(() => Run(Built("TelviRo.exe"), ""));
            Assert.Contains("SKIPPED: Missing or invalid --pid, --source or --target.", lines);
            Assert.Single(lines.Trim().Split('\n'));
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(app));
        }
    }
}
