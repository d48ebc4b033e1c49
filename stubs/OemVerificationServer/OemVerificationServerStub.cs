/*
 * Stand-in for the vendor (OEM) verification server that OemVerificationClient calls. It ALWAYS
 * REFUSES: request-code, confirm-code and manual-unlock answer success false with a reason code,
 * status reports both vendors locked, and credentials are never handed out. It listens on a
 * loopback prefix only.
 */
using System.Net;

namespace NetWorks.Stubs;

public static class OemVerificationServerStub
{
    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5073/"); Stop() the listener to end.</summary>
    public static HttpListener Start(string prefix) => HttpStub.Serve(prefix, request =>
    {
        string json = request.Url.AbsolutePath.TrimEnd('/') switch
        {
            "/oem/request-code" => "{\"success\":false,\"reason\":\"domain_not_recognized\"}",
            "/oem/confirm-code" => "{\"success\":false,\"reason\":\"expired_or_not_found\"}",
            "/oem/manual-unlock" => "{\"success\":false,\"reason\":\"invalid_key\"}",
            "/oem/status" => "{\"hpe\":false,\"dell\":false}",
            "/oem/credentials" => "{\"success\":false,\"credentials\":[]}",
            _ => null
        };
        return HttpStub.Json(json == null ? 404 : 200, json ?? "{\"success\":false,\"reason\":\"not_found\"}");
    });
}
