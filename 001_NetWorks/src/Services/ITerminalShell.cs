/*
 * Contract shared by the pseudo-console and redirected-process shells: callers start the shell,
 * subscribe to output and close events, push input and interrupts, then stop or dispose it.
 */
using System;
using System.Threading.Tasks;

namespace NetWorks.Services
{
    public interface ITerminalShell : IDisposable
    {
        event Action<string> OutputReceived;
        event Action ShellClosed;

        bool IsActive { get; }

        string Prompt { get; set; }

        /// <summary>
        /// Failure comes back as a tuple instead of an exception, with ok false and error holding
        /// the message.
        /// </summary>
        Task<(bool ok, string error)> StartAsync(Func<string, bool, bool>? hostKeyCallback = null);
        Task StopAsync();
        Task WriteAsync(string text);

        // Send a raw VT sequence. Use WriteAsync for line input and SendInterruptAsync for Ctrl+C.
        Task WriteRawAsync(string sequence);
        Task SendInterruptAsync();

        // Inform the PTY that the terminal viewport has resized, in character cells.
        // No-op for non-PTY shells.
        void Resize(int cols, int rows) { }
    }
}
