/*
 * Tests of the settings area's logic: the licence and add-on services against the refusing
 * licence-server stand-in and their cached (offline) rules, key recovery and vendor verification
 * against their refusing stand-ins, the update check's signature and version comparison through
 * the update-server stand-in, and the diagnostics bundle's contents. Every server is a stand-in
 * from stubs/ on 127.0.0.1.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Stubs;
using Xunit;

namespace NetWorks.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this constructor resets the shared licence
    /// and entitlement settings before every test.
    /// </summary>
    public class SettingsTests
    {
        public SettingsTests()
        {
            var s = SettingsManager.Current;
            // A portable-plain device id keeps DPAPI (Windows only) out of the licence calls.
            s.DeviceIdProtected = SettingsManager.TagPortablePlainValue("test-device");
            // With every stored licence field cleared, each test starts unlicensed unless it sets
            // values itself.
            s.LemonSqueezyLicenseKeyProtected = null;
            s.LemonSqueezyInstanceId = null;
            s.LemonSqueezyLastValidatedUtc = null;
            s.LemonSqueezyLastKnownStatus = null;
            s.PortableAddonLicenseKeyProtected = null;
            s.PortableAddonInstanceId = null;
            s.PortableAddonLastValidatedUtc = null;
            s.PortableAddonLastKnownStatus = null;
            s.OemHpeUnlockedProtected = null;
            s.OemDellUnlockedProtected = null;
            LicenseManager.IsSessionTestKeyActive = false;
        }

        /// <summary>
        /// Listens on port 0 so the OS picks a free loopback port, then stops so that a server
        /// started next can take it. The prefix ends in a slash.
        /// </summary>
        private static string LoopbackPrefix()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Stores an add-on key, instance id and status, stamped as last validated daysAgo days
        /// before now.
        /// </summary>
        private static void StoreCachedAddon(string status, double daysAgo)
        {
            var s = SettingsManager.Current;
            s.PortableAddonLicenseKeyProtected = SettingsManager.TagPortablePlainValue("ADDON-KEY");
            s.PortableAddonInstanceId = "instance-1";
            s.PortableAddonLastKnownStatus = status;
            s.PortableAddonLastValidatedUtc = DateTime.UtcNow.AddDays(-daysAgo);
        }

        [Fact]
        public async Task Activate_AgainstRefusingLicenceServer_StaysUnlicensedAndStoresNothing()
        {
            string prefix = LoopbackPrefix();
            using var server = LicenseServerStub.Start(prefix);
            // ApiBase sends the licence calls to the LicenseServerStub listening on this prefix.
            LemonSqueezyLicenseService.ApiBase = prefix + "v1/licenses";

            // The key is passed with surrounding spaces.
            var result = await LemonSqueezyLicenseService.ActivateAsync("  SOME-LICENCE-KEY  ");

            Assert.False(result.Success);
            // The server's refusal text is passed through as the error.
            Assert.Equal(LicenseServerStub.Refusal, result.ErrorMessage);
            Assert.False(LicenseManager.IsPro);
            Assert.False(LemonSqueezyLicenseService.HasStoredLicense());
            Assert.Null(SettingsManager.Current.LemonSqueezyLicenseKeyProtected);
        }

        /// <summary>
        /// IsPro follows HasValidCachedLicense with no server contacted. A daysAgo of -1 stamps the
        /// last check one day ahead of now.
        /// </summary>
        [Theory]
        [InlineData("active", 3, true)]
        [InlineData("active", 8, false)]      // past the 7-day offline grace
        [InlineData("active", -1, false)]     // validated "in the future" beyond 5 minutes
        [InlineData("expired", 1, false)]     // only "active" counts
        public void CachedProLicence_FollowsStatusAndGraceWindow(string status, double daysAgo, bool expected)
        {
            var s = SettingsManager.Current;
            s.LemonSqueezyLicenseKeyProtected = SettingsManager.TagPortablePlainValue("PRO-KEY");
            s.LemonSqueezyInstanceId = "instance-1";
            s.LemonSqueezyLastKnownStatus = status;
            s.LemonSqueezyLastValidatedUtc = DateTime.UtcNow.AddDays(-daysAgo);

            Assert.Equal(expected, LemonSqueezyLicenseService.HasValidCachedLicense());
            Assert.Equal(expected, LicenseManager.IsPro);
        }

        [Fact]
        public void CachedProLicence_WithoutInstanceId_IsNotValid()
        {
            var s = SettingsManager.Current;
            s.LemonSqueezyLicenseKeyProtected = SettingsManager.TagPortablePlainValue("PRO-KEY");
            s.LemonSqueezyLastKnownStatus = "active";
            s.LemonSqueezyLastValidatedUtc = DateTime.UtcNow;

            Assert.False(LicenseManager.IsPro);
        }

        [Fact]
        public async Task AddonValidate_RefusedByServer_LocksAtOnce()
        {
            StoreCachedAddon("active", 1);
            // A day-old "active" cache unlocks the add-on before any validation.
            Assert.True(LicenseManager.HasPortableUsb);
            string prefix = LoopbackPrefix();
            using var server = LicenseServerStub.Start(prefix);
            LemonSqueezyLicenseService.ApiBase = prefix + "v1/licenses";

            // After the refusal the status becomes "invalid" and the add-on locks at once despite
            // the grace window, while the key itself stays stored.
            var result = await PortableAddonLicenseService.ValidateAsync();

            Assert.False(result.Success);
            Assert.Equal("invalid", SettingsManager.Current.PortableAddonLastKnownStatus);
            Assert.False(LicenseManager.HasPortableUsb);
            Assert.True(PortableAddonLicenseService.HasStoredLicense());
        }

        [Fact]
        public async Task AddonDeactivate_ClearsLocalStateEvenWhenServerRefuses()
        {
            StoreCachedAddon("active", 1);
            string prefix = LoopbackPrefix();
            using var server = LicenseServerStub.Start(prefix);
            LemonSqueezyLicenseService.ApiBase = prefix + "v1/licenses";

            // Deactivation clears the key and status locally even though the server refuses and
            // Success is false.
            var result = await PortableAddonLicenseService.DeactivateAsync();

            Assert.False(result.Success);
            Assert.False(PortableAddonLicenseService.HasStoredLicense());
            Assert.Null(SettingsManager.Current.PortableAddonLastKnownStatus);
        }

        [Fact]
        public async Task AddonActivate_AgainstRefusingLicenceServer_StoresNothing()
        {
            string prefix = LoopbackPrefix();
            using var server = LicenseServerStub.Start(prefix);
            LemonSqueezyLicenseService.ApiBase = prefix + "v1/licenses";

            var result = await PortableAddonLicenseService.ActivateAsync("ADDON-KEY");

            Assert.False(result.Success);
            Assert.False(LicenseManager.HasPortableUsb);
            // The refused activation leaves no instance id behind.
            Assert.Null(SettingsManager.Current.PortableAddonInstanceId);
        }

        [Fact]
        public async Task Recovery_RequestIsRefusedWithItsReason()
        {
            string prefix = LoopbackPrefix();
            using var server = LicenseRecoveryServerStub.Start(prefix);
            // BaseUrl takes the prefix without its trailing slash.
            LicenseRecoveryClient.BaseUrl = prefix.TrimEnd('/');

            var result = await LicenseRecoveryClient.RequestCodeAsync("SOME-LICENCE-KEY", "user@example.com");

            Assert.False(result.Success);
            // The result carries the server's refusal reason unchanged.
            Assert.Equal(LicenseRecoveryServerStub.Reason, result.Reason);
        }

        [Fact]
        public async Task Oem_ManualUnlockRefused_VendorStaysLockedWithNoCredentials()
        {
            string prefix = LoopbackPrefix();
            using var server = OemVerificationServerStub.Start(prefix);
            OemVerificationClient.BaseUrl = prefix.TrimEnd('/');

            // A refused manual unlock followed by a server refresh leaves the vendor locked, and a
            // credential lookup for the hub returns an empty list.
            bool unlocked = await OemEntitlementManager.ManualUnlockAsync(OemEntitlementManager.VendorHpe, "OVERRIDE-KEY");
            await OemEntitlementManager.RefreshFromServerAsync();
            var credentials = await OemVerificationClient.GetCredentialsAsync(OemEntitlementManager.VendorHpe, "hpe.synergy");

            Assert.False(unlocked);
            Assert.False(OemEntitlementManager.IsOemUnlocked(OemEntitlementManager.VendorHpe));
            Assert.Empty(credentials);
        }

        [Fact]
        public async Task Oem_UnreachableServer_ReportsNetworkErrorWithoutThrowing()
        {
            // LoopbackPrefix has already released its port, so the request meets a refused
            // connection.
            OemVerificationClient.BaseUrl = LoopbackPrefix().TrimEnd('/');   // nothing listens there

            var result = await OemVerificationClient.RequestCodeAsync(OemEntitlementManager.VendorDell, "user@example.com");

            Assert.False(result.Success);
            // The failure comes back as a result with a "network_error: " reason rather than as an
            // exception.
            Assert.StartsWith("network_error: ", result.Reason);
        }

        /// <summary>
        /// Writes a manifest offering version, plus its signature: sign applied to the UTF-8 bytes
        /// of the trimmed manifest, then base64-encoded. It serves the folder and points both
        /// UpdateService URLs at it. The caller owns server and must dispose it.
        /// </summary>
        private static string ServeManifest(string version, Func<byte[], byte[]> sign, out IDisposable server)
        {
            string folder = Path.Combine(TestEnvironment.Root, "update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string manifest = "{ \"desktop\": { \"version\": \"" + version + "\", \"downloadUrl\": \"\", \"patchUrl\": \"\", \"notes\": \"\" } }";
            File.WriteAllText(Path.Combine(folder, "version.json"), manifest);
            File.WriteAllText(Path.Combine(folder, "version.json.sig"), Convert.ToBase64String(sign(Encoding.UTF8.GetBytes(manifest.Trim()))));
            string prefix = LoopbackPrefix();
            server = UpdateServerStub.Start(prefix, folder);
            UpdateService.UpdateUrl = prefix + "version.json";
            UpdateService.UpdateSignatureUrl = prefix + "version.json.sig";
            return prefix;
        }

        [Fact]
        public async Task UpdateCheck_RefusesManifestNotSignedWithTheMakersKey()
        {
            using var otherKey = RSA.Create(2048);
            // The manifest is signed with a fresh key that does not match
            // UpdateService.RsaPublicKey.
            ServeManifest("999.0.0", data => otherKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), out var server);
            using (server)
            {
                var info = await UpdateService.CheckForUpdatesAsync();

                // A signature that fails fails the whole check and leaves desktop null.
                Assert.False(info.CheckSucceeded);
                Assert.False(info.IsDesktopUpdateAvailable);
                Assert.Null(info.desktop);
            }
        }

        [Fact]
        public async Task UpdateCheck_SignedNewerVersion_IsReportedAvailable()
        {
            // RsaPublicKey is static, so the original is kept here and restored in finally.
            string makersKey = UpdateService.RsaPublicKey;
            using var testKey = RSA.Create(2048);
            // Only the public half (false) is exported as XML, so the check verifies against
            // testKey.
            UpdateService.RsaPublicKey = testKey.ToXmlString(false);
            try
            {
                ServeManifest("999.0.0", data => testKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), out var server);
                using (server)
                {
                    var info = await UpdateService.CheckForUpdatesAsync();

                    Assert.True(info.CheckSucceeded);
                    Assert.True(info.IsDesktopUpdateAvailable);
                    Assert.Equal("999.0.0", info.desktop.version);
                }
            }
            finally
            {
                UpdateService.RsaPublicKey = makersKey;
            }
        }

        [Fact]
        public async Task DiagnosticsBundle_HoldsWhatOptionsAsk_WithRegisteredSecretScrubbed()
        {
            const string secret = "hunter2-Sup3rSecret";
            // The secret is registered and then written to the log, the description and the
            // terminal text, so every source the bundle copies carries it.
            LogService.RegisterSensitiveValue(secret);
            await LogService.Instance.WriteLogAsync("settings test log line with " + secret);
            var service = new IssueReportingService { OutputFolder = Path.Combine(TestEnvironment.Root, "bundles") };

            string zipPath = await service.CreateDiagnosticsBundleAsync(
                "Type: Bug Report\n\nMy password " + secret + " stopped working", true,
                "PS> ssh admin@127.0.0.1 " + secret, "user log line",
                new DiagnosticsBundleOptions { IncludeSystemLogs = true, IncludeEntitlementState = true });

            using var zip = ZipFile.OpenRead(zipPath);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("description.txt", names);
            Assert.Contains("terminal_log.txt", names);
            Assert.Contains("user_log.txt", names);
            Assert.Contains("entitlements.txt", names);
            Assert.Contains(names, n => n.StartsWith("Logs/"));
            Assert.DoesNotContain("network_adapters.txt", names);
            // Every entry is read in full, and none may contain the secret.
            foreach (var entry in zip.Entries)
            {
                using var reader = new StreamReader(entry.Open());
                Assert.DoesNotContain(secret, reader.ReadToEnd());
            }
        }
    }
}
