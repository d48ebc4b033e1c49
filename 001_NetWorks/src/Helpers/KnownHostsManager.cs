/*
 * Remembers SSH host-key fingerprints in a plain text file in the user's roaming application data
 * folder, one line per host and port, written as the key, a space and the fingerprint. VerifyHost
 * reads the file to classify a presented fingerprint, and TrustHost rewrites the file to record
 * one. Both swallow every exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace NetWorks.Helpers
{
    public static class KnownHostsManager
    {
        private static string AppDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks");
        private static string KnownHostsFile => Path.Combine(AppDataPath, "known_hosts");

        public enum VerificationResult { Trusted, Mismatch, NewHost }

        private static string MakeKey(string host, int port)
        {
            return $"{host}:{port}";
        }

        /// <summary>
        /// The first line with a matching key decides: the same fingerprint, ignoring case, gives
        /// Trusted and a different one gives Mismatch; a missing file, no matching line or any
        /// exception gives NewHost.
        /// </summary>
        public static VerificationResult VerifyHost(string host, int port, string fingerprint)
        {
            try
            {
                if (!Directory.Exists(AppDataPath))
                    Directory.CreateDirectory(AppDataPath);

                if (!File.Exists(KnownHostsFile))
                    return VerificationResult.NewHost;

                string key = MakeKey(host, port);
                var lines = File.ReadAllLines(KnownHostsFile);
                foreach (var line in lines)
                {
                    // Splits only at the first space, so everything after it, spaces included, is
                    // the stored fingerprint; lines without a space are skipped.
                    var parts = line.Split(new[] { ' ' }, 2);
                    if (parts.Length == 2 && parts[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[1].Equals(fingerprint, StringComparison.OrdinalIgnoreCase)
                            ? VerificationResult.Trusted
                            : VerificationResult.Mismatch;
                    }
                }
            }
            catch { }

            return VerificationResult.NewHost;
        }

        public static void TrustHost(string host, int port, string fingerprint)
        {
            try
            {
                if (!Directory.Exists(AppDataPath))
                    Directory.CreateDirectory(AppDataPath);

                string key = MakeKey(host, port);
                // Every existing line for this key is dropped before the new one is appended, so
                // trusting a host again replaces its fingerprint instead of adding a second line.
                var lines = File.Exists(KnownHostsFile)
                    ? File.ReadAllLines(KnownHostsFile).Where(l => !l.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<string>();

                lines.Add($"{key} {fingerprint}");
                // The whole file is rewritten, and write failures are swallowed, so a caller
                // cannot tell whether the host was saved.
                File.WriteAllLines(KnownHostsFile, lines);
            }
            catch { }
        }
    }
}
