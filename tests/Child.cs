using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The setups take their folder from their process's program file (Application.StartupPath, the
    /// application base), so a body runs in Tests.exe copied into the folder the setup is to see as its own.
    /// </summary>
    internal static class Child
    {
        internal static string Run(string folder, string body, IDictionary<string, string> env, string[] args, string user = null)
        {
            var program = Path.Combine(folder, "Tests.exe");
            File.Copy(Helpers.Built("Tests.exe"), program, true);
            env = new Dictionary<string, string>(env) { ["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory, ["MONO_IOMAP"] = "all" };
            var (code, output) = Helpers.Run(program, body + string.Concat(args.Select(a => " \"" + a + "\"")), env, user);
            Assert.True(code == 0, output);
            return output;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            var dot = args[0].LastIndexOf('.');
            var body = typeof(Child).Assembly.GetType("Tests." + args[0].Substring(0, dot))
                .GetMethod(args[0].Substring(dot + 1), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try { body.Invoke(null, args.Skip(1).ToArray<object>()); }
            catch (TargetInvocationException ex) { Console.WriteLine(ex.InnerException); return 1; }
            return 0;
        }

        /// <summary>The texts of the message boxes that Answer closed.</summary>
        internal static readonly List<string> Dialogs = new List<string>();

        /// <summary>Closes each message box as it opens, keeping its text in Dialogs.</summary>
        internal static void Answer()
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Dialogs.Add(Get<string>(box, "msgbox_text"));
                    box.Close();
                }
            };
            timer.Start();
        }

        /// <summary>Lets the form's events run until the condition holds.</summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Condition not met in " + seconds + " s.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        internal static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        internal static void Click(object form, string button) => Get<Button>(form, button).PerformClick();
    }
}
