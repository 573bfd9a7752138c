/*
 * Runs one backup cycle for a single SQL Server database. It writes a checksummed .bak file under
 * LocalRoot\StoreCode\yyyy\MM, verifies it, and marks it with a ".verified" side file. Each
 * verified file is then copied to the same relative path under NetworkRoot, with retries and a
 * SHA-256 check. After that, local and network copies older than their retention periods are
 * pruned. The ".verified" marker is the shared state linking these steps: copying and local
 * cleanup ignore any .bak that lacks it. Each step also writes timestamped status lines to the
 * console and to a monthly log file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NorveTro {
    internal sealed class BackupRunner {
        private readonly Settings s;
        /// <summary>
        /// Logs sit in LocalRoot\logs, outside the StoreCode folder that the cleanup methods scan,
        /// so retention never removes them.
        /// </summary>
        private readonly string logs;

        internal BackupRunner(Settings settings) {
            s = settings;
            logs = Path.Combine(s.LocalRoot, "logs");
        }

        /// <summary>
        /// Writes to the console first, then appends the line to agent-yyyy-MM.log, so a new file
        /// starts each month. If the file write fails, the error goes only to stderr, so logging
        /// never aborts a backup or copy.
        /// </summary>
        private void Log(string status, string message) {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + status + "] " + message;
            Console.WriteLine(line);
            try {
                Directory.CreateDirectory(logs);
                File.AppendAllText(Path.Combine(logs, "agent-" + DateTime.Now.ToString("yyyy-MM") + ".log"),
                    line + Environment.NewLine, Encoding.UTF8);
            } catch (Exception ex) {
                Console.Error.WriteLine("Logging failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the share by writing a file, reading it back, and deleting it. It returns 0 on
        /// success and 4 on any failure, which is the same code Run uses for network failure.
        /// </summary>
        internal int TestNetwork() {
            if (!s.EnableNetworkCopy) {
                Log("NETWORK_TEST_FAILED", "EnableNetworkCopy must be true.");
                return 4;
            }
            var target = Path.Combine(s.NetworkRoot, s.StoreCode);
            // The GUID makes the name unique, and FileMode.CreateNew fails rather than overwrite
            // an existing file.
            var tempFile = Path.Combine(target, ".amarbackup-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                Directory.CreateDirectory(target);
                var expected = Encoding.UTF8.GetBytes("NorveTro SMB write test " + DateTime.UtcNow.ToString("o"));
                using (var stream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(expected, 0, expected.Length);
                }
                var actual = File.ReadAllBytes(tempFile);
                if (actual.Length != expected.Length) throw new IOException("Network readback size mismatch.");
                // Compares the bytes one by one, so a truncated or altered readback counts as a
                // failure even when the sizes match.
                for (var i = 0; i < expected.Length; i++) if (actual[i] != expected[i]) throw new IOException("Network readback content mismatch.");
                File.Delete(tempFile);
                Log("NETWORK_TEST_OK", "SMB read/write/delete passed: " + target);
                return 0;
            } catch (Exception ex) {
                Log("NETWORK_TEST_FAILED", target + " : " + ex);
                return 4;
            }
        }

        /// <summary>
        /// Runs backup, then copy, then cleanup. Each step catches its own exceptions, so a failed
        /// backup still lets older pending files be copied.
        /// </summary>
        internal int Run(bool copyOnly, bool ensureToday = false) {
            Directory.CreateDirectory(s.LocalRoot);
            var backupOk = true;
            if (!copyOnly) {
                try {
                    // With --ensure-today, a verified backup from today skips the new backup, so
                    // repeated runs on one day only retry copies.
                    if (ensureToday && HasVerifiedBackupToday()) Log("TODAY_BACKUP_EXISTS", "Verified local backup for today already exists. Only network copy/retry will run.");
                    else CreateAndVerifyBackup();
                } catch (Exception ex) {
                    backupOk = false;
                    Log("BACKUP_FAILED", ex.ToString());
                }
            }
            var networkOk = true;
            if (s.EnableNetworkCopy) {
                try { networkOk = CopyPending(); } catch (Exception ex) { networkOk = false; Log("COPY_PENDING", ex.ToString()); }
            }
            try { CleanupLocal(); } catch (Exception ex) { Log("CLEANUP_WARNING", ex.Message); }
            // Network pruning runs only after every pending copy succeeded, so old network files
            // are not removed while newer ones are still missing.
            if (s.EnableNetworkCopy && networkOk) { try { CleanupNetwork(); } catch (Exception ex) { Log("CLEANUP_WARNING", ex.Message); } }
            // Backup failure outranks network failure: if both fail the result is 1, not 4.
            return !backupOk ? 1 : (!networkOk ? 4 : 0);
        }

        /// <summary>
        /// A backup counts for today only if all of these hold: its name contains "_yyyyMMdd_" for
        /// today, its ".verified" marker exists, it is non-empty, and it was last written today.
        /// </summary>
        private bool HasVerifiedBackupToday() {
            var dir = Path.Combine(s.LocalRoot, s.StoreCode, DateTime.Today.ToString("yyyy"), DateTime.Today.ToString("MM"));
            if (!Directory.Exists(dir)) return false;
            var dayPart = "_" + DateTime.Today.ToString("yyyyMMdd") + "_";
            foreach (var path in Directory.GetFiles(dir, "*.bak", SearchOption.TopDirectoryOnly)) {
                if (!Path.GetFileName(path).Contains(dayPart) || !File.Exists(path + ".verified")) continue;
                var fi = new FileInfo(path); if (fi.Length > 0 && fi.LastWriteTime.Date == DateTime.Today) return true;
            }
            return false;
        }

        private string NewBackupPath() {
            var now = DateTime.Now;
            var monthDir = Path.Combine(s.LocalRoot, s.StoreCode, now.ToString("yyyy"), now.ToString("MM"));
            Directory.CreateDirectory(monthDir);
            // Characters that are invalid in file names become "_", so a Database value of
            // "Sales/Db" gives "Sales_Db". A name that ends up empty becomes "Database".
            var db = string.Join("_", s.Database.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrEmpty(db)) db = "Database";
            // The millisecond timestamp plus 8 GUID hex digits keeps names unique even for two
            // runs in the same second. The "_yyyyMMdd_" part is what HasVerifiedBackupToday
            // matches.
            return Path.Combine(monthDir, db + "_" + now.ToString("yyyyMMdd_HHmmss_fff") + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak");
        }

        private void CreateAndVerifyBackup() {
            var backupPath = NewBackupPath();
            // BACKUP cannot take the database name as a parameter, so it is bracket-quoted with
            // each "]" doubled: "My]Db" becomes "[My]]Db]". The file path, by contrast, is passed
            // as @file.
            var bracketedDb = "[" + s.Database.Replace("]", "]]") + "]";
            var builder = new SqlConnectionStringBuilder {
                DataSource = s.SqlServer,
                InitialCatalog = "master",
                IntegratedSecurity = true,
                ConnectTimeout = s.BackupConnectionTimeoutSeconds,
                ApplicationName = "NorveTro"
            };
            Log("BACKUP_START", backupPath);
            try {
                using (var conn = new SqlConnection(builder.ConnectionString)) {
                    conn.Open();
                    using (var cmd = conn.CreateCommand()) {
                        cmd.CommandTimeout = s.SqlCommandTimeoutSeconds;
                        // WITH INIT overwrites any backup sets already in the file. CHECKSUM makes
                        // the server compute page checksums, which the VERIFYONLY step below
                        // checks again.
                        cmd.CommandText = "BACKUP DATABASE " + bracketedDb + " TO DISK = @file WITH INIT, CHECKSUM, STATS = 10";
                        cmd.Parameters.AddWithValue("@file", backupPath);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = conn.CreateCommand()) {
                        cmd.CommandTimeout = s.SqlCommandTimeoutSeconds;
                        cmd.CommandText = "RESTORE VERIFYONLY FROM DISK = @file WITH CHECKSUM";
                        cmd.Parameters.AddWithValue("@file", backupPath);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The server reporting success is not enough. The file must also exist and be
                // non-empty from this process's point of view.
                if (!File.Exists(backupPath) || new FileInfo(backupPath).Length == 0) throw new IOException("Backup file missing or empty: " + backupPath);
                Log("LOCAL_SUCCESS", backupPath + " (VERIFYONLY passed)");
            } catch {
                throw;
            }
            // The marker is written only after every check has passed. A failure before this point
            // leaves the .bak unmarked, so it is never copied or pruned.
            File.WriteAllText(backupPath + ".verified", DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Maps a local file to the same relative path under NetworkRoot. For example, with
        /// LocalRoot C:\B, the file C:\B\S1\2024\05\x.bak maps to NetworkRoot\S1\2024\05\x.bak.
        /// </summary>
        private string Destination(string source) {
            var root = Path.GetFullPath(s.LocalRoot).TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator stops a sibling folder such as C:\B2 from passing as being
            // inside C:\B.
            var rootPrefix = root + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(source);
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Source is outside LocalRoot.");
            var relative = full.Substring(rootPrefix.Length);
            return Path.Combine(s.NetworkRoot, relative);
        }

        /// <summary>
        /// Visits every verified .bak, not just new ones. Files already on the share pass through
        /// CopySafely's content check without being copied again. It returns false if any file
        /// still fails after all its retries.
        /// </summary>
        private bool CopyPending() {
            var allOk = true;
            var localStore = Path.Combine(s.LocalRoot, s.StoreCode);
            if (!Directory.Exists(localStore)) return true;
            foreach (var source in Directory.GetFiles(localStore, "*.bak", SearchOption.AllDirectories)) {
                if (!File.Exists(source + ".verified")) continue;
                var destination = Destination(source);
                var copied = false;
                for (var attempt = 1; attempt <= s.CopyRetryCount; attempt++) {
                    try {
                        CopySafely(source, destination);
                        Log("NETWORK_SUCCESS", destination);
                        copied = true;
                        break;
                    } catch (Exception ex) {
                        Log("COPY_RETRY", "attempt " + attempt + "/" + s.CopyRetryCount + ": " + ex.Message);
                        // There is no sleep after the last attempt: with 3 attempts and a 10 s
                        // delay, the waits total at most 20 s.
                        if (attempt < s.CopyRetryCount) Thread.Sleep(s.CopyRetryDelaySeconds * 1000);
                    }
                }
                if (!copied) { allOk = false; Log("COPY_PENDING", source); }
            }
            return allOk;
        }

        /// <summary>
        /// Compares lengths first and hashes only when they match, so files of different sizes are
        /// never read.
        /// </summary>
        private static bool SameContent(string a, string b) {
            var fa = new FileInfo(a); var fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            using (var sha = SHA256.Create())
            using (var sa = File.Open(a, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sb = File.Open(b, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var ha = Convert.ToBase64String(sha.ComputeHash(sa));
                var hb = Convert.ToBase64String(sha.ComputeHash(sb));
                return ha == hb;
            }
        }

        /// <summary>
        /// Copies to a ".uploading" temp file, checks its hash, and then renames it. This way a
        /// partial copy never appears under the final name.
        /// </summary>
        private static void CopySafely(string source, string destination) {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination)) {
                // An identical file already in place counts as success, which makes retries and
                // repeated runs idempotent. A different file is never overwritten.
                if (SameContent(source, destination)) return;
                throw new IOException("Destination exists with different contents; not overwriting: " + destination);
            }
            var temp = destination + ".uploading";
            if (File.Exists(temp)) File.Delete(temp);
            File.Copy(source, temp, false);
            if (!SameContent(source, temp)) throw new IOException("SHA256 mismatch: " + destination);
            File.Move(temp, destination);
        }

        /// <summary>
        /// Deletes a local .bak and its marker only if it is older than LocalRetentionDays and
        /// verified. When network copy is enabled, the file must also exist on the share with
        /// identical content.
        /// </summary>
        private void CleanupLocal() {
            var localStore = Path.Combine(s.LocalRoot, s.StoreCode);
            if (!Directory.Exists(localStore)) return;
            var cutoff = DateTime.Now.AddDays(-s.LocalRetentionDays);
            foreach (var path in Directory.GetFiles(localStore, "*.bak", SearchOption.AllDirectories)) {
                if (File.GetLastWriteTime(path) >= cutoff || !File.Exists(path + ".verified")) continue;
                if (s.EnableNetworkCopy) {
                    var target = Destination(path);
                    if (!File.Exists(target) || !SameContent(path, target)) continue;
                }
                File.Delete(path);
                File.Delete(path + ".verified");
                Log("LOCAL_RETENTION", path);
            }
        }

        /// <summary>
        /// Deletes network backups older than NetworkRetentionDays. It never removes the last .bak
        /// in the store, even if that file is old.
        /// </summary>
        private void CleanupNetwork() {
            var networkStore = Path.Combine(s.NetworkRoot, s.StoreCode);
            if (!Directory.Exists(networkStore)) return;
            var cutoff = DateTime.Now.AddDays(-s.NetworkRetentionDays);
            foreach (var path in Directory.GetFiles(networkStore, "*.bak", SearchOption.AllDirectories)) {
                if (File.GetLastWriteTime(path) >= cutoff) continue;
                // The folder is listed again before each delete, so the count reflects earlier
                // deletions. Once only one .bak remains, pruning stops entirely.
                var files = Directory.GetFiles(networkStore, "*.bak", SearchOption.AllDirectories);
                if (files.Length <= 1) return;
                File.Delete(path);
                Log("NETWORK_RETENTION", path);
            }
        }
    }
}
