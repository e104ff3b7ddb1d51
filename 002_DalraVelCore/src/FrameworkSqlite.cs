namespace DalraVel.Core;

/// <summary>
/// Points Microsoft.Data.Sqlite at the system's SQLite library, once per process, since
/// .NET Framework does not load the provider's native bundle by itself.
/// </summary>
internal static class FrameworkSqlite
{
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        SQLitePCL.Batteries_V2.Init();
        return true;
    });

    internal static void EnsureInitialized() => _ = Initialized.Value;
}
