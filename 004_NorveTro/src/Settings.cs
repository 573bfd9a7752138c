/*
 * Loads and validates the agent's app settings in one step. Any missing, unparseable or
 * out-of-range value throws ConfigurationErrorsException, and Program turns that into exit code 1.
 * Checks on NetworkRoot apply only when network copy is enabled.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;

namespace NorveTro {
    internal sealed class Settings {
        internal string SqlServer;
        internal string Database;
        internal string LocalRoot;
        internal string NetworkRoot;
        internal string StoreCode;
        internal bool EnableNetworkCopy;
        internal int LocalRetentionDays;
        internal int NetworkRetentionDays;
        internal int CopyRetryCount;
        internal int CopyRetryDelaySeconds;
        internal int SqlCommandTimeoutSeconds;
        internal int BackupConnectionTimeoutSeconds;

        /// <summary>
        /// Treats blank values the same as missing ones and returns the value trimmed.
        /// </summary>
        private static string Read(string key) {
            var value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value)) throw new ConfigurationErrorsException("Missing setting: " + key);
            return value.Trim();
        }

        /// <summary>
        /// Both bounds are inclusive. For example, CopyRetryCount accepts 1 to 20, so "0", "21" and
        /// "abc" are all rejected.
        /// </summary>
        private static int Number(string key, int min, int max) {
            int value;
            if (!int.TryParse(Read(key), out value) || value < min || value > max)
                throw new ConfigurationErrorsException("Invalid setting: " + key);
            return value;
        }

        internal static Settings Load() {
            var s = new Settings();
            s.SqlServer = Read("SqlServer");
            s.Database = Read("Database");
            // Made absolute here, so later path prefix checks and the comparison with NetworkRoot
            // use a full path.
            s.LocalRoot = Path.GetFullPath(Read("LocalRoot"));
            s.NetworkRoot = Read("NetworkRoot");
            s.StoreCode = Read("StoreCode");
            // StoreCode becomes a folder name both locally and on the share. This pattern allows
            // no separators, dots or spaces, and at most 32 characters.
            if (!Regex.IsMatch(s.StoreCode, "^[A-Za-z0-9_-]{1,32}$"))
                throw new ConfigurationErrorsException("StoreCode must use letters, digits, _ or - only.");
            // Only CR, LF and NUL are rejected. Brackets are escaped later, when the BACKUP
            // statement is built.
            if (s.Database.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new ConfigurationErrorsException("Invalid Database name.");
            if (!bool.TryParse(Read("EnableNetworkCopy"), out s.EnableNetworkCopy))
                throw new ConfigurationErrorsException("Invalid EnableNetworkCopy.");
            s.LocalRetentionDays = Number("LocalRetentionDays", 1, 3650);
            s.NetworkRetentionDays = Number("NetworkRetentionDays", 1, 3650);
            s.CopyRetryCount = Number("CopyRetryCount", 1, 20);
            // A delay of 0 is allowed, which makes copy retries immediate.
            s.CopyRetryDelaySeconds = Number("CopyRetryDelaySeconds", 0, 300);
            s.SqlCommandTimeoutSeconds = Number("SqlCommandTimeoutSeconds", 60, 86400);
            s.BackupConnectionTimeoutSeconds = Number("BackupConnectionTimeoutSeconds", 1, 300);
            if (s.EnableNetworkCopy) {
                if (!s.NetworkRoot.StartsWith(@"\\", StringComparison.Ordinal))
                    throw new ConfigurationErrorsException(@"NetworkRoot must be a UNC path (\\server\share).");
                // Trailing backslashes are ignored in this comparison, so "\\srv\share\" and
                // "\\srv\share" count as the same root.
                if (string.Equals(Path.GetFullPath(s.NetworkRoot).TrimEnd('\\'), s.LocalRoot.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
                    throw new ConfigurationErrorsException("LocalRoot and NetworkRoot must differ.");
            }
            return s;
        }
    }
}
