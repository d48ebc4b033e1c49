/*
 * Turns the current user's start-with-Windows entry on and off, and reports whether it exists.
 * Enabling writes the running executable's path, in quotes, under a fixed value name in the HKCU
 * Run key. Disabling deletes that value. Neither method throws: a failed write is logged and a
 * failed read counts as off.
 */
using System;
using Microsoft.Win32;
using NetWorks.Services;

namespace NetWorks.Helpers;

/// <summary>
/// Manages HKCU\Software\Microsoft\Windows\CurrentVersion\Run so NetWorks can start with Windows.
/// Writes a quoted path to the running executable (portable-safe).
/// </summary>
public static class RegistryHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "NetWorks";

    public static void SetStartWithWindows(bool enable)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key is left alone rather than created, so nothing is written in that
            // case.
            if (key == null)
                return;

            if (enable)
            {
                // ProcessPath is tried first and the main module's file name is the fallback; if
                // both are empty, nothing is written.
                string? exe = Environment.ProcessPath
                              ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe))
                    return;

                // The quotes keep a path with spaces, such as one under Program Files, read as a
                // single path when Windows runs the entry.
                key.SetValue(ValueName, $"\"{exe}\"", RegistryValueKind.String);
            }
            else
            {
                // Deleting an absent value does nothing, so turning the option off twice is
                // harmless.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // The log write is not awaited, and the registry stays as it was.
            _ = LogService.Instance.WriteLogAsync($"Failed to update Start with Windows registry entry: {ex.Message}", LogLevel.ERROR);
        }
    }

    public static bool IsStartWithWindowsEnabled()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // Any value under this name counts as enabled, whatever path it holds.
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }
}
