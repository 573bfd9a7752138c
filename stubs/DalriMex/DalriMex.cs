// Stand-in for DalriMex.exe, the suite's main application, which is not in this repository.
// Started, it runs under its own name (../Runtime.cs), records its path and version in DalriMex.log
// beside itself and shows its version in a small window until that is closed. DalriMex.csproj
// builds 1.0.0 for the SetupFiles kit, ../Served builds 2.0.0 for the download server.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DalriMex
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var exe = Assembly.GetExecutingAssembly();
            Runtime.RunUnderOwnName(exe.Location, args);
            var version = exe.GetName().Version.ToString();
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe.Location), "DalriMex.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " START " + exe.Location + " " + version + Environment.NewLine);
            var title = "DalriMex " + version;
            Application.Run(new Form { Text = title, Width = 320, Height = 120, Controls = { new Label { Text = title, Dock = DockStyle.Fill } } });
        }
    }
}
