/*
 * Starts a program at the desktop user's normal (medium) rights. When NetWorks is not elevated this
 * is a plain Process.Start. When it is elevated, the program is started with a duplicate of the
 * desktop shell's (Explorer's) token through CreateProcessWithTokenW, so it does not inherit the
 * administrator token. Never throws: failures come back as false with the error text. Off Windows
 * it fails with a message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NetWorks.Services
{
    /// <summary>
    /// Two launch paths: a normal Process.Start when the process is not elevated, or a start with a
    /// copy of the desktop shell's token when it is. The caller owns any Process returned.
    /// </summary>
    public static class DeElevatedLauncher
    {
        /// <summary>
        /// This is the only access requested on the shell's process, and it is enough for
        /// OpenProcessToken to read that process's token.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// These rights are requested on the duplicated token. TOKEN_QUERY, TOKEN_DUPLICATE and
        /// TOKEN_ASSIGN_PRIMARY are what CreateProcessWithTokenW needs to start a process with it.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008, TOKEN_DUPLICATE = 0x0002, TOKEN_ASSIGN_PRIMARY = 0x0001,
            TOKEN_ADJUST_DEFAULT = 0x0080, TOKEN_ADJUST_SESSIONID = 0x0100;
        private const int SecurityImpersonation = 2;
        /// <summary>
        /// DuplicateTokenEx must produce a primary token (TokenPrimary) rather than an
        /// impersonation token, because a new process can only run under a primary token.
        /// </summary>
        private const int TokenPrimary = 1;
        /// <summary>
        /// The token path always passes CREATE_NO_WINDOW, so a console program gets no console
        /// window whether or not it is hidden.
        /// </summary>
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// These two are set only when the caller asks for a hidden start; otherwise the child uses
        /// its default show state.
        /// </summary>
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;

        /// <summary>
        /// The field order and widths must match the Win32 STARTUPINFOW layout exactly. cb must
        /// hold the marshalled size, or the call rejects the structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public nint lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public nint hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Returns the desktop shell's window, or 0 when no shell is running (for example, when
        /// Explorer has been closed).
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(nint process, uint access, out nint token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(nint existing, uint access, nint attributes,
            int impersonationLevel, int tokenType, out nint newToken);

        /// <summary>
        /// The command line is a StringBuilder because the Unicode API may write into that buffer,
        /// so an immutable string must not be passed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(nint token, int logonFlags, string? applicationName,
            System.Text.StringBuilder commandLine, uint creationFlags, nint environment, string? currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        /// <summary>
        /// useShellExecute true: the program is opened as the shell would open it, hidden (used for
        /// cmd.exe wrappers). false: started directly with no console window.
        /// </summary>
        public static bool TryLaunch(string exePath, string arguments, string? workingDirectory,
            out Process? process, out string error, bool useShellExecute = false)
        {
            // Both outs are set first, so every return, including the catch, leaves them defined.
            process = null;
            error = "";
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    error = "Starting a program at normal user rights needs Windows.";
                    return false;
                }

                // A process that is not elevated already runs at the user's rights, so it needs no
                // token work.
                if (!IsElevated())
                {
                    var psi = new ProcessStartInfo(exePath, arguments ?? "")
                    {
                        UseShellExecute = useShellExecute,
                        CreateNoWindow = !useShellExecute,
                        WindowStyle = useShellExecute ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                    };
                    if (!string.IsNullOrEmpty(workingDirectory)) psi.WorkingDirectory = workingDirectory;
                    process = Process.Start(psi);
                    if (process == null)
                    {
                        error = "The process did not start.";
                        return false;
                    }
                    return true;
                }

                // Here useShellExecute only means "hidden". The token path never uses shell
                // execute; it starts exePath directly.
                return TryLaunchWithShellToken(exePath, arguments ?? "", workingDirectory, useShellExecute, out process, out error);
            }
            catch (Exception ex)
            {
                process = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Under UAC a filtered (non-elevated) admin token does not report the Administrator role,
        /// so only an elevated process takes the shell-token path.
        /// </summary>
        private static bool IsElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static bool TryLaunchWithShellToken(string exePath, string arguments, string? workingDirectory,
            bool hidden, out Process? process, out string error)
        {
            process = null;
            error = "";
            nint shellProcess = 0, shellToken = 0, primaryToken = 0;
            try
            {
                var shellWindow = GetShellWindow();
                if (shellWindow == 0)
                {
                    error = "No desktop shell window was found (is Explorer running?).";
                    return false;
                }
                // The return value is ignored; a pid of 0 is the failure signal checked below.
                GetWindowThreadProcessId(shellWindow, out uint shellPid);
                if (shellPid == 0)
                {
                    error = "Couldn't find the desktop shell's process: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                shellProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, shellPid);
                if (shellProcess == 0)
                {
                    error = "Couldn't open the desktop shell's process: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }
                // Only TOKEN_DUPLICATE is needed on the source token, since it is only copied.
                if (!OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken))
                {
                    error = "Couldn't open the desktop shell's token: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }
                const uint access = TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_ASSIGN_PRIMARY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID;
                if (!DuplicateTokenEx(shellToken, access, 0, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    error = "Couldn't duplicate the desktop shell's token: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                // The window flags are set only when hidden; otherwise dwFlags stays 0.
                var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
                if (hidden)
                {
                    si.dwFlags = STARTF_USESHOWWINDOW;
                    si.wShowWindow = SW_HIDE;
                }
                // The path is quoted so that spaces cannot split it; the arguments are appended
                // unchanged. For example, C:\Program Files\t.exe with -v becomes "C:\Program
                // Files\t.exe" -v.
                var commandLine = new System.Text.StringBuilder($"\"{exePath}\" {arguments}");
                // Null makes the child start in this process's current directory.
                string? cwd = string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory;
                // The application name is null, so the program is taken from the first, quoted
                // token of the command line.
                if (!CreateProcessWithTokenW(primaryToken, 0, null, commandLine,
                        CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, 0, cwd, ref si, out var pi))
                {
                    error = "CreateProcessWithTokenW failed: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                try
                {
                    // GetProcessById throws if the child has already exited; TryLaunch's catch
                    // turns that into false. The Process object opens its own handle, so the
                    // handles returned by the API are closed either way.
                    process = Process.GetProcessById(pi.dwProcessId);
                }
                finally
                {
                    CloseHandle(pi.hThread);
                    CloseHandle(pi.hProcess);
                }
                return true;
            }
            finally
            {
                // Handles that were never opened stay 0, so a failure at any step closes only what
                // was actually acquired.
                if (primaryToken != 0) CloseHandle(primaryToken);
                if (shellToken != 0) CloseHandle(shellToken);
                if (shellProcess != 0) CloseHandle(shellProcess);
            }
        }
    }
}
