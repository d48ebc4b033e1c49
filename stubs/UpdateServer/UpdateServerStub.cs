/*
 * Stand-in for the update server that UpdateService calls: it serves the files of one folder
 * (version.json and version.json.sig) by name, ignoring the query string, and answers 404 for
 * anything else. It signs nothing; the app still refuses a version.json whose .sig was not made
 * with the maker's key. It listens on a loopback prefix only.
 */
using System.Net;

namespace NetWorks.Stubs;

public static class UpdateServerStub
{
    /// <summary>Serves <paramref name="folder"/> on <paramref name="prefix"/> (e.g. "http://127.0.0.1:5074/"); Stop() the listener to end.</summary>
    public static HttpListener Start(string prefix, string folder) => HttpStub.Serve(prefix, async request =>
    {
        // Only the last path segment is used, so nothing outside the folder can be read.
        string file = Path.Combine(folder, Path.GetFileName(request.Url.AbsolutePath));
        return request.HttpMethod == "GET" && File.Exists(file)
            ? (200, await File.ReadAllBytesAsync(file), null)
            : (404, Array.Empty<byte>(), null);
    });
}
