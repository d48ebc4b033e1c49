/*
 * Stand-in for the licence-key recovery server that LicenseRecoveryClient calls
 * (POST /license/recover/request-code and /license/recover/confirm-code). It ALWAYS REFUSES with
 * {"success":false,"reason":"verification_failed"}: no code is sent and no seat is freed. It
 * listens on a loopback prefix only.
 */
using System.Net;

namespace NetWorks.Stubs;

public static class LicenseRecoveryServerStub
{
    public const string Reason = "verification_failed";

    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5072/"); Stop() the listener to end.</summary>
    public static HttpListener Start(string prefix) => HttpStub.Serve(prefix, request =>
        request.Url.AbsolutePath.StartsWith("/license/recover/")
            ? HttpStub.Json(200, $"{{\"success\":false,\"reason\":\"{Reason}\"}}")
            : HttpStub.Json(404, "{\"success\":false,\"reason\":\"not_found\"}"));
}
