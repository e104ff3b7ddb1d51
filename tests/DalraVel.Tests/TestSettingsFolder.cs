using System.IO;
using System.Runtime.CompilerServices;

namespace DalraVel.Tests;

/// <summary>
/// Points the per-user application-data folder (settings.ini, the licence's trial, the diagnostic
/// log) at a folder of the test run's own, before any test runs.
/// </summary>
internal static class TestSettingsFolder
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dalravel-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
