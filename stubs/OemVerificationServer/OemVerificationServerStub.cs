/*
 * Stand-in for the vendor (OEM) verification server that OemVerificationClient calls. It ALWAYS
 * REFUSES: request-code, confirm-code and manual-unlock answer success false with a reason code,
 * status reports both vendors locked, and credentials are never handed out. It listens on a
 * loopback prefix only.
 */
using System.Net;
using System.Text;

namespace NetWorks.Stubs;

public static class OemVerificationServerStub
{
    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5073/"); Stop() the listener to end.</summary>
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
                string json = ctx.Request.Url.AbsolutePath.TrimEnd('/') switch
                {
                    "/oem/request-code" => "{\"success\":false,\"reason\":\"domain_not_recognized\"}",
                    "/oem/confirm-code" => "{\"success\":false,\"reason\":\"expired_or_not_found\"}",
                    "/oem/manual-unlock" => "{\"success\":false,\"reason\":\"invalid_key\"}",
                    "/oem/status" => "{\"hpe\":false,\"dell\":false}",
                    "/oem/credentials" => "{\"success\":false,\"credentials\":[]}",
                    _ => null
                };
                ctx.Response.StatusCode = json == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(json ?? "{\"success\":false,\"reason\":\"not_found\"}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
