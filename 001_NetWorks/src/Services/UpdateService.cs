/*
 * Fetches the update manifest, checks its RSA signature against a built-in public key, and reports
 * whether a newer desktop build is available. CheckForUpdatesAsync downloads the manifest, then
 * VerifyManifestSignatureAsync downloads the detached signature and verifies it over that same
 * text; only a verified manifest is parsed. Both requests share one static HttpClient and add a
 * timestamp query and a no-cache header so that a cached copy is not used. Every failure ends in
 * an UpdateInfo with CheckSucceeded false, and errors are logged rather than thrown.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NetWorks.Services
{
    /// <summary>
    /// The lower-case property names are the JSON keys. System.Text.Json matches names
    /// case-sensitively by default, so renaming a property stops its manifest value from binding.
    /// </summary>
    public class VersionInfo
    {
        public string version { get; set; } = string.Empty;
        public string downloadUrl { get; set; } = string.Empty;
        public string patchUrl { get; set; } = string.Empty;
        public string notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Only desktop is copied from the parsed manifest. IsDesktopUpdateAvailable and CheckSucceeded
    /// are set by CheckForUpdatesAsync on a fresh object, so the manifest cannot set them.
    /// </summary>
    public class UpdateInfo
    {
        public VersionInfo? desktop { get; set; }
        public bool IsDesktopUpdateAvailable { get; set; }

        /// <summary>
        /// True only when the remote manifest was actually fetched AND its signature
        /// verified. False means the check could not vouch for the data (network
        /// failure, bad signature, malformed manifest) - callers must not misread
        /// this as "no update is available".
        /// </summary>
        public bool CheckSucceeded { get; set; }
    }

    public static class UpdateService
    {
        /// <summary>
        /// A single client serves every check, so repeated checks reuse connections.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        // The addresses and the key are settable inside the assembly only, so that tests can use a
        // loopback stand-in (stubs/UpdateServer) and a key of their own.
        internal static string UpdateUrl { get; set; } = "https://updates.example/downloads/version.json";
        internal static string UpdateSignatureUrl { get; set; } = "https://updates.example/downloads/version.json.sig";
        
        internal static string RsaPublicKey { get; set; } = "<RSAKeyValue><Modulus>yQLcnGRXE+UtnM5UXxh8ImtnPQvEbdY4GKjydQAuEhYdTFeCjnhp5WM1X/XMF71boUxmRlleOBJT7vta41ZRWyA58oVAihZSmnO46kpIrtW3M6sgYcfNczqyNAvsq2o9ekGnmgOIe8LyfRWpCMZQ9vl/mDpzxoFqaM2PQBYC5Pn67+mwweqIWujbSAtrOZfDSIfEcrMRqxSCoSezEjG1URLppPWAa/BJTQAh1treH7Yk0Zc7JRCayUPypMgBXRHmwxoKcouj5Jibi+vgvYmWOQQyjgTEkc5XtYVGdrq+y1TDAlaSAbC5vyf23V88To8Siebpw66pkA2+0VgXbGwoYQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            // Every flag starts false, so each early return reports a failed check.
            var result = new UpdateInfo();

            try
            {
                // Fetch version.json with no-cache bypass
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{UpdateUrl}?t={DateTime.Now.Ticks}");
                // The Ticks value makes each URL unique; together with the no-cache header, it
                // keeps an older cached manifest from being served.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                
                using var responseMessage = await _httpClient.SendAsync(request);
                // A non-success status throws HttpRequestException, which the first catch logs as
                // a warning.
                responseMessage.EnsureSuccessStatusCode();
                string response = await responseMessage.Content.ReadAsStringAsync();

                // Fetch and verify signature
                if (!await VerifyManifestSignatureAsync(response))
                {
                    await LogService.Instance.WriteLogAsync("Security Block: Manifest signature verification failed. Update check aborted.", LogLevel.ERROR);
                    return result; // Returns default check failed
                }

                // Parsing uses the exact text that passed verification.
                var info = JsonSerializer.Deserialize<UpdateInfo>(response);
                if (info != null)
                {
                    result.CheckSucceeded = true;
                    result.desktop = info.desktop;

                    if (info.desktop != null && !string.IsNullOrEmpty(info.desktop.version))
                    {
                        // new Version throws ArgumentException when there are too few parts and
                        // FormatException when a part is not numeric. FormatException is not in
                        // the first filter, so it lands in the second catch at ERROR level.
                        Version latest = new Version(info.desktop.version);
                        // A missing assembly version is treated as 1.0.0.
                        Version? current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

                        if (latest > current)
                        {
                            result.IsDesktopUpdateAvailable = true;
                        }
                    }
                }
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is JsonException ||
                ex is TaskCanceledException ||
                ex is ArgumentException)
            {
                // Expected failures (network/host unreachable, bad JSON, timeout, malformed
                // version field) still leave CheckSucceeded false, but get written to
                // Service Logs as a proper warning line rather than a silent discard.
                LogService.Instance.WriteLogAsync("Update check failed: " + ex.Message, LogLevel.WARNING);
            }
            catch (Exception ex)
            {
                // Unexpected error type - still non-fatal (a failed feed check must never
                // take the app down), but recorded at higher severity so it isn't invisible.
                LogService.Instance.WriteLogAsync("Unexpected update check failure: " + ex.Message, LogLevel.ERROR);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the signature file is found, decodes from Base64 and verifies.
        /// Every other outcome, exceptions included, returns false.
        /// </summary>
        private static async Task<bool> VerifyManifestSignatureAsync(string manifestContent)
        {
            try
            {
                using var sigRequest = new HttpRequestMessage(HttpMethod.Get, $"{UpdateSignatureUrl}?t={DateTime.Now.Ticks}");
                sigRequest.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                
                using var sigResponse = await _httpClient.SendAsync(sigRequest);
                // A 404 is logged as a block; other non-success statuses return false without a
                // log line.
                if (sigResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    await LogService.Instance.WriteLogAsync("Security Block: Manifest signature file not found. Update check aborted.", LogLevel.ERROR);
                    return false;
                }

                if (!sigResponse.IsSuccessStatusCode) return false;

                string sigBase64 = (await sigResponse.Content.ReadAsStringAsync()).Trim();
                // Invalid Base64 throws FormatException, which the catch below turns into false.
                byte[] signature = Convert.FromBase64String(sigBase64);

                // Normalize line endings to \n to avoid Windows CRLF differences
                string normalized = manifestContent.Replace("\r\n", "\n").Trim();
                // The signer must have signed exactly this form: LF line endings, surrounding
                // whitespace trimmed, UTF-8 bytes.
                byte[] data = Encoding.UTF8.GetBytes(normalized);

                // The 2048-bit size is replaced by the key loaded from XML. Only the public key is
                // loaded, so this instance can verify but not sign.
                using var rsa = new RSACryptoServiceProvider(2048);
                rsa.FromXmlString(RsaPublicKey);

                // Uses SHA-256 with PKCS#1 v1.5 padding; a signature made with a different hash or
                // padding fails.
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"UpdateService: manifest signature verification failed — {ex}", LogLevel.ERROR);
                return false;
            }
        }
    }
}
