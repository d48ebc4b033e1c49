/*
 * Stand-in for the Lemon Squeezy licence API (POST .../activate, .../validate, .../deactivate)
 * that LemonSqueezyLicenseService and PortableAddonLicenseService call. It ALWAYS REFUSES:
 * activate answers "activated": false, validate "valid": false, deactivate "deactivated": false,
 * each with an "error" text, so no key ever passes. It listens on a loopback prefix only.
 */
using System.Net;
using System.Text;

namespace NetWorks.Stubs;

public static class LicenseServerStub
{
    public const string Refusal = "This licence server is a stand-in: every licence key is refused.";

    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5071/"); Stop() the listener to end.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { break; }
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                string field = path.EndsWith("/activate") ? "activated"
                             : path.EndsWith("/validate") ? "valid"
                             : path.EndsWith("/deactivate") ? "deactivated"
                             : null;
                string json = field == null
                    ? "{\"error\":\"Not found.\"}"
                    : $"{{\"{field}\":false,\"error\":\"{Refusal}\",\"license_key\":null,\"instance\":null,\"meta\":null}}";
                ctx.Response.StatusCode = field == null ? 404 : 400;
                byte[] body = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
