/*
 * Stand-in for the Lemon Squeezy licence API (POST .../activate, .../validate, .../deactivate)
 * that LemonSqueezyLicenseService and PortableAddonLicenseService call. It ALWAYS REFUSES:
 * activate answers "activated": false, validate "valid": false, deactivate "deactivated": false,
 * each with an "error" text, so no key ever passes. It listens on a loopback prefix only.
 */
using System.Net;

namespace NetWorks.Stubs;

public static class LicenseServerStub
{
    public const string Refusal = "This licence server is a stand-in: every licence key is refused.";

    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5071/"); Stop() the listener to end.</summary>
    public static HttpListener Start(string prefix) => HttpStub.Serve(prefix, request =>
    {
        string path = request.Url.AbsolutePath.TrimEnd('/');
        string field = path.EndsWith("/activate") ? "activated"
                     : path.EndsWith("/validate") ? "valid"
                     : path.EndsWith("/deactivate") ? "deactivated"
                     : null;
        return field == null
            ? HttpStub.Json(404, "{\"error\":\"Not found.\"}")
            : HttpStub.Json(400, $"{{\"{field}\":false,\"error\":\"{Refusal}\",\"license_key\":null,\"instance\":null,\"meta\":null}}");
    });
}
