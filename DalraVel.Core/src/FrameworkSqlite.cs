namespace DalraVel.Core;

/// <summary>
/// Points Microsoft.Data.Sqlite at the SQLite library of the build's bundle, once per process: a
/// build made on Windows loads the e_sqlite3.dll it ships under runtimes\win-x86 or win-x64\native,
/// a build made elsewhere the system's sqlite3 (as under Mono).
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
