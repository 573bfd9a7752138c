// Part of the stand-ins DalriMex/ and StandIn/ (compiled into both). Windows lists a running program
// by its .exe; Mono lists every other managed program by the file its process runs, the runtime
// mono-sgen. The setups look for DalriMex and PosService by name, so such a stand-in starts again, in
// the same process, on a copy of the runtime (in the temp folder) that bears its own file's name.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class Runtime
{
    [DllImport("libc")]
    private static extern int readlink(string path, byte[] buffer, int size);

    [DllImport("libc")]
    private static extern int execv(string path, string[] argv);

    [DllImport("libc")]
    private static extern int chmod(string path, int mode);

    internal static void RunUnderOwnName(string exe, string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(exe);
        var buffer = new byte[4096];
        var runtime = Encoding.UTF8.GetString(buffer, 0, Math.Max(0, readlink("/proc/self/exe", buffer, buffer.Length)));
        if (runtime == "" || Path.GetFileName(runtime) == name) return;
        var copy = Path.Combine(Path.GetTempPath(), "stand-in-runtime", name);
        if (!File.Exists(copy))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            var temp = copy + "." + Guid.NewGuid().ToString("N");
            File.Copy(runtime, temp);
            chmod(temp, Convert.ToInt32("755", 8));
            try { File.Move(temp, copy); } catch (IOException) { File.Delete(temp); }
        }
        var argv = new string[args.Length + 3];
        argv[0] = name;
        argv[1] = exe;
        args.CopyTo(argv, 2);
        execv(copy, argv);
    }
}
