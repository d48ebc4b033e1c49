/*
 * Global feed of interactive shell output. TerminalSession raises one line at a time, with the
 * ANSI sequences stripped, so listeners such as the diagnostics view can watch ping replies typed
 * into the terminal. Text appended by the app itself (ping/MTR consoles, AppendText) is not fed.
 */
using System;

namespace NetWorks.Services
{
    public static class TerminalService
    {
        public static event Action<string>? GlobalOutputReceived;

        internal static void RaiseGlobalOutput(string line) => GlobalOutputReceived?.Invoke(line);
    }
}
