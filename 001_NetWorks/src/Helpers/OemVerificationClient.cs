/*
 * Talks to the vendor-verification server as JSON POSTs: request a one-time code for a vendor
 * email, confirm that code, submit a manual override key, read this device's unlock status and
 * fetch a vendor's credential sets. Like LicenseRecoveryClient it never throws to the caller: a
 * failed call is logged and returned as a refusal with a "network_error: " reason, a status of
 * (null, null) (local flags stay as they are) or an empty credential list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using NetWorks.Services;

namespace NetWorks.Helpers;

public static class OemVerificationClient
{
    /// <summary>Settable inside the assembly so that tests can point it at a loopback stand-in.</summary>
    internal static string BaseUrl { get; set; } = "https://oem-verification.example";
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Reason is a server code such as "invalid_code", or "network_error: ..." (HelpView.DescribeReason).</summary>
    public record OemResult(bool Success, string? Reason);

    public class OemCredentialSet
    {
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    public static Task<OemResult> RequestCodeAsync(string vendor, string email) =>
        PostAsync("/oem/request-code", new { vendor, email, deviceId = SettingsManager.GetDeviceId() });

    public static Task<OemResult> ConfirmCodeAsync(string vendor, string email, string code) =>
        PostAsync("/oem/confirm-code", new { vendor, email, code, deviceId = SettingsManager.GetDeviceId() });

    public static Task<OemResult> ManualUnlockAsync(string vendor, string overrideKey) =>
        PostAsync("/oem/manual-unlock", new { vendor, key = overrideKey, deviceId = SettingsManager.GetDeviceId() });

    /// <summary>A vendor the server does not answer for, or any failure, gives null for it.</summary>
    public static async Task<(bool? hpe, bool? dell)> GetStatusAsync()
    {
        try
        {
            var response = await Http.PostAsJsonAsync($"{BaseUrl}/oem/status", new { deviceId = SettingsManager.GetDeviceId() });
            var body = await response.Content.ReadFromJsonAsync<StatusBody>();
            return (body?.Hpe, body?.Dell);
        }
        catch (Exception ex)
        {
            _ = LogService.Instance.WriteLogAsync($"OemVerificationClient status call failed: {ex.Message}", LogLevel.WARNING, false, null);
            return (null, null);
        }
    }

    public static async Task<IReadOnlyList<OemCredentialSet>> GetCredentialsAsync(string vendor, string hubId)
    {
        try
        {
            var response = await Http.PostAsJsonAsync($"{BaseUrl}/oem/credentials",
                new { vendor, hubId, deviceId = SettingsManager.GetDeviceId() });
            var body = await response.Content.ReadFromJsonAsync<CredentialsBody>();
            return (body?.Success ?? false) && body.Credentials != null
                ? body.Credentials
                : Array.Empty<OemCredentialSet>();
        }
        catch (Exception ex)
        {
            _ = LogService.Instance.WriteLogAsync($"OemVerificationClient credentials call failed: {ex.Message}", LogLevel.WARNING, false, null);
            return Array.Empty<OemCredentialSet>();
        }
    }

    private static async Task<OemResult> PostAsync(string path, object request)
    {
        try
        {
            var response = await Http.PostAsJsonAsync($"{BaseUrl}{path}", request);
            var body = await response.Content.ReadFromJsonAsync<ResponseBody>();
            return new OemResult(body?.Success ?? false, body?.Reason);
        }
        catch (Exception ex)
        {
            _ = LogService.Instance.WriteLogAsync($"OemVerificationClient network call failed: {ex}", LogLevel.ERROR, false, null);
            return new OemResult(false, "network_error: " + ex.Message);
        }
    }

    private class ResponseBody
    {
        public bool Success { get; set; }
        public string? Reason { get; set; }
    }

    private class StatusBody
    {
        public bool? Hpe { get; set; }
        public bool? Dell { get; set; }
    }

    private class CredentialsBody
    {
        public bool Success { get; set; }
        public List<OemCredentialSet>? Credentials { get; set; }
    }
}
