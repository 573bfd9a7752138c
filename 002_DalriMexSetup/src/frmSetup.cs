/*
 * Installs or updates one application executable from a download server through a single WinForms
 * window. On load the form picks update mode when the executable already sits beside the setup
 * program; otherwise it picks install mode and proposes a folder on a fixed drive. Update mode
 * downloads the new executable into LastUpdated, copies it over the old one and restarts it.
 * Install mode builds an ordered URL list and advances it through checkAndDownload, where download
 * completion and finished installers both call back into the loop. The URL list, target folder and
 * downloading flag are form state shared by these handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace DalriMexSetup
{ 
    public partial class frmSetup : Form
    {
        private string pSelectedDriveName = "";
        /// <summary>
        /// Starts as the setup program's folder and is replaced by the chosen folder when an
        /// install begins; every install-mode download, setup run and shortcut uses it.
        /// </summary>
        private string appDirPath = Application.StartupPath;
        /// <summary>
        /// Ordered work list for install mode, filled by btnStart_Click, trimmed by RunSetup and
        /// re-walked by checkAndDownload after each step.
        /// </summary>
        private List<string> downloadUrls = new List<string>();
        /// <summary>
        /// Set in frmSetup_Load and fixed for the form's lifetime; it decides whether
        /// btnStart_Click runs the update path or the install path.
        /// </summary>
        private bool isUpdate = false;
        /// <summary>
        /// True from the moment an install-mode download starts until its completion handler runs;
        /// the buttons stay disabled while it is set.
        /// </summary>
        private bool isDownloading = false;
        private string OSName = "";

        public frmSetup()
        {
            InitializeComponent();
            this.Text = "DalriMex суурилуулалт , шинэчлэлт - " + DateTime.Now.Year.ToString();
            // Both values are appended with no separator between them, ahead of any later status
            // text.
            lblError.AppendText(Environment.OSVersion.Platform + "-" + Environment.OSVersion.Version);
            lblError.AppendText(Environment.MachineName);
            // Backup and LastUpdated beside the setup program must exist before the copies and the
            // update download write into them.
            if (!Directory.Exists(appDirPath + "\\Backup")) Directory.CreateDirectory(appDirPath + "\\Backup");
            if (!Directory.Exists(appDirPath + "\\Backup")) Directory.CreateDirectory(appDirPath + "\\Backup");
            if (!Directory.Exists(appDirPath + "\\LastUpdated")) Directory.CreateDirectory(appDirPath + "\\LastUpdated");
        }

        private void frmSetup_Load(object sender, EventArgs e)
        {
            try
            {
                // Only a DNS lookup of the download host is tried, so this message reflects name
                // resolution rather than a completed download.
                if (!HasConnection("file.majorsoft.example"))
                    lblError.Text = "Интернет холбогдсон эсэхийг шалгана уу!";
                else
                    lblError.Text = "";
                // The presence of the executable in the setup program's own folder is the only
                // test for update mode.
                isUpdate = File.Exists(Application.StartupPath + "\\DalriMex.exe");
                DriveInfo[] drive = DriveInfo.GetDrives();
                // Every ready fixed drive overwrites the proposal, and the first non-system one
                // ends the loop; with C: as the system drive and D: fixed, C: is set first, then
                // D: wins and breaks.
                foreach (DriveInfo d in drive)
                {
                    if (d.IsReady == true && d.DriveType == DriveType.Fixed && !IsOSDrive(d) == true)
                    {
                        txtDirectoryPath.Text = d.Name + "MajorSoft";
                        break;
                    }
                    if (d.IsReady == true && d.DriveType == DriveType.Fixed) txtDirectoryPath.Text = d.Name + "MajorSoft";
                }
                // With no ready fixed drive the text stays empty and this call throws, which the
                // catch below shows as the status text.
                if (!Directory.Exists(txtDirectoryPath.Text)) Directory.CreateDirectory(txtDirectoryPath.Text);
                // Update mode replaces the proposed folder with the setup program's folder and
                // hides the controls that only install mode uses.
                if (isUpdate)
                {
                    txtDirectoryPath.Text = Application.StartupPath;
                    btnBrowse.Visible = false;
                    btnStart.Text = "Шинэчлэлт эхлүүлэх";
                    isFullSetup.Visible = false;
                }
            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
            }
        }

        public void RunUpdate()
        {
            try
            {
                // Overwriting a running executable would fail, so the update stops here and the
                // start button is offered again for a retry.
                if (IsProcessOpen("DalriMex.exe"))
                {
                    lblError.AppendText(Environment.NewLine + "Програм ажиллаж байгааг гаргана уу.");
                    btnStart.Visible = true;
                    btnStart.Text = "Шинэчлэлт дахин оролдох";
                    return;
                }
                // The current executable is copied into Backup before anything is downloaded.
                if (File.Exists(Application.StartupPath + "\\DalriMex.exe")) File.Copy(Application.StartupPath + "\\DalriMex.exe", Application.StartupPath + "\\\\Backup\\DalriMex.exe", true);
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
                // DownloadFileAsync returns at once; the progress and completion handlers carry
                // the rest of the update on the UI thread.
                using (WebClient c = new WebClient())
                {
                    btnStart.Enabled = false;
                    btnStart.Visible = false;
                    lblError.AppendText(Environment.NewLine + "Шинэчлэлтийг татаж байна.");
                    Uri uri = new Uri("http://file.majorsoft.example/DalriMex.exe");
                    c.DownloadProgressChanged += new DownloadProgressChangedEventHandler(UpdateClient_DownloadProgressChanged);
                    c.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(UpdateClient_DownloadFileCompleted);
                    // The download lands in LastUpdated instead of over the live file, so a failed
                    // transfer leaves the installed executable untouched.
                    c.DownloadFileAsync(uri, Application.StartupPath + "\\LastUpdated\\DalriMex.exe");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Програм шинэчлэхэд алдаа гарлаа.");
            }
        }

        /// <summary>
        /// Finishes update mode: it copies the downloaded file over the installed one, then
        /// restarts it and exits setup.
        /// </summary>
        private void UpdateClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            bool isStart = false;
            try
            {
                // Rethrowing the transfer error sends it through the same catch as a failed copy,
                // so both show as one error message.
                if (e.Error != null) throw e.Error;
                lblError.AppendText(Environment.NewLine + "Шинэлэлт дууслаа, Амжилттай татагдлаа.");
                lblPercent.Text = "Шинэчлэлт амжилттай хийгдлээ. Хүлээнэ үү.";                
                // isStart is set only after this copy succeeds, so the finally block restarts and
                // exits only on a completed update.
                File.Copy(Application.StartupPath + "\\LastUpdated\\DalriMex.exe", Application.StartupPath + "\\DalriMex.exe", true);
                isStart = true;

            }
            catch (Exception ex)
            {
                lblError.Text = "Алдаа гарлаа!" + Environment.NewLine + ex.Message;
            }
            finally
            {
                if (isStart)
                {
                    lblError.AppendText(Environment.NewLine + "Програмыг дахин ажилуулж байна.");
                    System.Diagnostics.Process.Start(Application.StartupPath + "\\DalriMex.exe");
                    // Setup exits right after launching the new executable, leaving it as the only
                    // running program.
                    System.Windows.Forms.Application.Exit();
                }
            }
        }
        private void UpdateClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lblPercent.Text = e.ProgressPercentage + "%";
            // ProgressPercentage runs from 0 to 100, matching the progress bar's default range
            // since the designer sets no minimum or maximum.
            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Matches process names case-insensitively against the name with any extension removed:
        /// "DalriMex.exe" matches a process named "dalrimex", and "PosService", which has no
        /// extension, is compared as given.
        /// </summary>
        public static bool IsProcessOpen(string name)
        {
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.Equals(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both buttons are disabled first; the finally block turns them back on unless a download
        /// is still running.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            btnStart.Enabled = false;
            lblError.Text = "Хуулагдаж байх үед програмыг гаргахгүй байхыг анхаарна уу!";
            btnBrowse.Enabled = false;
            try
            {
                // The return inside try still runs the finally block.
                if (isUpdate)
                {
                    RunUpdate();
                    return;
                }
                else
                {
                    appDirPath = txtDirectoryPath.Text;
                    if (IsProcessOpen("DalriMex.exe"))
                    {
                        lblError.AppendText(Environment.NewLine + "Програм ажиллаж байгааг гаргана уу.");
                        return;
                    }
                }
                // The list is rebuilt on every click, so a retry starts from a fresh order.
                downloadUrls.Clear();
                // Order matters because checkAndDownload acts on the first entry needing work: the
                // SQL installer if chosen, .NET if missing, the POS setup, and the main executable
                // last.
                if (isOnlyDalriMex.Checked)
                {
                    downloadUrls.Add("http://file.majorsoft.example/DalriMex.exe");
                }
                else
                {
                    if (isFullSetup.Checked)
                    {
                        downloadUrls.Add("http://file.majorsoft.example/Installations/SQLEXPR_x86_ENU_2014.exe");
                    }
                    if (!IsDotNet45Installed())
                    {
                        downloadUrls.Add("http://file.majorsoft.example/Installations/dotNet/dotNetx45.exe");
                    }
                    downloadUrls.Add("http://file.majorsoft.example/PosAPI_Setup.exe");
                    downloadUrls.Add("http://file.majorsoft.example/DalriMex.exe");
                }
                
                // The backup is taken from the setup program's folder, which can differ from the
                // chosen target folder.
                if (File.Exists(Application.StartupPath + "\\DalriMex.exe")) File.Copy(Application.StartupPath + "\\DalriMex.exe", Application.StartupPath + "\\\\Backup\\DalriMex.exe", true);
                checkAndDownload(downloadUrls);                
            }
            catch (Exception ex)
            {
                lblError.Text += "Програм шинэчлэхэд алдаа гарлаа : \r\n" + ex.Message;
            }
            finally
            {
                // DownloadFile sets isDownloading before this runs, so a started download keeps
                // both buttons disabled until its completion handler.
                btnStart.Enabled = !isDownloading;
                btnBrowse.Enabled = !isDownloading;
            }
        }

        /// <summary>
        /// Walks the list in order and performs at most one action per call, so the chain advances
        /// one step each time a download finishes or a setup exits.
        /// </summary>
        public void checkAndDownload(List<string> downloadUrls)
        {               
            foreach(string url in downloadUrls) {                
                var fileName = Path.GetFileName(url);
                // A missing file is downloaded and the loop stops; the completion handler
                // re-enters here, and the file then takes one of the branches below.
                if (!File.Exists(appDirPath+"\\"+fileName))
                {
                    DownloadFile(url);
                    break;
                }
                else if(fileName == "PosAPI_Setup.exe" && !IsProcessOpen("PosService"))
                {
                    // A running process named PosService counts as the POS setup being installed,
                    // so its installer then runs only while that process is absent.
                    lblError.AppendText(Environment.NewLine + "PosApi 3.0 Setup installing");
                    RunSetup(appDirPath + "\\" + fileName);
                    break;
                }
                else if (fileName == "dotNetx45.exe" && !IsDotNet45Installed())
                {
                    lblError.AppendText(Environment.NewLine + ".Net 4.5 Setup installing");
                    RunSetup(appDirPath + "\\dotNetx45.exe");
                    break;
                }
                else if(fileName == "SQLEXPR_x86_ENU_2014.exe" && !IsInstalledSQL2014Express())
                {
                    lblError.AppendText(Environment.NewLine + "MS SQL Express 2014 Setup installing");
                    RunSetup(appDirPath + "\\" + fileName);
                    break;
                }else if(fileName == "DalriMex.exe")
                {
                    // Reached only when every earlier entry was either installed or skipped; it
                    // backs up the installed executable, then creates the desktop shortcut and
                    // pins it.
                    Directory.CreateDirectory(appDirPath + "\\Backup");
                    File.Copy(appDirPath+"\\DalriMex.exe", appDirPath + "\\\\Backup\\DalriMex.exe", true);
                    string exePath = appDirPath + "\\DalriMex.exe";
                    string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\DalriMex.lnk";
                    CreateShortcut(exePath, shortcutPath);
                    // Runs after CreateShortcut has waited for its PowerShell process, so the .lnk
                    // file exists when pinning is tried.
                    PinToTaskbar(shortcutPath);
                    break;
                            
                }
            }

        }
        /// <summary>
        /// Runs an installer and blocks the UI thread until it exits, then drops that file's URL
        /// and resumes the chain.
        /// </summary>
        public void RunSetup(string setupFilePath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = setupFilePath;
            string fileName = Path.GetFileName(setupFilePath);
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    lblError.AppendText(string.Format("Setup completed with exit code: {0}", exitCode));
                    // The URL is removed whatever the exit code, so checkAndDownload cannot pick
                    // the same installer again in this run.
                    downloadUrls.RemoveAll(url => Path.GetFileName(url) == fileName);
                    checkAndDownload(downloadUrls);
                }
            }
            catch (Exception ex)
            {
                lblError.AppendText(string.Format("Error occurred: {0}", ex.Message));
            }
        }
        /// <summary>
        /// Counts files only in the top level of the folder and returns -1 when listing fails.
        /// </summary>
        private static int GetFileCount(string directoryPath)
        {
            try
            {
                // Get an array of file paths in the specified directory
                string[] files = System.IO.Directory.GetFiles(directoryPath);

                // Return the count of files
                return files.Length;
            }
            catch (Exception ex)
            {
                // Handle any exceptions that might occur
                Console.WriteLine(string.Format("Error occurred: {0}", ex.Message));
                return -1; // Indicating an error occurred
            }
        }

        /// <summary>
        /// Starts one asynchronous download into the target folder, named after the last segment of
        /// the URL.
        /// </summary>
        public void DownloadFile(string url)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    Uri uri = new Uri(url);
                    var fileName = Path.GetFileName(url);
                    lblError.AppendText(Environment.NewLine + "Файлыг хуулж байна:" + fileName);
                    lblError.AppendText(Environment.NewLine + appDirPath + "\\" + fileName);
                    client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    // The destination path is also passed as the user state so the completion
                    // handler knows which file to delete after a failure.
                    client.DownloadFileAsync(uri, appDirPath + "\\" + fileName, appDirPath + "\\" + fileName);
                    // Set only after the download has started; a throw above leaves the flag
                    // false, so the buttons are enabled again.
                    isDownloading = true;
                }
                catch (Exception ex)
                {
                    // Handle any exceptions that might occur during the download
                    lblError.AppendText(string.Format("Failed to download file from {0}: {1}", url, ex.Message));
                }
            }
        }
        /// <summary>
        /// On success it re-enters checkAndDownload to take the next step; on failure it removes
        /// the partial file and the chain stops until the user starts again.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            isDownloading = false;
            if (e.Error != null)
            {
                // A failed download leaves an empty or partial file that must not pass for the download.
                File.Delete((string)e.UserState);
                lblError.AppendText(Environment.NewLine + string.Format("Error occurred: {0}", e.Error.Message));
            }
            else checkAndDownload(downloadUrls);
            //start next download
            btnStart.Enabled = !isDownloading;
            // When checkAndDownload has just started another download, isDownloading is true again
            // and both buttons stay disabled.
            btnBrowse.Enabled = !isDownloading;
        }
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lblPercent.Text = "Татсан хувь : " + e.ProgressPercentage.ToString() + "%.";
            // Same 0 to 100 range as the progress bar, as in the update handler.
            progressBar1.Value = e.ProgressPercentage;
        }

        private static bool IsOSDrive(DriveInfo drive)
        {
            // A drive holds the OS when the system folder path begins with its root, for example
            // "C:\Windows\system32" against root "C:\".
            return Environment.SystemDirectory.StartsWith(drive.RootDirectory.ToString());
        }

        public static bool HasConnection(string pHostName)
        {
            try
            {
                // Any failure of the lookup, whatever its cause, yields false.
                System.Net.Dns.GetHostEntry(pHostName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void lblError_Click(object sender, EventArgs e)
        {

        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            try
            {
                using (var folderDialog = new FolderBrowserDialog())
                {
                    // The proposed folder is created before the dialog opens so the dialog can
                    // preselect it.
                    if (!Directory.Exists(txtDirectoryPath.Text)) Directory.CreateDirectory(txtDirectoryPath.Text);
                    folderDialog.SelectedPath = txtDirectoryPath.Text;
                    DialogResult result = folderDialog.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        string selectedPath = folderDialog.SelectedPath;
                        txtDirectoryPath.Text = selectedPath;
                    }
                }
            }
            catch(Exception ex)
            {
                lblError.Text = ex.Message;
            }
        }

        private static bool IsDotNet45Installed()
        {
            // A missing key or a missing Release value both count as not installed.
            using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // The cast expects the value stored as a 32-bit number; any other type throws
                    // to the caller.
                    int releaseKey = (int)ndpKey.GetValue("Release");
                    return releaseKey >= 378389;  // Version 4.5 or later installed
                }
            }
            return false; // .NET Framework 4.5 is not installed
        }
        /// <summary>
        /// Treats a ClientSetup key whose Version starts with "12.0" as installed, and appends a
        /// status line on every call.
        /// </summary>
        private bool IsInstalledSQL2014Express()
        {
            // Registry key path used by SQL Server 2014 Express installation
            string registryKeyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\120\Tools\ClientSetup";
            using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyPath))
            {
                if (registryKey != null)
                {
                    // Check if the value for the version key is found
                    var version = registryKey.GetValue("Version") as string;
                    // A Version stored as anything other than a string becomes null here and
                    // counts as not installed.
                    if (version != null && version.StartsWith("12.0"))
                    {
                        lblError.AppendText("SQL Server 2014 Express is installed.");
                        return true; // Indicate SQL Server 2014 Express is installed
                    }
                    else
                    {
                        lblError.AppendText("SQL Server 2014 Express is not installed.");

                        return false; // Indicate SQL Server 2014 Express is not installed
                    }
                }
                else
                {
                    // The registry key is not found, indicating SQL Server 2014 Express is not installed
                    lblError.AppendText("SQL Server 2014 Express is not installed.");
                    return false; // Indicate SQL Server 2014 Express is not installed
                }
            }
        }

        /// <summary>
        /// Requires an exact byte count; a missing file or a failure to read its length gives
        /// false.
        /// </summary>
        private bool IsDownloadedWithFullSize(string filePath, long expectedFileSizeInBytes)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    lblError.AppendText(Environment.NewLine + "File does not exist.");
                    return false;
                }

                // Get the actual file size
                FileInfo fileInfo = new FileInfo(filePath);
                long actualFileSizeInBytes = fileInfo.Length;

                // Compare the actual file size with the expected file size
                return actualFileSizeInBytes == expectedFileSizeInBytes;
            }
            catch (Exception ex)
            {
                lblError.AppendText(Environment.NewLine + $"Error occurred: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes a .lnk at shortcutPath pointing to targetPath by running a one-line PowerShell
        /// script, and waits for it to finish.
        /// </summary>
        private static void CreateShortcut(string targetPath, string shortcutPath)
        {
            try
            {
                // The paths go inside PowerShell single-quoted literals, where a quote is written
                // twice, so a folder named a'b becomes a''b.
                string escapedTarget = (targetPath ?? "").Replace("'", "''");
                string escapedPath = (shortcutPath ?? "").Replace("'", "''");
                // WScript.Shell writes the .lnk; waiting keeps it ahead of PinToTaskbar
                using (Process process = Process.Start("powershell.exe", $"-Command \"$s = (New-Object -ComObject WScript.Shell).CreateShortcut('{escapedPath}'); $s.TargetPath = '{escapedTarget}'; $s.Save()\""))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Launches two PowerShell commands that invoke different pin verbs on the shortcut;
        /// neither is awaited, so the method returns before pinning finishes and script errors stay
        /// inside those processes.
        /// </summary>
        private static void PinToTaskbar(string shortcutPath)
        {
            try
            {
                string escapedPath = (shortcutPath ?? "").Replace("'", "''");
                // Use the Windows Taskbar API to pin the shortcut
                Process.Start("powershell.exe", $"-Command \"$obj = New-Object -ComObject 'Shell.Application'; $obj.Namespace('Taskbar').ParseName('{escapedPath}').InvokeVerb('Pin to Taskbar')\"");
                Process.Start("powershell.exe", $"-Command \"$sh = New-Object -ComObject shell.application; $sh.Namespace((New-Object -ComObject Shell.Application).Namespace(0x1F)); $sh.Namespace((Get-Item '{escapedPath}').DirectoryName).ParseName((Get-Item '{escapedPath}').Name).InvokeVerb('TaskbarPin');\"");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads, writes and removes named string values under one fixed sub-key of
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        public class RegisterLocalMachine
        {
            public static string Read(string KeyName)
            {
                // Opening the registry key
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
                // Open a subKey as read-only
                Microsoft.Win32.RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\\\DalriMex");
                // If the RegistrKey exists I get its value
                // or null is returned.
                if (sk1 == null) return null;
                try
                {
                    // Read upper-cases the value name, and a value that is not a string fails the
                    // cast, shows a message and returns null; the finally block closes the key in
                    // both cases.
                    return (string)sk1.GetValue(KeyName.ToUpper());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Регистер уншихад алдаа гарлаа: " + KeyName.ToUpper() + ex.Message);
                    return null;
                }
                finally
                {
                    sk1.Close();
                }
            }
            /// <summary>
            /// Creates the sub-key when absent and writes the value under the name exactly as
            /// given.
            /// </summary>
            public static void Set(string KeyName, string pValue)
            {
                try
                {
                    // Opening the registry key
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\DalriMex");
                    // Save a new value in it 
                    rk.SetValue(KeyName, pValue);
                    rk.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Регистер хийхэд алдаа гарлаа:" + ex.Message);
                }
            }

            public static void Delete(string KeyName)
            {
                using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\DalriMex", true))
                {
                    if (registryKey == null)
                        return;

                    // The key is opened writable; a missing sub-key returns quietly, while a
                    // missing value name raises an exception to the caller.
                    registryKey.DeleteValue(KeyName);
                }
            }
        }
    }
}
