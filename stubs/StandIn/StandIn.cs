// Stand-in for the outside Windows programs that the setups start: the SQL Server Express setups
// (SQLEXPR_x86_ENU_2014.exe, SQLEXPR_x64_ENU.exe), the .NET 4.5 setup (dotNetx45.exe), the PosAPI
// setup (PosAPI_Setup.exe) and the PosService it installs, the AnyDesk installer (AnyDesk.exe) and
// powershell.exe. One program, copied under each of these names; it acts by the name it runs as and
// records each start (name and command line) in stand-ins.log beside itself. PosService runs under
// its own name (../Runtime.cs).
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StandIn
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            var name = Path.GetFileNameWithoutExtension(exe);
            var folder = Path.GetDirectoryName(exe);
            if (name == "PosService") Runtime.RunUnderOwnName(exe, args);
            var log = Path.Combine(folder, "stand-ins.log");
            // Programs started at once (PinToTaskbar starts two) take turns: one at a time makes the lock file.
            for (var i = 0; i < 100; i++)
            {
                try { using (new FileStream(log + ".lock", FileMode.CreateNew)) break; }
                catch (IOException) { Thread.Sleep(50); }
            }
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + name + " " + string.Join(" ", args) + Environment.NewLine);
            File.Delete(log + ".lock");
            switch (name)
            {
                case "SQLEXPR_x86_ENU_2014":
                case "SQLEXPR_x64_ENU":
                    using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\120\Tools\ClientSetup"))
                        key.SetValue("Version", "12.0.2000.8");
                    break;
                case "dotNetx45":
                    using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                        key.SetValue("Release", 378389, RegistryValueKind.DWord);
                    break;
                case "PosAPI_Setup":
                    var service = Path.Combine(folder, "PosService.exe");
                    File.Copy(exe, service, true);
                    // The setup ends once the service runs under its own name.
                    using (var started = Process.Start(service))
                        for (var i = 0; i < 100 && File.ReadAllText("/proc/" + started.Id + "/comm").Trim() != "PosService"; i++)
                            Thread.Sleep(100);
                    break;
                case "PosService":
                    Thread.Sleep(Timeout.Infinite);
                    break;
                case "AnyDesk":
                    Application.Run(new Form { Text = "AnyDesk setup (stand-in)", Width = 320, Height = 120 });
                    break;
            }
            return 0;
        }
    }
}
