/*
 * NetWorks.TerminalHost: started by DeElevatedPtyConnection (at normal user rights) with one
 * argument, the 32-hex child id. It connects the pipe NetWorks-Terminal-<id>, reads the Launch
 * frame (JSON App, CommandLine, Cwd, Cols, Rows), spawns that program in a PTY through Porta.Pty
 * and relays: PTY output as Data frames; Data frames to the PTY input; Resize and Kill frames to
 * the PTY. When the program exits it sends an Exited frame with the exit code and ends; when the
 * pipe closes first it kills the program.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using NetWorks.Services;
using Porta.Pty;

namespace NetWorks.TerminalHost;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("usage: NetWorks.TerminalHost <child-id>");
            return 2;
        }
        try
        {
            return await HostRelay.RunAsync(args[0].Trim());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("NetWorks.TerminalHost: " + ex.Message);
            return 1;
        }
    }
}

public static class HostRelay
{
    public const string PipePrefix = "NetWorks-Terminal-";

    /// <summary>The Launch frame's JSON, as DeElevatedPtyConnection.Create writes it.</summary>
    private sealed class LaunchRequest
    {
        public string? App { get; set; }
        public string[]? CommandLine { get; set; }
        public string? Cwd { get; set; }
        public int Cols { get; set; }
        public int Rows { get; set; }
    }

    /// <summary>Connects the app's pipe (10 s at most) and relays until the program or the pipe ends.</summary>
    public static async Task<int> RunAsync(string childId, CancellationToken ct = default)
    {
        using var pipe = new NamedPipeClientStream(".", PipePrefix + childId, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000, ct);
        return await RelayAsync(pipe, ct);
    }

    /// <summary>
    /// Returns 0 after a relayed exit or a closed pipe, 3 when the first frame is not a valid
    /// Launch, 4 when the program cannot be spawned (the app then gets the error text and
    /// Exited -1).
    /// </summary>
    public static async Task<int> RelayAsync(Stream pipe, CancellationToken ct = default)
    {
        using var writeLock = new SemaphoreSlim(1, 1);

        var first = await TerminalProtocol.ReadFrameAsync(pipe, ct);
        if (first == null || first.Value.Type != TerminalProtocol.Launch) return 3;

        LaunchRequest? req;
        try { req = JsonSerializer.Deserialize<LaunchRequest>(first.Value.Payload); }
        catch (JsonException) { req = null; }
        if (req == null || string.IsNullOrEmpty(req.App)) return 3;

        IPtyConnection pty;
        try
        {
            pty = await PtyProvider.SpawnAsync(new PtyOptions
            {
                Name = "NetWorks Terminal",
                App = req.App,
                CommandLine = req.CommandLine ?? Array.Empty<string>(),
                Cwd = string.IsNullOrEmpty(req.Cwd) || !Directory.Exists(req.Cwd) ? Environment.CurrentDirectory : req.Cwd,
                Cols = req.Cols > 0 ? req.Cols : 120,
                Rows = req.Rows > 0 ? req.Rows : 30,
                VerbatimCommandLine = false,
            }, ct);
        }
        catch (Exception ex)
        {
            var msg = Encoding.UTF8.GetBytes($"[TerminalHost] Couldn't start {req.App}: {ex.Message}\r\n");
            await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Data, msg, writeLock, ct);
            await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Exited, BitConverter.GetBytes(-1), writeLock, ct);
            return 4;
        }

        using (pty)
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            pty.ProcessExited += (_, e) => exited.TrySetResult(e?.ExitCode ?? pty.ExitCode);
            // The program may have ended before the handler was attached.
            if (pty.WaitForExit(0)) exited.TrySetResult(pty.ExitCode);

            var outputPump = Task.Run(async () =>
            {
                var buffer = new byte[8192];
                try
                {
                    while (true)
                    {
                        int n = await pty.ReaderStream.ReadAsync(buffer.AsMemory(), cts.Token);
                        if (n <= 0) break;
                        await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Data, buffer.AsSpan(0, n).ToArray(), writeLock, cts.Token);
                    }
                }
                catch { /* PTY closed */ }
            });

            var inputPump = Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        var frame = await TerminalProtocol.ReadFrameAsync(pipe, cts.Token);
                        if (frame == null) break;
                        var (type, payload) = frame.Value;
                        if (type == TerminalProtocol.Data && payload.Length > 0)
                        {
                            await pty.WriterStream.WriteAsync(payload, cts.Token);
                            await pty.WriterStream.FlushAsync(cts.Token);
                        }
                        else if (type == TerminalProtocol.Resize && payload.Length >= 8)
                        {
                            pty.Resize(BitConverter.ToInt32(payload, 0), BitConverter.ToInt32(payload, 4));
                        }
                        else if (type == TerminalProtocol.Kill)
                        {
                            pty.Kill();
                        }
                    }
                }
                catch { /* pipe broken */ }
            });

            if (await Task.WhenAny(exited.Task, inputPump) != exited.Task)
            {
                // The app closed the pipe (its Kill frame may not have been sent): end the program.
                try { pty.Kill(); } catch { }
                await Task.WhenAny(exited.Task, Task.Delay(2000));
                cts.Cancel();
                return 0;
            }

            // Let the last output reach the app before Exited.
            await Task.WhenAny(outputPump, Task.Delay(2000));
            await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Exited, BitConverter.GetBytes(exited.Task.Result), writeLock, CancellationToken.None);
            cts.Cancel();
            return 0;
        }
    }
}
