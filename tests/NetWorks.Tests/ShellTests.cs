/*
 * The program's start and the log every part writes to: the diagnostics launcher under Mono, the
 * log's scrubbing and --diag rule, and the settings recovery that App's start relies on.
 */
using System.Diagnostics;
using NetWorks.Helpers;
using NetWorks.Services;
using Xunit;

namespace NetWorks.Tests;

/// <summary>
/// These tests share the temporary folders that TestEnvironment sets up, and they share the static
/// LogService and SettingsManager state, so they depend on running one at a time.
/// </summary>
public class ShellTests
{
    [Fact]
    public void Launcher_StartsNetWorksWithDiagFlag_AndCreatesLogsFolder()
    {
        // Each run gets its own folder under the per-run root, so files left by an earlier run
        // cannot be mistaken for this run's output.
        var dir = Path.Combine(TestEnvironment.Root, "launch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var launcher = Path.Combine(AppContext.BaseDirectory, "launcher", "NetWorks.app.Diagnostics.exe");
        // The launcher is copied into the same folder as the NetWorks.exe script, so the program
        // it starts is that script, as the args check at the end proves.
        File.Copy(launcher, Path.Combine(dir, "NetWorks.app.Diagnostics.exe"));
        // A stand-in NetWorks.exe that records the arguments it was given.
        var fake = Path.Combine(dir, "NetWorks.exe");
        var argsFile = Path.Combine(dir, "args.txt");
        // Echo joins all the arguments with spaces into args.txt, so the trimmed file reads
        // "--diag" only if the launcher passed exactly that one argument.
        File.WriteAllText(fake, $"#!/bin/sh\necho \"$@\" > '{argsFile}'\n");
        // Without the execute bit, the script could not be started as a program.
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var home = Path.Combine(dir, "home");

        // UseShellExecute must be false for psi.Environment to take effect, and XDG_CONFIG_HOME
        // sends the launcher's config folder into the private home that the last assertion
        // inspects.
        var psi = new ProcessStartInfo("mono", Path.Combine(dir, "NetWorks.app.Diagnostics.exe")) { UseShellExecute = false };
        psi.Environment["XDG_CONFIG_HOME"] = home;
        using (var p = Process.Start(psi)!)
            Assert.True(p.WaitForExit(60_000));

        // The launcher can exit before the script it started has written its file, so the test
        // polls for at most 100 × 100 ms = 10 s.
        for (int i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
        Assert.Equal("--diag", File.ReadAllText(argsFile).Trim());
        // The test never creates this folder, so only the launcher can have made
        // home/NetWorks/Logs.
        Assert.True(Directory.Exists(Path.Combine(home, "NetWorks", "Logs")));
    }

    [Fact]
    public async Task Log_ScrubsRegisteredSecrets_AndWritesDebugOnlyInDiagMode()
    {
        LogService.RegisterSensitiveValue("hunter2-secret");
        LogService.DiagnosticMode = false;
        await LogService.Instance.WriteLogAsync("login with hunter2-secret", LogLevel.INFO);
        await LogService.Instance.WriteLogAsync("debug line one", LogLevel.DEBUG);
        LogService.DiagnosticMode = true;
        await LogService.Instance.WriteLogAsync("debug line two", LogLevel.DEBUG);
        // DiagnosticMode is static, so it is turned back off here to keep DEBUG lines out of later
        // tests.
        LogService.DiagnosticMode = false;

        var file = Path.Combine(LogService.LogDirectory, $"NetWorks_{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(file);
        Assert.DoesNotContain("hunter2-secret", text);
        Assert.Contains("login with ***", text);
        Assert.DoesNotContain("debug line one", text);
        Assert.Contains("debug line two", text);
        // The in-memory lines returned by GetRecentLines must be scrubbed as well as the file.
        Assert.DoesNotContain("hunter2-secret", LogService.Instance.GetRecentLines());
    }

    [Fact]
    public void SettingsLoad_FallsBackToLastGood_WhenSettingsFileIsCorrupt()
    {
        Directory.CreateDirectory(SettingsManager.AppDataPath);
        var file = Path.Combine(SettingsManager.AppDataPath, "settings.json");
        // The backup is written first, and then the main file is made unparsable, so Load has to
        // detect the parse error and read the LastGoodSuffix copy.
        File.WriteAllText(file + SettingsManager.LastGoodSuffix, "{ \"AppFontSize\": 17.5 }");
        File.WriteAllText(file, "{ this is not json");

        SettingsManager.Load();

        Assert.Equal(17.5, SettingsManager.Current.AppFontSize);
        // Recovering from the backup counts as a successful load.
        Assert.False(SettingsManager.LastLoadFailed);
    }

    [Fact]
    public async Task SettingsLoad_WithNoReadableBackup_LeavesTheDamagedFileForTheUser()
    {
        SettingsManager.Flush();
        var file = Path.Combine(SettingsManager.AppDataPath, "settings.json");
        // Both backup copies are removed so that Load has nothing readable to fall back on.
        File.Delete(file + SettingsManager.LastGoodSuffix);
        File.Delete(file + SettingsManager.DayBeforeSuffix);
        File.WriteAllText(file, "{ this is not json");

        SettingsManager.Load();
        // Longer than the 400 ms debounce of a queued save.
        await Task.Delay(1500);

        Assert.True(SettingsManager.LastLoadFailed);
        // After the wait, the damaged text must still be there, which shows that no save replaced
        // it.
        Assert.Equal("{ this is not json", File.ReadAllText(file));
        // Removing the file keeps later tests from loading the damaged settings.
        File.Delete(file);
    }
}
