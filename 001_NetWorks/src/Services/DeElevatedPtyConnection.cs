/*
 * Provides a Porta.Pty terminal connection whose shell runs in a de-elevated helper process.
 * Create makes one uniquely named duplex pipe that medium-integrity processes can open, launches
 * NetWorks.TerminalHost.exe through DeElevatedLauncher, waits for it to connect and sends a Launch
 * frame describing the shell. A background loop turns incoming Data frames into bytes on
 * ReaderStream and stops on an Exited frame or a closed pipe. WriterStream, Resize and Kill send
 * frames back under one shared write lock, so frames from different threads never interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Newtonsoft.Json;
using Porta.Pty;
using Microsoft.Win32.SafeHandles;

namespace NetWorks.Services;

/// <summary>
/// Implements an IPtyConnection that communicates with a de-elevated helper process via a named pipe.
/// </summary>
public sealed class DeElevatedPtyConnection : IPtyConnection
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bInheritHandle;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string StringSecurityDescriptor,
        uint SDRevision,
        out nint SecurityDescriptor,
        nint SecurityDescriptorSize);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafePipeHandle CreateNamedPipeW(
        string lpName,
        uint dwOpenMode,
        uint dwPipeMode,
        uint nMaxInstances,
        uint nOutBufferSize,
        uint nInBufferSize,
        uint nDefaultTimeOut,
        ref SECURITY_ATTRIBUTES lpSecurityAttributes);

    /// <summary>
    /// Releases the descriptor memory that the SDDL conversion allocates.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);
    private readonly NamedPipeServerStream _pipe;
    private readonly Process _helperProcess;
    /// <summary>
    /// Cancelled only by Dispose; it stops the read loop and any frame read in progress.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The read loop fills the writer side and ReaderStream drains the reader side, so consumers
    /// see plain terminal bytes and never frames.
    /// </summary>
    private readonly Pipe _internalPipe = new();
    /// <summary>
    /// Held across each frame's header and payload; every sender on _pipe must pass this same lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Stays -1 unless an Exited frame with exactly a 4-byte payload arrives.
    /// </summary>
    private int _exitCode = -1;
    private bool _disposed;

    public Stream ReaderStream { get; }
    public Stream WriterStream { get; }
    /// <summary>
    /// The helper's process id, not that of the shell it hosts.
    /// </summary>
    public int Pid => _helperProcess.Id;
    public int ExitCode => _exitCode;

    public event EventHandler<PtyExitedEventArgs>? ProcessExited;

    private DeElevatedPtyConnection(NamedPipeServerStream pipe, Process helperProcess)
    {
        _pipe = pipe;
        _helperProcess = helperProcess;

        ReaderStream = _internalPipe.Reader.AsStream();
        WriterStream = new PtyWriterStream(this);

        _ = ReadLoopAsync();
    }

    /// <summary>
    /// Frame types other than Data and Exited are skipped. However the loop ends (Exited, clean
    /// close, cancellation or a broken pipe), it completes the internal writer so ReaderStream
    /// reads return 0, then raises ProcessExited once.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var result = await TerminalProtocol.ReadFrameAsync(_pipe, _cts.Token);
                if (result == null) break;

                if (result.Value.Type == TerminalProtocol.Data)
                {
                    // PipeWriter data only becomes readable after FlushAsync, so each frame's
                    // bytes reach ReaderStream at once.
                    await _internalPipe.Writer.WriteAsync(result.Value.Payload, _cts.Token);
                    await _internalPipe.Writer.FlushAsync(_cts.Token);
                }
                else if (result.Value.Type == TerminalProtocol.Exited)
                {
                    if (result.Value.Payload.Length == 4)
                    {
                        // Read in machine byte order: payload 01 00 00 00 gives exit code 1 on
                        // little-endian Windows.
                        _exitCode = BitConverter.ToInt32(result.Value.Payload, 0);
                    }
                    break;
                }
            }
        }
        catch
        {
            // Ignore broken pipe
        }

        _internalPipe.Writer.Complete();
        // Handlers receive null instead of PtyExitedEventArgs and should read ExitCode.
        ProcessExited?.Invoke(this, null!);
    }

    /// <summary>
    /// Throws on descriptor, pipe, launch or connection failure after disposing the pipe. A Launch
    /// frame that fails to write is swallowed by WriteFrameAsync, so that failure only shows later
    /// as the read loop ending.
    /// </summary>
    public static DeElevatedPtyConnection Create(string app, string[] commandLine, string cwd, int cols, int rows)
    {
        // The same 32-hex-digit id names the pipe and is the helper's only argument.
        var childId = Guid.NewGuid().ToString("N");
        var pipeName = $"NetWorks-Terminal-{childId}";
        var pipeFullName = $@"\\.\pipe\{pipeName}";

        string userSid;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            userSid = identity.User?.Value ?? throw new InvalidOperationException("Couldn't determine the current user SID.");
        }

        // Full access for the current user plus a medium no-write-up label, so the de-elevated
        // helper can open the pipe.
        var sddl = $"D:(A;;GA;;;{userSid})S:(ML;;NW;;;ME)";
        const uint SDDL_REVISION_1 = 1;
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, out var pSd, nint.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Couldn't build the pipe security descriptor.");
        }

        NamedPipeServerStream pipe;
        try
        {
            var sa = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = pSd,
                bInheritHandle = false,
            };

            const uint DUPLEX = 0x00000003;
            const uint FILE_FLAG_OVERLAPPED = 0x40000000;
            const uint PIPE_TYPE_BYTE = 0x00000000;
            const uint PIPE_READMODE_BYTE = 0x00000000;
            const uint PIPE_WAIT = 0x00000000;

            var handle = CreateNamedPipeW(
                pipeFullName,
                DUPLEX | FILE_FLAG_OVERLAPPED,
                PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT,
                1,
                8192,
                8192,
                0,
                ref sa);

            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Couldn't create the named pipe.");
            }

            pipe = new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, handle);
        }
        finally
        {
            // Freed whether or not creation succeeded; the descriptor is only needed during
            // CreateNamedPipeW.
            LocalFree(pSd);
        }

        try
        {
            // The wait starts before the helper launches, so a connection made right away is not
            // missed.
            var connectTask = pipe.WaitForConnectionAsync();

            var exePath = Path.Combine(AppContext.BaseDirectory, "NetWorks.TerminalHost.exe");
            if (!DeElevatedLauncher.TryLaunch(exePath, childId, "", out var process, out var launchError, useShellExecute: false))
            {
                throw new Win32Exception($"Failed to launch terminal helper: {launchError}");
            }

            if (process == null)
            {
                throw new InvalidOperationException("Helper process was null after launch.");
            }

            var helperProcess = process;

            // Wait for the helper to connect (10s timeout)
            if (!connectTask.Wait(10000))
            {
                // On timeout the helper is killed, ignoring errors, and the catch below disposes
                // the pipe.
                try { helperProcess.Kill(); } catch { }
                throw new Win32Exception("Helper process failed to connect within timeout.");
            }

            // Constructing the connection starts its read loop before the Launch frame goes out.
            var conn = new DeElevatedPtyConnection(pipe, helperProcess);

            // Send Launch Command
            var req = new { App = app, CommandLine = commandLine, Cwd = cwd, Cols = cols, Rows = rows };
            // Newtonsoft writes the property names as declared, e.g.
            // {"App":"cmd.exe","CommandLine":["cmd.exe"],"Cwd":"C:\\","Cols":120,"Rows":30}, which
            // is then UTF-8 encoded.
            var json = JsonConvert.SerializeObject(req);
            var payload = Encoding.UTF8.GetBytes(json);

            // Blocks until the frame is written and takes the connection's lock, so it cannot
            // interleave with a WriterStream write.
            TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Launch, payload, conn._writeLock).Wait();

            return conn;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    public bool WaitForExit(int milliseconds)
    {
        // Waits on the helper process rather than on an Exited frame.
        return _helperProcess.WaitForExit(milliseconds);
    }

    public void Kill()
    {
        try
        {
            // Not awaited, so Kill returns before the frame is written; the lock still keeps it
            // from interleaving with other frames.
            TerminalProtocol.WriteFrameAsync(_pipe, TerminalProtocol.Kill, Array.Empty<byte>(), _writeLock);
        }
        catch { }
    }

    public void Resize(int cols, int rows)
    {
        // Cols then rows as 4-byte integers in machine byte order: 120 and 30 give 78 00 00 00 1E
        // 00 00 00.
        var payload = new byte[8];
        BitConverter.GetBytes(cols).CopyTo(payload, 0);
        BitConverter.GetBytes(rows).CopyTo(payload, 4);

        try
        {
            TerminalProtocol.WriteFrameAsync(_pipe, TerminalProtocol.Resize, payload, _writeLock);
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The read loop then completes ReaderStream and raises ProcessExited, but the helper is
        // not killed. Frames sent afterwards find the lock disposed and are dropped inside
        // WriteFrameAsync.
        _cts.Cancel();
        try { _pipe.Dispose(); } catch { }
        try { _writeLock.Dispose(); } catch { }
        try { _helperProcess.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }

    /// <summary>
    /// Each write becomes one Data frame holding exactly the requested slice. Flush does nothing
    /// because WriteFrameAsync flushes every frame itself.
    /// </summary>
    private class PtyWriterStream : Stream
    {
        private readonly DeElevatedPtyConnection _conn;
        public PtyWriterStream(DeElevatedPtyConnection conn) => _conn = conn;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            var payload = new byte[count];
            Array.Copy(buffer, offset, payload, 0, count);
            // Blocks until the frame is sent; a zero count still sends a header-only Data frame.
            TerminalProtocol.WriteFrameAsync(_conn._pipe, TerminalProtocol.Data, payload, _conn._writeLock).Wait();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var payload = new byte[count];
            Array.Copy(buffer, offset, payload, 0, count);
            await TerminalProtocol.WriteFrameAsync(_conn._pipe, TerminalProtocol.Data, payload, _conn._writeLock, cancellationToken);
        }
    }
}
