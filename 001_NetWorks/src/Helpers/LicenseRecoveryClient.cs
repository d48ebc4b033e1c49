/*
 * Sends the two steps of licence-key recovery as JSON POSTs: RequestCodeAsync sends the key and
 * email so a code can be issued, and ConfirmCodeAsync sends the same pair plus that code. Both
 * read the reply into ResponseBody and never throw to the caller; an empty body or missing success
 * reads as failure, and exceptions are logged and returned with a "network_error: " reason. Only
 * the confirm step passes DeactivatedCount back.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using NetWorks.Services;

namespace NetWorks.Helpers;

/// <summary>
/// Calls the license-recovery endpoints: request-code and confirm-code.
/// </summary>
public static class LicenseRecoveryClient
{
    /// <summary>Settable inside the assembly so that tests can point it at a loopback stand-in.</summary>
    internal static string BaseUrl { get; set; } = "https://license-recovery.example";
    /// <summary>
    /// One client is shared by both calls, and a timeout after 15 seconds is caught and reported as
    /// a network error.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public record RecoveryResult(bool Success, string? Reason, int? DeactivatedCount = null);

    public static async Task<RecoveryResult> RequestCodeAsync(string licenseKey, string email)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(
                $"{BaseUrl}/license/recover/request-code",
                new RequestCodeRequest(licenseKey, email));
            // The HTTP status is not checked, so a server error that still returns JSON is decoded
            // like any other reply, and a non-JSON body throws into the catch.
            var body = await response.Content.ReadFromJsonAsync<ResponseBody>();
            // A null body gives Success false with a null Reason.
            return new RecoveryResult(body?.Success ?? false, body?.Reason);
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync($"LicenseRecoveryClient network call failed: {ex}", LogLevel.ERROR);
            return new RecoveryResult(false, "network_error: " + ex.Message);
        }
    }

    public static async Task<RecoveryResult> ConfirmCodeAsync(string licenseKey, string email, string code)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(
                $"{BaseUrl}/license/recover/confirm-code",
                new ConfirmCodeRequest(licenseKey, email, code));
            var body = await response.Content.ReadFromJsonAsync<ResponseBody>();
            return new RecoveryResult(body?.Success ?? false, body?.Reason, body?.DeactivatedCount);
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync($"LicenseRecoveryClient network call failed: {ex}", LogLevel.ERROR);
            return new RecoveryResult(false, "network_error: " + ex.Message);
        }
    }

    /// <summary>
    /// The explicit JSON names fix the camel-case keys sent for each field.
    /// </summary>
    public record RequestCodeRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("licenseKey")] string LicenseKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email);
    /// <summary>
    /// No property names are given here, so decoding uses ReadFromJsonAsync's default web options,
    /// which match field names without regard to case.
    /// </summary>
    public class ResponseBody
    {
        public bool Success { get; set; }
        public string? Reason { get; set; }
        public int? DeactivatedCount { get; set; }
    }
    public record ConfirmCodeRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("licenseKey")] string LicenseKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code);
}
