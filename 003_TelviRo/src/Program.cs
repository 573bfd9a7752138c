/*
 * Replaces an installed executable with a new copy once the running instance has exited, then
 * starts the new copy. Main parses the arguments and waits for the given process id to end. It
 * then copies the current target into a timestamped Backup folder, stages the source as a ".new"
 * file beside the target, swaps that file in and launches it. Each copy is checked for existence
 * and byte length before the next step runs. Any exception goes to a single rollback path, which
 * deletes the staged file, restores a completed backup and relaunches it; results are written to a
 * per-user log file instead of being shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TelviRo
{
    internal class Program
    {
        /// <summary>
        /// Flag values for the MessageBox type argument; the button flag is zero, so passing only
        /// an icon flag gives a single OK button.
        /// </summary>
        private const uint MB_OK = 0x00000000;
        private const uint MB_ICONINFORMATION = 0x00000040;
        private const uint MB_ICONERROR = 0x00000010;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        private static void Main(string[] args)
        {
            // These paths are declared outside the try so the catch block can tell how far the
            // update got; an empty string means that stage was never reached.
            string backupFile = "";
            string currentTargetFile = "";
            string tempFile = "";

            try
            {
                UpdateArguments updateArgs = ParseArguments(args);

                // Missing arguments end the run after one log line, before any file is touched or
                // any rollback is tried.
                if (!updateArgs.IsValid)
                {
                    WriteLog("SKIPPED: Missing or invalid --pid, --source or --target.");
                    return;
                }

                currentTargetFile = updateArgs.TargetFile;

                WriteLog("START: source=" + updateArgs.SourceFile +
                         "; target=" + currentTargetFile +
                         "; pid=" + updateArgs.ProcessId);

                // 1. DalriMex хаагдахыг хүлээнэ.
                WaitForProcessExit(updateArgs.ProcessId, 30000);

                // 2. Files байгаа эсэхийг шалгана.
                if (!File.Exists(updateArgs.TargetFile))
                {
                    // Thrown before any backup exists, so the catch only logs and has nothing to
                    // restore.
                    throw new Exception("Одоогийн DalriMex.exe олдсонгүй.\r\n\r\n" +
                                        updateArgs.TargetFile);
                }

                if (!File.Exists(updateArgs.SourceFile))
                {
                    throw new Exception("LastUpdate дотор шинэ DalriMex.exe олдсонгүй.\r\n\r\n" +
                                        updateArgs.SourceFile);
                }

                // 3. Backup хавтас.
                string appFolder = Path.GetDirectoryName(updateArgs.TargetFile);

                // A bare file name with no folder gives an empty string here, and a root path
                // gives null.
                if (string.IsNullOrEmpty(appFolder))
                {
                    throw new Exception("DalriMex байрлаж байгаа хавтсыг тодорхойлж чадсангүй.");
                }

                string backupRoot = Path.Combine(appFolder, "Backup");

                if (!Directory.Exists(backupRoot))
                {
                    Directory.CreateDirectory(backupRoot);
                }

                // The stamp has the form yyyyMMdd_HHmmss in local time, so two runs within the
                // same second share one folder.
                string backupFolder = Path.Combine(backupRoot,
                    DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                Directory.CreateDirectory(backupFolder);

                string backupCopy = Path.Combine(backupFolder, "DalriMex.exe");

                // Overwrite is true so that a reused folder does not make the copy fail.
                File.Copy(updateArgs.TargetFile, backupCopy, true);

                if (!File.Exists(backupCopy))
                {
                    throw new Exception("Backup файл үүссэнгүй.");
                }

                FileInfo originalInfo = new FileInfo(updateArgs.TargetFile);
                FileInfo backupInfo = new FileInfo(backupCopy);

                // Byte length is the only completeness check; the file contents are never
                // compared.
                if (originalInfo.Length != backupInfo.Length)
                {
                    throw new Exception("Backup файл бүрэн хуулагдсангүй.");
                }

                // Only a complete backup may be restored over the target.
                backupFile = backupCopy;

                // 4. LastUpdate дотор шууд хавтас солохгүй.
                // Эхлээд DalriMex.exe.new файл үүсгээд байрнаас нь шалгана.
                tempFile = updateArgs.TargetFile + ".new";

                // A leftover .new file from an earlier failed run is removed so that the staged
                // file comes only from this run.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                File.Copy(updateArgs.SourceFile, tempFile, true);

                if (!File.Exists(tempFile))
                {
                    throw new Exception("Шинэ DalriMex.exe temporary файл үүссэнгүй.");
                }

                FileInfo sourceInfo = new FileInfo(updateArgs.SourceFile);
                FileInfo tempInfo = new FileInfo(tempFile);

                if (sourceInfo.Length != tempInfo.Length)
                {
                    throw new Exception("Шинэ DalriMex.exe бүрэн хуулагдсангүй.");
                }

                // 5. Хуучин DalriMex.exe-г солино.
                File.Delete(updateArgs.TargetFile);
                // The target is deleted first because this File.Move overload throws if the
                // destination exists; between the two calls no target exists, and a failure here
                // is repaired by the rollback restoring the backup.
                File.Move(tempFile, updateArgs.TargetFile);

                if (!File.Exists(updateArgs.TargetFile))
                {
                    throw new Exception("Шинэ DalriMex.exe үндсэн хавтсанд үүссэнгүй.");
                }

                // 6. Шалгана.
                FileInfo finalInfo = new FileInfo(updateArgs.TargetFile);

                // Compares with the source length that was read before the move.
                if (finalInfo.Length != sourceInfo.Length)
                {
                    throw new Exception("Шинэ DalriMex.exe-ийн хэмжээ зөрүүтэй байна.");
                }

                // 7. Амжилттай бол LastUpdate файлыг цэвэрлэнэ.
                try
                {
                    // A cleanup failure is ignored because the new file is already in place.
                    if (File.Exists(updateArgs.SourceFile))
                    {
                        File.Delete(updateArgs.SourceFile);
                    }
                }
                catch
                {
                }

                // 8. Шинэ DalriMex-оо асаана.
                StartApplication(updateArgs.TargetFile);

                // Reached only if StartApplication returned; if the launch throws, the catch rolls
                // back over the newly installed file.
                WriteLog("SUCCESS: updated and launched " + updateArgs.TargetFile);
            }
            catch (Exception ex)
            {
                // ex.ToString includes the stack trace, while the closing line below logs only the
                // message.
                WriteLog("FAILED: " + ex.ToString());

                // Rollback.
                try
                {
                    // After a successful move the staged file no longer exists, so this removes
                    // only a partly staged copy.
                    if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }

                    // backupFile is set only after the backup passed its length check, so failures
                    // before that point restore nothing and leave the target untouched.
                    if (!string.IsNullOrEmpty(backupFile) && File.Exists(backupFile))
                    {
                        // Backup-г анхаар байрлалруу нь буцаана.
                        if (!string.IsNullOrEmpty(currentTargetFile) && File.Exists(currentTargetFile))
                        {
                            try
                            {
                                // Swallowed because the Copy below overwrites anyway; if the file
                                // is still locked, that Copy throws and the rollback stops with
                                // its error logged.
                                File.Delete(currentTargetFile);
                            }
                            catch
                            {
                            }
                        }

                        // Overwrite is true, so the restore still works when the delete above
                        // failed silently but the file can be written.
                        File.Copy(backupFile, currentTargetFile, true);

                        if (File.Exists(currentTargetFile))
                        {
                            // Relaunching the restored version leaves the user with a running
                            // application even when the update failed.
                            StartApplication(currentTargetFile);
                        }
                    }
                }
                catch (Exception rollbackEx)
                {
                    WriteLog("ROLLBACK FAILED: " + rollbackEx.ToString());
                }

                // Logged whether or not the restore worked; a failed restore is logged just above.
                WriteLog("ROLLBACK attempted. Original error: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one timestamped line to Updater.log under the user's local application data;
        /// every error is swallowed so that logging cannot stop the update or the rollback.
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalriMex",
                    "Updater");

                Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, "Updater.log");

                File.AppendAllText(
                    logFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks until the process exits or the timeout passes; a timeout throws into Main's catch
        /// before anything is backed up, so the run ends with only a log entry.
        /// </summary>
        private static void WaitForProcessExit(int processId, int timeoutMilliseconds)
        {
            try
            {
                Process process = Process.GetProcessById(processId);
                bool exited = process.WaitForExit(timeoutMilliseconds);

                if (!exited)
                {
                    throw new Exception("DalriMex.exe 30 секундийн дотор хаагдсангүй.");
                }
            }
            catch (ArgumentException)
            {
                // PID байхгүй болсон нь аль хэдийн хаагдсан гэсэн үг.
            }
        }

        /// <summary>
        /// Launches through the shell with the executable's own folder as the working directory, so
        /// relative paths in the started program resolve beside it.
        /// </summary>
        private static void StartApplication(string targetFile)
        {
            if (!File.Exists(targetFile))
            {
                throw new Exception("Асаах DalriMex.exe файл олдсонгүй.");
            }

            string folder = Path.GetDirectoryName(targetFile);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = targetFile;
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
        }

        /// <summary>
        /// Walks the arguments once, ignoring case; each known flag takes the next argument as its
        /// value, and a repeated flag overwrites the earlier value. Unknown arguments are skipped,
        /// and a flag at the end with no value is ignored.
        /// </summary>
        private static UpdateArguments ParseArguments(string[] args)
        {
            UpdateArguments result = new UpdateArguments();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg.Equals("--pid", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        int value;
                        // A non-numeric pid still consumes its value but leaves ProcessId at 0,
                        // which makes IsValid false.
                        if (int.TryParse(args[i + 1], out value))
                        {
                            result.ProcessId = value;
                        }

                        i++;
                    }
                }
                else if (arg.Equals("--source", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        result.SourceFile = args[i + 1];
                        i++;
                    }
                }
                else if (arg.Equals("--target", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        result.TargetFile = args[i + 1];
                        i++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Shows a modal box with no owner window and blocks until the user presses OK.
        /// </summary>
        private static void ShowError(string message)
        {
            MessageBox(IntPtr.Zero, message, "DalriMex Updater", MB_ICONERROR);
        }

        private static void ShowInfo(string message)
        {
            MessageBox(IntPtr.Zero, message, "DalriMex Updater", MB_ICONINFORMATION);
        }
    }
}
