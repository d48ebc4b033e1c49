/*
 * The application log. Every line has the registered secrets scrubbed out, is time-stamped, kept
 * in a ring of recent lines (MainWindow.GetGlobalLog), raised through LogMessageReceived and
 * appended to a daily file NetWorks_yyyyMMdd.log in the Logs folder of the data directory. DEBUG
 * lines reach the file only in diagnostic mode (the launcher's --diag flag).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetWorks.Helpers;

namespace NetWorks.Services;

public class LogService
{
    private const int MaxRecentLines = 500;

    private static readonly object SecretsLock = new();
    private static readonly List<string> Secrets = new();

    private readonly object _recentLock = new();
    private readonly Queue<string> _recent = new();
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public static LogService Instance { get; } = new LogService();

    /// <summary>Raised with the scrubbed message and its level for every line.</summary>
    public static event Action<string, LogLevel>? LogMessageReceived;

    /// <summary>Set by App from the --diag flag: DEBUG lines then go to the log file too.</summary>
    public static bool DiagnosticMode { get; set; }

    public static string LogDirectory => Path.Combine(SettingsManager.AppDataPath, "Logs");

    /// <summary>Adds a secret (password, key) that is replaced by *** in everything logged.</summary>
    public static void RegisterSensitiveValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        lock (SecretsLock)
        {
            if (!Secrets.Contains(value)) Secrets.Add(value);
        }
    }

    public static string Scrub(string message)
    {
        lock (SecretsLock)
        {
            foreach (var secret in Secrets.OrderByDescending(s => s.Length))
                message = message.Replace(secret, "***");
        }
        return message;
    }

    public async Task WriteLogAsync(string message, LogLevel severity = LogLevel.INFO, bool isConsoleOutput = true,
        object? source = null, bool logToFile = true)
    {
        var text = Scrub(message ?? "");
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{severity}] {text}";

        lock (_recentLock)
        {
            _recent.Enqueue(line);
            while (_recent.Count > MaxRecentLines) _recent.Dequeue();
        }

        try { LogMessageReceived?.Invoke(text, severity); } catch { }

        if (!logToFile || (severity == LogLevel.DEBUG && !DiagnosticMode)) return;

        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var file = Path.Combine(LogDirectory, $"NetWorks_{DateTime.Now:yyyyMMdd}.log");
            await File.AppendAllTextAsync(file, line + Environment.NewLine).ConfigureAwait(false);
        }
        catch
        {
            // A log file that cannot be written must not break the caller.
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>The recent lines, oldest first.</summary>
    public string GetRecentLines()
    {
        lock (_recentLock) return string.Join(Environment.NewLine, _recent);
    }
}
