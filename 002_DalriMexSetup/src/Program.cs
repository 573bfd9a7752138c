/*
 * Starts the setup window as a single instance: a named mutex keyed by the assembly name makes a
 * second launch return at once, and GC.KeepAlive holds the mutex until the form closes.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace DalriMexSetup
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool createdNew;
            Mutex appCheck = new Mutex(true, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, out createdNew);
            if (!createdNew)
                return;
            Application.Run(new frmSetup());
            GC.KeepAlive(appCheck);
        }
    }
}
