/*
 * Entry point that enables visual styles and runs the setup wizard form until it closes.
 */
using System;
using System.Windows.Forms;

namespace OfflineSetup
{
    internal static class Program
    {
        [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupWizard()); }
    }
}
