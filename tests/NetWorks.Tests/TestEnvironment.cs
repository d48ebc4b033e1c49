/*
 * Runs before any test: points the per-user data folder (SettingsManager.AppDataPath, the Logs
 * folder) at a fresh temporary folder, so no test reads or writes the real user's settings, and
 * runs the tests one at a time because they share that folder and the static settings.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetWorks.Tests;

internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "networks-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // GetFolderPath answers "" for a folder that does not exist, so both are created.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }
}
