/*
 * Shared by the server stand-ins under stubs/: an HttpListener on a loopback prefix that answers
 * every request with what the stand-in's handler returns, until the listener is stopped.
 */
using System.Net;
using System.Text;

namespace NetWorks.Stubs;

public static class HttpStub
{
    public static HttpListener Serve(string prefix, Func<HttpListenerRequest, Task<(int Status, byte[] Body, string ContentType)>> answer)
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
                var (status, body, contentType) = await answer(ctx.Request);
                ctx.Response.StatusCode = status;
                if (contentType != null) ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    public static Task<(int Status, byte[] Body, string ContentType)> Json(int status, string json) =>
        Task.FromResult((status, Encoding.UTF8.GetBytes(json), "application/json"));
}
