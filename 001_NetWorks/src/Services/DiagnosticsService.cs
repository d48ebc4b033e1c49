/*
 * Static events let any code broadcast diagnostic output or error lines; SimOutput and SimError
 * raise them, doing nothing when unsubscribed.
 */
using System;

namespace NetWorks.Services
{
    public class DiagnosticsService
    {
        // Mock events
        public static event Action<string>? OutputReceived;
        public static event Action<string>? ErrorReceived;

        public void StopCurrentProcess() { }

        public static void SimOutput(string msg) => OutputReceived?.Invoke(msg);
        public static void SimError(string msg) => ErrorReceived?.Invoke(msg);
    }
}
