/*
 * Stand-in for the licence-key recovery server that LicenseRecoveryClient calls
 * (POST /license/recover/request-code and /license/recover/confirm-code). It ALWAYS REFUSES with
 * {"success":false,"reason":"verification_failed"}: no code is sent and no seat is freed. It
 * listens on a loopback prefix only.
 */
using System.Net;
using System.Text;

namespace NetWorks.Stubs;

public static class LicenseRecoveryServerStub
{
    public const string Reason = "verification_failed";

    /// <summary>Starts answering on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5072/"); Stop() the listener to end.</summary>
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
                bool known = ctx.Request.Url.AbsolutePath.StartsWith("/license/recover/");
                byte[] body = Encoding.UTF8.GetBytes(known
                    ? $"{{\"success\":false,\"reason\":\"{Reason}\"}}"
                    : "{\"success\":false,\"reason\":\"not_found\"}");
                ctx.Response.StatusCode = known ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
