/*
 * Tests the OfflineSetup wizard form, each test with its own folder that holds a SetupFiles kit
 * copied from the built one and a target folder beside it. Each test hands Child.Run the folder,
 * the name of one static body method, its arguments and the environment. The body drives a
 * SetupWizard through Child's Click and Get, which reach its controls and private fields by name,
 * and writes what it found with Console.WriteLine. The test then searches the text Child.Run
 * returns and checks the files on disk. TMPDIR and MONO_REGISTRY_PATH point into the test's
 * folder, so the setup log and any registry writes stay there. ProcessTest ends programs the tests
 * start, and new processes with its names, when each test is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfflineSetup;
using Xunit;
using static Tests.Child;
using static Tests.Helpers;

namespace Tests
{
    public class OfflineSetupTests : ProcessTest
    {
        /// <summary>
        /// The first three entries are programs and the last is the config; Take(3) and Skip(1)
        /// below depend on this order.
        /// </summary>
        private static readonly string[] Core = { "DalriMex.exe", "TelviRo.exe", "NorveTro.exe", "NorveTro.exe.config" };
        private readonly string folder = NewFolder();
        private readonly string kit, target;
        private readonly Dictionary<string, string> env;

        public OfflineSetupTests()
        {
            kit = Path.Combine(folder, "SetupFiles");
            target = Path.Combine(folder, "MajorSoft");
            Directory.CreateDirectory(kit);
            // The pattern *.exe* also takes NorveTro.exe.config.
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "001_OfflineSetup", "bin", "SetupFiles"), "*.exe*"))
                File.Copy(file, Path.Combine(kit, Path.GetFileName(file)));
            env = new Dictionary<string, string>
            {
                ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(folder, "tmp")).FullName,
                ["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry")
            };
        }

        // The wizard runs from the folder that holds the kit, as OfflineSetup.exe beside SetupFiles.
        private string Wizard(string body, params string[] args) => Child.Run(folder, "OfflineSetupTests." + body, env, args);

        /// <summary>
        /// Answer() is called before every wizard is made, and the form is shown so its controls
        /// can be clicked.
        /// </summary>
        private static SetupWizard Open()
        {
            Answer();
            var wizard = new SetupWizard();
            wizard.Show();
            return wizard;
        }

        /// <summary>
        /// Reads the wizard's private step field, the page index from 0 at the start to 4 once the
        /// install is done.
        /// </summary>
        private static int Step(SetupWizard wizard) => Get<int>(wizard, "step");

        /// <summary>
        /// Back on the first page stays on it, and back after next returns to it; three nexts reach
        /// the three titled pages, and the fourth starts the install. While it runs, back and
        /// closing are refused with one dialog and the form stays open; on the last page back stays
        /// put and next closes. A second wizard closes at once on cancel.
        /// </summary>
        private static void PagesBody(string target)
        {
            var wizard = Open();
            Click(wizard, "back");
            Assert.Equal(0, Step(wizard));
            Click(wizard, "next");
            Click(wizard, "back");
            Assert.Equal(0, Step(wizard));
            Get<TextBox>(wizard, "target").Text = target;
            foreach (var title in new[] { "Суулгах хавтас", "Бүрэлдэхүүн сонгох", "Суулгалт" })
            {
                Click(wizard, "next");
                Assert.Equal(title, Get<Label>(wizard, "headline").Text);
            }
            Click(wizard, "next");
            Click(wizard, "back");
            // The install is still running, so back left it on step 3.
            Assert.Equal(3, Step(wizard));
            wizard.Close();
            Assert.Equal(new[] { "Суулгалт явагдаж байна. Дууссаны дараа хаана уу." }, Dialogs);
            Assert.False(wizard.IsDisposed);
            WaitFor(() => Step(wizard) == 4);
            Click(wizard, "back");
            Assert.Equal("Дууслаа", Get<Label>(wizard, "headline").Text);
            Click(wizard, "next");
            Assert.True(wizard.IsDisposed);
            var other = Open();
            Click(other, "next");
            Click(other, "cancel");
            Assert.True(other.IsDisposed);
        }

        [Fact]
        public void NextBackAndCancelWalkThePages() => Wizard(nameof(PagesBody), target);

        private static void FolderBody()
        {
            var wizard = Open();
            Click(wizard, "next");
            // A blank path and a relative one must each raise exactly this dialog and keep step 1;
            // the list is cleared so the next check sees only its own dialog.
            foreach (var path in new[] { " ", "MajorSoft" })
            {
                Get<TextBox>(wizard, "target").Text = path;
                Click(wizard, "next");
                WaitFor(() => Dialogs.Count > 0);
                Assert.Equal("Бүрэн зам оруулна уу.", Dialogs.Last());
                Assert.Equal(1, Step(wizard));
                Dialogs.Clear();
            }
            // Each "." and ".." is resolved away, so the path given here must turn into
            // /opt/MajorSoft and move the wizard on to step 2.
            Get<TextBox>(wizard, "target").Text = "/opt/./MajorSoft/../MajorSoft";
            Click(wizard, "next");
            Assert.Equal(2, Step(wizard));
            Assert.Equal("/opt/MajorSoft", Get<TextBox>(wizard, "target").Text);
        }

        [Fact]
        public void OnlyAFullPathIsTakenAndItIsNormalised() => Wizard(nameof(FolderBody));

        // Walks to the install page with the chosen options, installs and reports the result page.
        private static void InstallBody(string target, string options)
        {
            var wizard = Open();
            Click(wizard, "next");
            Get<TextBox>(wizard, "target").Text = target;
            Click(wizard, "next");
            // options is searched by substring, so "posApi anyDesk" ticks two boxes and an empty
            // string ticks none.
            Get<CheckBox>(wizard, "sql").Checked = options.Contains("sql");
            Get<CheckBox>(wizard, "posApi").Checked = options.Contains("posApi");
            Get<CheckBox>(wizard, "anyDesk").Checked = options.Contains("anyDesk");
            Click(wizard, "next");
            // On the last page before the result, this next starts the install; the result page is
            // step 4.
            Click(wizard, "next");
            WaitFor(() => Step(wizard) == 4);
            var page = Get<Panel>(wizard, "content").Controls;
            // The progress value, the page's labels and the log are printed for the test to
            // search.
            Console.WriteLine("PROGRESS " + Get<ProgressBar>(wizard, "progress").Value);
            Console.WriteLine(string.Join("\n", page.OfType<Label>().Select(l => l.Text)));
            Console.WriteLine(Get<TextBox>(wizard, "log").Text);
            page.OfType<Button>().Single(b => b.Text == "Алдааг хуулах").PerformClick();
            // The copy button must put lastError on the clipboard; a null clipboard counts as
            // empty.
            Assert.Equal(Get<string>(wizard, "lastError"), Clipboard.GetText() ?? "");
        }

        private string Install(string options = "") => Wizard(nameof(InstallBody), target, options);

        [Fact]
        public void InstallCopiesTheKitIntoANewFolder()
        {
            var result = Install();
            Assert.Contains("PROGRESS 100", result);
            Assert.Contains("Файлуудыг хууллаа. Доорх дэлгэрэнгүй тайланг шалгана уу.", result);
            Assert.Contains("Суулгах үйлдэл дууслаа.", result);
            foreach (var file in Core) Assert.Equal(File.ReadAllBytes(Path.Combine(kit, file)), File.ReadAllBytes(Path.Combine(target, file)));
            foreach (var file in new[] { "DalriMexSetup.exe", "PosAPI_Setup.exe", "AnyDesk.exe" })
                Assert.True(File.Exists(Path.Combine(target, "Installers", file)));
            // Single: the install must write exactly one OfflineSetup_*.log into this test's
            // TMPDIR.
            var log = File.ReadAllText(Directory.GetFiles(env["TMPDIR"], "OfflineSetup_*.log").Single());
            Assert.Contains("Хууллаа: NorveTro.exe", log);
            Assert.Contains("Суулгах үйлдэл дууслаа.", log);
        }

        [Fact]
        public void InstallOverAnEarlierOneKeepsItsProgramsAndConfig()
        {
            Directory.CreateDirectory(target);
            // An earlier install whose files hold marked text, so kept and replaced files can be
            // told apart.
            foreach (var file in Core) File.WriteAllText(Path.Combine(target, file), "earlier " + file);
            Assert.Contains("Хуучин тохиргоог хадгалав: NorveTro.exe.config", Install());
            Assert.Equal("earlier NorveTro.exe.config", File.ReadAllText(Path.Combine(target, "NorveTro.exe.config")));
            foreach (var file in Core.Take(3))
            {
                // Each replaced program must survive as one name.previous.* file, while the kit's
                // build takes its name.
                Assert.Equal("earlier " + file, File.ReadAllText(Directory.GetFiles(target, file + ".previous.*").Single()));
                Assert.Equal(File.ReadAllBytes(Path.Combine(kit, file)), File.ReadAllBytes(Path.Combine(target, file)));
            }
        }

        [Fact]
        public void MissingKitFilesAreAllListedAndTheErrorCanBeCopied()
        {
            // Every core file but DalriMex.exe is removed; each must be listed with its searched
            // path, and no target folder may be made.
            foreach (var file in Core.Skip(1)) File.Delete(Path.Combine(kit, file));
            var result = Install();
            Assert.Contains("Суулгалт амжилтгүй боллоо.", result);
            foreach (var file in Core.Skip(1)) Assert.Contains(" - " + file + " (хайсан зам: " + Path.Combine(kit, file) + ")", result);
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void RunningDalriMexIsRefusedBeforeAnyCopy()
        {
            // Start waits until the program runs under its own name, so the check sees it running;
            // ProcessTest ends it afterwards.
            Start(Path.Combine(kit, "DalriMex.exe"));
            Assert.Contains("DalriMex.exe ажиллаж байна. Эхлээд хаана уу.", Install());
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void SqlServerExpressIsInstalledSilentlyBeforeTheCopy()
        {
            Assert.Contains("SQL Server Express суулгац дууслаа.", Install("sql"));
            Assert.Contains("SQLEXPR_x64_ENU /Q /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME=SQLEXPRESS", File.ReadAllText(Path.Combine(kit, "stand-ins.log")));
            Assert.True(File.Exists(Path.Combine(target, "DalriMex.exe")));
        }

        [Fact]
        public void SqlServerExpressIsRefusedToAUserWhoIsNotAnAdministrator()
        {
            // The body runs as nobody: the X authority file is copied so it can reach the display,
            // HOME is moved here, and the folder is made writable by everyone.
            File.Copy(Environment.GetEnvironmentVariable("XAUTHORITY"), env["XAUTHORITY"] = Path.Combine(folder, "Xauthority"));
            env["HOME"] = folder;
            Process.Start("chmod", "-R a+rwX " + folder).WaitForExit();
            var result = Child.Run(folder, "OfflineSetupTests." + nameof(InstallBody), env, new[] { target, "sql" }, "nobody");
            Assert.Contains("SQL суулгах бол OfflineSetup.exe-г Run as administrator гэж ажиллуулна уу.", result);
            // Neither the target nor the log exists, so the refusal came before any installer ran
            // or any file was copied.
            Assert.False(Directory.Exists(target) || File.Exists(Path.Combine(kit, "stand-ins.log")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChosenInstallersAreOpenedAfterTheCopy(bool anyDeskInKit)
        {
            // One chosen installer is missing from the kit; the copy must still finish and the
            // other must be opened.
            if (!anyDeskInKit) File.Delete(Path.Combine(kit, "AnyDesk.exe"));
            var result = Install("posApi anyDesk");
            Assert.Contains(anyDeskInKit ? "Суулгах үйлдэл дууслаа." : "Суулгац байхгүй", result);
            foreach (var file in Core) Assert.True(File.Exists(Path.Combine(target, file)));
            var opened = anyDeskInKit ? new[] { "PosAPI_Setup", "AnyDesk" } : new[] { "PosAPI_Setup" };
            // Installers open after the copy and may write to the log later, so the test waits for
            // every expected name.
            WaitFor(() => File.Exists(Path.Combine(kit, "stand-ins.log")) &&
                opened.All(File.ReadAllText(Path.Combine(kit, "stand-ins.log")).Contains), 20);
        }
    }
}
