/*
 * The PIN in front of the credential vault. The PIN is kept only as a salted PBKDF2-SHA256 hash in
 * AppSettings.VaultPinHash / VaultPinSalt. Failed tries are counted in memory; after MaxFailedTries
 * wrong PINs every try is refused until the lockout runs out. Wiping clears every saved credential
 * together with the PIN.
 */
using System;
using System.Security.Cryptography;

namespace NetWorks.Helpers
{
    public static class VaultPinService
    {
        public const int MaxFailedTries = 5;
        public static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);
        private const int Iterations = 100_000;
        private const int HashBytes = 32;

        private static readonly object _lock = new();
        private static int _failedTries;
        private static DateTime? _lockedUntilUtc;

        public static bool HasPin() =>
            !string.IsNullOrEmpty(SettingsManager.Current.VaultPinHash) &&
            !string.IsNullOrEmpty(SettingsManager.Current.VaultPinSalt);

        public static void SetPin(string pin)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            SettingsManager.Current.VaultPinSalt = Convert.ToBase64String(salt);
            SettingsManager.Current.VaultPinHash = Convert.ToBase64String(Hash(pin, salt));
            ResetFailures();
            SettingsManager.Save();
        }

        /// <summary>False while locked out, when no PIN is set, or when the PIN is wrong.</summary>
        public static bool VerifyPin(string pin)
        {
            lock (_lock)
            {
                if (GetLockoutRemaining().HasValue || !HasPin()) return false;
                bool ok;
                try
                {
                    var salt = Convert.FromBase64String(SettingsManager.Current.VaultPinSalt!);
                    var expected = Convert.FromBase64String(SettingsManager.Current.VaultPinHash!);
                    ok = CryptographicOperations.FixedTimeEquals(Hash(pin ?? "", salt), expected);
                }
                catch (FormatException)
                {
                    ok = false;
                }
                if (ok)
                {
                    _failedTries = 0;
                    return true;
                }
                if (++_failedTries >= MaxFailedTries)
                {
                    _failedTries = 0;
                    _lockedUntilUtc = DateTime.UtcNow + LockoutDuration;
                }
                return false;
            }
        }

        /// <summary>Time left of the current lockout, or null when tries are allowed.</summary>
        public static TimeSpan? GetLockoutRemaining()
        {
            lock (_lock)
            {
                if (_lockedUntilUtc == null) return null;
                var left = _lockedUntilUtc.Value - DateTime.UtcNow;
                if (left > TimeSpan.Zero) return left;
                _lockedUntilUtc = null;
                return null;
            }
        }

        public static void WipeVaultAndPin()
        {
            SettingsManager.Current.HubCredentials.Clear();
            SettingsManager.Current.VaultPinHash = null;
            SettingsManager.Current.VaultPinSalt = null;
            ResetFailures();
            SettingsManager.Save();
        }

        private static void ResetFailures()
        {
            lock (_lock)
            {
                _failedTries = 0;
                _lockedUntilUtc = null;
            }
        }

        private static byte[] Hash(string pin, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
    }
}
