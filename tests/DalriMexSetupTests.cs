/*
 * Drives the DalriMex setup form end to end in two processes: each test prepares a folder,
 * environment and running programs, then Child.Run executes the matching private static body of
 * this class inside a copy of Tests.exe placed in the setup folder, and the test finally checks
 * the files and logs that body left. The bodies open frmSetup with message boxes closed
 * automatically, fill its fields by reflection, press Start and wait on a file or the error label.
 * Downloads go through http_proxy to the FileServer that the class fixture shares, and the
 * registry and home are kept under the test's own folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalriMexSetup;
using Xunit;
using static Tests.Child;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// As the class fixture, xUnit creates this once for DalriMexSetupTests and passes it to each
    /// test's constructor, whose http_proxy points at its Port.
    /// </summary>
    public sealed class DownloadServer : Server
    {
        public DownloadServer() : base("FileServer.exe", Path.Combine(Helpers.Stubs, "served")) { }
    }

    public class DalriMexSetupTests : ProcessTest, IClassFixture<DownloadServer>
    {
        /// <summary>
        /// This log is shared across tests, so DalriMexOnlyIsDownloadedBackedUpAndPinned reads only
        /// the text past the length it had before the test ran.
        /// </summary>
        private static readonly string PowerShellLog = Path.Combine(Stubs, "stand-ins.log");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string folder = NewFolder();
        private readonly string setup;
        private readonly Dictionary<string, string> env;

        public DalriMexSetupTests(DownloadServer server)
        {
            setup = Path.Combine(folder, "setup");
            Directory.CreateDirectory(setup);
            // MONO_REGISTRY_PATH keeps registry writes inside this test's folder, so prerequisite
            // checks start from an empty registry; HOME decides where the Desktop shortcut goes.
            env = new Dictionary<string, string>
            {
                ["http_proxy"] = "http://127.0.0.1:" + server.Port,
                ["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry"),
                ["HOME"] = Path.Combine(folder, "home"),
                ["PATH"] = Path.Combine(Root, "stubs", "path") + ":" + Environment.GetEnvironmentVariable("PATH")
            };
        }

        /// <summary>
        /// Child.Run asserts exit code 0, so a failed assertion inside the body fails the test with
        /// the exception the body printed.
        /// </summary>
        private string InSetup(string body, params string[] args) => Child.Run(setup, "DalriMexSetupTests." + body, env, args);

        private static frmSetup Open()
        {
            // Answer starts before the form is shown, so message boxes raised while it loads are
            // closed too; the form counts as ready once it has filled the folder box.
            Answer();
            var form = new frmSetup();
            form.Show();
            WaitFor(() => Get<TextBox>(form, "txtDirectoryPath").Text != "");
            return form;
        }

        private static string Errors(frmSetup form) => form.lblError.Text;

        // Install into the chosen folder: Browse's result is put into the folder box.
        private static frmSetup Install(string target, bool onlyDalriMex, bool fullSetup)
        {
            var form = Open();
            Directory.CreateDirectory(target);
            Get<TextBox>(form, "txtDirectoryPath").Text = target;
            Get<CheckBox>(form, "isOnlyDalriMex").Checked = onlyDalriMex;
            Get<CheckBox>(form, "isFullSetup").Checked = fullSetup;
            Click(form, "btnStart");
            // Either outcome ends the wait: the backup copy of DalriMex.exe, or an error whose
            // text RefusedBody and UpdateBody check in full.
            WaitFor(() => File.Exists(Path.Combine(target, "Backup", "DalriMex.exe")) || Errors(form).Contains("ажиллаж"));
            return form;
        }

        private static void OpenBody()
        {
            var form = Open();
            Assert.EndsWith(" - " + DateTime.Now.Year, form.Text);
            Assert.Equal("Download and Install", Get<Button>(form, "btnStart").Text);
            Console.WriteLine("PROPOSED " + Get<TextBox>(form, "txtDirectoryPath").Text);
        }

        [Fact]
        public void OpensForANewInstallAndProposesAFolder()
        {
            // The body prints the proposed folder for this outer process to read; if that folder
            // is empty it is deleted so the test leaves nothing behind.
            var proposed = InSetup(nameof(OpenBody)).Split('\n').First(l => l.StartsWith("PROPOSED ")).Substring(9).Trim();
            Assert.EndsWith("MajorSoft", proposed);
            Assert.True(Directory.Exists(proposed));
            if (!Directory.EnumerateFileSystemEntries(proposed).Any()) Directory.Delete(proposed);
            Assert.True(Directory.Exists(Path.Combine(setup, "Backup")) && Directory.Exists(Path.Combine(setup, "LastUpdated")));
        }

        private static void InstallOnlyBody(string target)
        {
            var form = Install(target, true, false);
            Assert.Equal(100, form.progressBar1.Value);
            Assert.Equal("Татсан хувь : 100%.", form.lblPercent.Text);
        }

        [Fact]
        public void DalriMexOnlyIsDownloadedBackedUpAndPinned()
        {
            var target = Path.Combine(folder, "MajorSoft");
            // Only log text past this length belongs to this test.
            var before = File.Exists(PowerShellLog) ? File.ReadAllText(PowerShellLog).Length : 0;
            // Another setup that runs does not count as DalriMex.
            File.Copy(Path.Combine(Stubs, "DalriMex.exe"), Path.Combine(folder, "DalriMexSetup.exe"));
            Start(Path.Combine(folder, "DalriMexSetup.exe"));
            InSetup(nameof(InstallOnlyBody), target);
            var served = File.ReadAllBytes(Path.Combine(Stubs, "served", "DalriMex.exe"));
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(target, "DalriMex.exe")));
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(target, "Backup", "DalriMex.exe")));
            // Expected exactly as it appears in the setup's PowerShell commands: Desktop under
            // HOME, then a backslash and the file name.
            var shortcut = env["HOME"] + "/Desktop\\DalriMex.lnk";
            // The pin command may reach the log after the body has returned, so the test waits up
            // to 20 s for TaskbarPin.
            WaitFor(() => File.ReadAllText(PowerShellLog).Substring(before).Contains("TaskbarPin"), 20);
            var commands = File.ReadAllText(PowerShellLog).Substring(before);
            Assert.Contains("CreateShortcut('" + shortcut + "'); $s.TargetPath = '" + target + "\\DalriMex.exe'; $s.Save()", commands);
            Assert.Contains("ParseName('" + shortcut + "').InvokeVerb('Pin to Taskbar')", commands);
            Assert.Contains("(Get-Item '" + shortcut + "').Name).InvokeVerb('TaskbarPin')", commands);
        }

        private static void FullInstallBody(string target)
        {
            var form = Install(target, false, true);
            // The log is read after the first run, then Start is pressed again; an unchanged log
            // means the second run started no installer.
            var installers = File.ReadAllText(Path.Combine(target, "stand-ins.log"));
            Click(form, "btnStart");
            Assert.Equal(installers, File.ReadAllText(Path.Combine(target, "stand-ins.log")));
        }

        [Fact]
        public void FullSetupRunsEachMissingPrerequisiteOnceInOrder()
        {
            var target = Path.Combine(folder, "MajorSoft");
            InSetup(nameof(FullInstallBody), target);
            // Each log line is date, time, name and arguments, so field 2 is the program name;
            // PosService appears because PosAPI_Setup starts it.
            var started = File.ReadAllLines(Path.Combine(target, "stand-ins.log")).Select(l => l.Split(' ')[2]);
            Assert.Equal(new[] { "SQLEXPR_x86_ENU_2014", "dotNetx45", "PosAPI_Setup", "PosService" }, started);
            Assert.True(File.Exists(Path.Combine(target, "Backup", "DalriMex.exe")));
        }

        private static void SkipBody(string target)
        {
            // A Release above the 378389 that the dotNetx45 branch of StandIn writes marks .NET as
            // present before the setup looks.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                key.SetValue("Release", 461808, Microsoft.Win32.RegistryValueKind.DWord);
            Install(target, false, false);
        }

        [Fact]
        public void InstalledPrerequisitesAreSkipped()
        {
            var target = Path.Combine(folder, "MajorSoft");
            var service = Path.Combine(folder, "PosService.exe");
            File.Copy(Path.Combine(Stubs, "StandIn.exe"), service);
            Start(service);
            InSetup(nameof(SkipBody), target);
            Assert.Equal(new[] { "Backup", "DalriMex.exe", "PosAPI_Setup.exe" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).OrderBy(n => n));
        }

        private static void RefusedBody(string target)
        {
            var form = Install(target, true, false);
            Assert.Contains("Програм ажиллаж байгааг гаргана уу.", Errors(form));
        }

        [Fact]
        public void InstallIsRefusedWhileDalriMexRuns()
        {
            var target = Path.Combine(folder, "MajorSoft");
            Start(Path.Combine(Stubs, "DalriMex.exe"));
            InSetup(nameof(RefusedBody), target);
            // The setup refuses before writing anything while DalriMex.exe runs, so the target
            // stays empty.
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }

        private static void UpdateBody(string pid)
        {
            // DalriMex.exe already lies in the setup folder, so the form opens in update mode; the
            // first Start is refused while that process runs, and the retry goes through only
            // after it is gone.
            var form = Open();
            Assert.Equal("Шинэчлэлт эхлүүлэх", Get<Button>(form, "btnStart").Text);
            Assert.False(Get<Button>(form, "btnBrowse").Visible || Get<CheckBox>(form, "isFullSetup").Visible);
            Click(form, "btnStart");
            Assert.Contains("Програм ажиллаж байгааг гаргана уу.", Errors(form));
            Assert.True(Get<Button>(form, "btnStart").Visible);
            Assert.Equal("Шинэчлэлт дахин оролдох", Get<Button>(form, "btnStart").Text);
            Kill(int.Parse(pid));
            // Waiting for the pid to leave the process list keeps the retry from still seeing the
            // killed program.
            WaitFor(() => Process.GetProcesses().All(p => p.Id != int.Parse(pid)), 20);
            Click(form, "btnStart");
            WaitFor(() => form.IsDisposed);
        }

        [Fact]
        public void UpdateWaitsForDalriMexThenReplacesAndStartsIt()
        {
            var current = Path.Combine(setup, "DalriMex.exe");
            File.Copy(Path.Combine(Stubs, "DalriMex.exe"), current);
            var running = Start(current);
            InSetup(nameof(UpdateBody), running.ToString());
            WaitFor(() => File.ReadAllText(Path.Combine(setup, "DalriMex.log")).Contains(" 2.0.0.0"), 20);
            var served = File.ReadAllBytes(Path.Combine(Stubs, "served", "DalriMex.exe"));
            Assert.Equal(served, File.ReadAllBytes(current));
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(setup, "LastUpdated", "DalriMex.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "DalriMex.exe")), File.ReadAllBytes(Path.Combine(setup, "Backup", "DalriMex.exe")));
        }

        private static void RegistryBody()
        {
            // Names are matched without regard to case: written as SERVER, read back as server.
            frmSetup.RegisterLocalMachine.Set("SERVER", "shop-pc");
            Assert.Equal("shop-pc", frmSetup.RegisterLocalMachine.Read("server"));
            frmSetup.RegisterLocalMachine.Delete("SERVER");
            Assert.Null(frmSetup.RegisterLocalMachine.Read("SERVER"));
        }

        [Fact]
        public void RegistryValuesAreSetReadAndDeleted()
        {
            InSetup(nameof(RegistryBody));
        }
    }
}
