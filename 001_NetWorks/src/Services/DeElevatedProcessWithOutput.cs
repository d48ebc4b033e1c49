/*
 * Runs a program at normal user rights and streams its standard output and error back as text
 * lines. TryStart creates two uniquely named pipes, then has DeElevatedLauncher start cmd.exe with
 * the program's output redirected into them. Each pipe gets a descriptor that gives the current
 * user full access and a medium integrity label. The returned object owns the cmd.exe process and
 * both pipe servers. Callers subscribe to the two events and then call BeginReadingOutput, which
 * starts one background loop per pipe that raises an event for every line.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace NetWorks.Services
{
    public sealed class DeElevatedProcessWithOutput : IDisposable
    {
        /// <summary>
        /// Mirrors the Win32 SECURITY_ATTRIBUTES layout: nLength must be the marshalled struct
        /// size, and bInheritHandle is marshalled as a 4-byte BOOL that stays false here.
        /// </summary>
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

        /// <summary>
        /// Called directly rather than through the managed pipe constructors so the custom
        /// descriptor is applied at creation; failure shows as an invalid handle, with the reason
        /// in GetLastWin32Error.
        /// </summary>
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
        /// The cmd.exe wrapper rather than the target program; HasExited, WaitForExit and Kill all
        /// act on it.
        /// </summary>
        private readonly Process _process;
        private readonly NamedPipeServerStream _stdout;
        private readonly NamedPipeServerStream _stderr;
        private bool _disposed;

        /// <summary>
        /// Raised once per line, without its terminator, on the thread the read loop resumes on,
        /// which after ConfigureAwait(false) is usually a thread-pool thread, so UI handlers must
        /// marshal back themselves.
        /// </summary>
        public event Action<string>? OutputDataReceived;
        public event Action<string>? ErrorDataReceived;

        private DeElevatedProcessWithOutput(Process process, NamedPipeServerStream stdout, NamedPipeServerStream stderr)
        {
            _process = process;
            _stdout = stdout;
            _stderr = stderr;
        }

        /// <summary>
        /// Nothing is read before this runs, and lines read while no handler is attached are
        /// dropped, so subscribe to both events first.
        /// </summary>
        public void BeginReadingOutput()
        {
            _ = PumpLinesAsync(_stdout, line => OutputDataReceived?.Invoke(line));
            _ = PumpLinesAsync(_stderr, line => ErrorDataReceived?.Invoke(line));
        }

        /// <summary>
        /// Waits for cmd.exe to open the pipe as a client, then reads UTF-8 lines until the writing
        /// side closes it.
        /// </summary>
        private static async Task PumpLinesAsync(NamedPipeServerStream stream, Action<string> onLine)
        {
            try
            {
                await stream.WaitForConnectionAsync().ConfigureAwait(false);
            }
            catch
            {
                // A failed or aborted wait, for example because Dispose closed the pipe first,
                // ends the loop without raising anything.
                return;
            }

            // StreamReader disposes the pipe stream when the loop ends, so each pipe closes as
            // soon as its output is finished.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // The three exceptions caught below end the loop quietly; subscribers only notice that
            // events stop.
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
                {
                    onLine(line);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public bool HasExited => _process.HasExited;

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        /// <summary>
        /// Any exception, such as the process exiting between the check and the kill, is swallowed,
        /// so calling Kill on a finished wrapper is harmless.
        /// </summary>
        public void Kill()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repeat calls do nothing, and each resource is released in its own try so one failure
        /// cannot leave the others open. This does not end the process, so call Kill first if the
        /// program must stop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _process.Dispose();
            }
            catch
            {
            }

            try
            {
                _stdout.Dispose();
            }
            catch
            {
            }

            try
            {
                _stderr.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// On success, result holds the running wrapper and error is empty. On any failure, result
        /// is null, error holds the message and no exception escapes.
        /// </summary>
        public static bool TryStart(
            string exePath,
            string arguments,
            string? workingDirectory,
            out DeElevatedProcessWithOutput? result,
            out string error)
        {
            result = null;

            try
            {
                // GUIDs in N format (32 hex digits) give every call its own pipe names, so
                // concurrent runs cannot collide.
                var stdoutName = $"NetWorks_Out_{Guid.NewGuid():N}";
                var stderrName = $"NetWorks_Err_{Guid.NewGuid():N}";

                var sa = new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                    lpSecurityDescriptor = BuildMediumIntegritySecurityDescriptor(),
                };

                // Duplex access with overlapped I/O, which the async server streams below need;
                // the zero values select byte mode and blocking waits.
                const uint DUPLEX = 0x00000003;
                const uint FILE_FLAG_OVERLAPPED = 0x40000000;
                const uint PIPE_TYPE_BYTE = 0x00000000;
                const uint PIPE_READMODE_BYTE = 0x00000000;
                const uint PIPE_WAIT = 0x00000000;

                var stdoutHandle = CreateNamedPipeW(
                    $@"\\.\pipe\{stdoutName}",
                    DUPLEX | FILE_FLAG_OVERLAPPED,
                    PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT,
                    1,
                    8192,
                    8192,
                    0,
                    ref sa);

                var stderrHandle = CreateNamedPipeW(
                    $@"\\.\pipe\{stderrName}",
                    DUPLEX | FILE_FLAG_OVERLAPPED,
                    PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT,
                    1,
                    8192,
                    8192,
                    0,
                    ref sa);

                // Both pipes have copied the descriptor, so the LocalAlloc'd block can be released.
                Marshal.FreeHGlobal(sa.lpSecurityDescriptor);

                if (stdoutHandle.IsInvalid || stderrHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Couldn't create the named pipes.");
                }

                var stdoutServer = new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, stdoutHandle);
                var stderrServer = new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, stderrHandle);

                // cmd /c strips the outermost quotes, leaving the quoted path, the arguments and
                // both redirections; for C:\Tools\tool.exe and -v this builds /c
                // ""C:\Tools\tool.exe" -v > \\.\pipe\NetWorks_Out_<guid> 2>
                // \\.\pipe\NetWorks_Err_<guid>".
                var cmdArgs = $@"/c """"{exePath}"" {arguments} > \\.\pipe\{stdoutName} 2> \\.\pipe\{stderrName}""";

                if (!DeElevatedLauncher.TryLaunch("cmd.exe", cmdArgs, null, out var process, out var launchError, useShellExecute: true))
                {
                    // No wrapper will own the servers on this path, so they are released here.
                    stdoutServer.Dispose();
                    stderrServer.Dispose();
                    error = "DeElevatedLauncher failed: " + launchError;
                    return false;
                }

                if (process == null)
                {
                    throw new Exception("Process was null.");
                }

                result = new DeElevatedProcessWithOutput(process, stdoutServer, stderrServer);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The SDDL's DACL grants the current user generic all access, and its SACL sets a medium
        /// mandatory label with no-write-up, which blocks writes only from processes below medium
        /// integrity. A missing SID or a failed conversion throws, and TryStart turns either into
        /// an error string.
        /// </summary>
        private static nint BuildMediumIntegritySecurityDescriptor()
        {
            string userSid;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                userSid = identity.User?.Value ?? throw new InvalidOperationException("Couldn't determine the current user SID.");
            }

            var sddl = $"D:(A;;GA;;;{userSid})S:(ML;;NW;;;ME)";
            const uint SDDL_REVISION_1 = 1;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, out var pSd, nint.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Couldn't build the pipe security descriptor.");
            }
            return pSd;
        }
    }
}
