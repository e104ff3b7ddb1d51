using System.IO;
using DalraVel.Core;
using DalraVel.ExcelAddIn;
using MySqlConnector;
using Xunit;

namespace DalraVel.Tests;

/// <summary>
/// The task pane's lookup (the SQLite index and the database source) and its licence gate.
/// AddInSettings.Load reads settings.ini, so these run with the tests that write it.
/// </summary>
[Collection("settings")]
public class AddInLookupTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's files and index apart, because xUnit constructs
    /// the class once for every test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalravel-pane-" + Guid.NewGuid().ToString("N"));

    public AddInLookupTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The file holds only its own name, not image data. Its last write time is pushed back daysAgo
    /// days, so with the "newest" order a file with daysAgo 1 comes before one with daysAgo 2.
    /// </summary>
    private string Photo(string name, int daysAgo)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, name);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
        return path;
    }

    /// <summary>
    /// Starts from whatever settings.ini holds and overrides the options that would change these
    /// results: the file index instead of MySQL, the given limit, newest first, all seasons and no
    /// season filter. Save is never called, so settings.ini itself is left alone.
    /// </summary>
    private static AddInSettings Settings(int limit)
    {
        var settings = AddInSettings.Load();
        settings.UseMySql = false;
        settings.PhotoLimit = limit;
        settings.PhotoSortOrder = "newest";
        settings.LatestSeasonOnly = false;
        settings.SeasonFilter = string.Empty;
        return settings;
    }

    [Fact]
    public void FindsTheIndexedPhotosOfASkuAndShowAllLiftsTheLimitForThatLookupOnly()
    {
        // Three files match M100 (two from season 25D, one from 24W) and one M200 file must not
        // match. The day offsets fix their newest-first order.
        Photo("25D_M100_RED_front.jpg", 1);
        Photo("25D_M100_RED_back.jpg", 2);
        Photo("24W_M100_BLU.jpg", 3);
        Photo("25D_M200_RED.jpg", 4);
        var settings = Settings(2);
        // The index lives inside the test folder, so Dispose removes it with the photos.
        settings.DatabasePath = Path.Combine(_folder, "index.db");
        // Indexed as the worker does it: scan the folder with the settings' rule, rebuild.
        new PhotoIndexDatabase(settings.DatabasePath).Rebuild(new PhotoScanner().Scan(_folder, null, null, settings.ToNamingRule()));

        // The padded input comes back trimmed as "M100". With limit 2 and three matches, the two
        // newest files are returned, TotalMatches stays 3, and IsTruncated is set.
        var limited = PhotoLookupService.Run(" M100 ", settings, CancellationToken.None, false);
        Assert.Equal("M100", limited.Sku);
        Assert.Equal(new[] { "25D_M100_RED_front.jpg", "25D_M100_RED_back.jpg" }, limited.Photos.Select(p => p.FileName));
        Assert.Equal(3, limited.TotalMatches);
        Assert.True(limited.IsTruncated);
        Assert.Equal(2, limited.Limit);
        Assert.Equal(string.Empty, limited.Message);

        // Passing showAll as true returns all three and clears IsTruncated. Limit still reports 2
        // and settings.PhotoLimit is unchanged, so lifting the limit affects only this call.
        var all = PhotoLookupService.Run("M100", settings, CancellationToken.None, true);
        Assert.Equal(3, all.Photos.Count);
        Assert.False(all.IsTruncated);
        Assert.True(all.ShowAll);
        Assert.Equal(2, all.Limit);
        Assert.Equal(2, settings.PhotoLimit);

        // The search options reach the index: latest season only keeps 25D.
        settings.LatestSeasonOnly = true;
        var latest = PhotoLookupService.Run("M100", settings, CancellationToken.None, true);
        // The 24W file drops out, and the result itself reports that the option was applied.
        Assert.All(latest.Photos, p => Assert.Equal("25D", p.SeasonPrefix));
        Assert.True(latest.LatestSeasonOnly);
    }

    [Fact]
    public void AnUnreadableIndexGivesTheIndexMessageAndACancelledLookupThrows()
    {
        var settings = Settings(10);
        // A plain text file stands where the SQLite index should be, so opening it fails.
        settings.DatabasePath = Photo("not-an-index.db", 0);

        // The index failure does not throw: Run returns Failed with no photos and the
        // "search.error.index" text.
        var failed = PhotoLookupService.Run("M100", settings, CancellationToken.None, false);
        Assert.True(failed.Failed);
        Assert.Empty(failed.Photos);
        Assert.Equal(Text.Get("search.error.index"), failed.Message);

        // The host's task ends cancelled, so a superseded lookup publishes nothing.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled before the call makes Run throw OperationCanceledException instead of
        // returning a result.
        Assert.Throws<OperationCanceledException>(() => PhotoLookupService.Run("M100", settings, cancelled.Token, false));
    }

    [Fact]
    public void ReadsTheDatabaseSourceWithTheSettingsNamingRuleAndReportsAnUnreachableDatabase()
    {
        // Twelve hex characters from a GUID give each run its own table. The finally block drops
        // it again.
        var table = "pane_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var settings = Settings(1);
        settings.UseMySql = true;
        settings.PhotoDatabaseProvider = "MySQL";
        settings.MySqlServer = "127.0.0.1";
        settings.MySqlPort = 3306;
        settings.MySqlDatabase = "skugallery_test";
        settings.MySqlUser = "skugallery";
        settings.MySqlPassword = "skugallery";
        settings.MySqlTable = table;
        settings.MySqlPathColumn = "path";
        // With no SKU column, model, colour and season come from each file name, split by the "-"
        // separator set on the next line.
        settings.MySqlSkuColumn = string.Empty;
        settings.NamingSeparator = "-";
        // The connection is opened before the using block, and the block disposes it only after
        // the finally has dropped the table.
        var connection = new MySqlConnection("Server=127.0.0.1;Port=3306;Database=skugallery_test;User ID=skugallery;Password=skugallery");
        connection.Open();
        using (connection)
        {
            Exec(connection, "CREATE TABLE " + table + " (path VARCHAR(500) NOT NULL)");
            try
            {
                // Three rows: two files that exist, and a GONE path that is never written to disk.
                foreach (var path in new[] { Photo("25D-M300-RED.jpg", 1), Photo("25D-M300-RED-back.jpg", 2), Path.Combine(_folder, "25D-M300-GONE.jpg") })
                    Exec(connection, "INSERT INTO " + table + " (path) VALUES (@path)", path);

                var found = PhotoLookupService.Run("M300", settings, CancellationToken.None, false);
                var photo = Assert.Single(found.Photos);
                Assert.Equal(("M300", "RED", "25D"), (photo.ModelCode, photo.ColorCode, photo.SeasonPrefix));
                // TotalMatches is 2, not 3, so the row whose file does not exist is not counted.
                // The limit of 1 leaves a single photo.
                Assert.Equal(2, found.TotalMatches);
                Assert.Equal(2, PhotoLookupService.Run("M300", settings, CancellationToken.None, true).Photos.Count);

                // A wrong password makes the connection fail, and Run reports this as a Failed
                // result with the "search.error.mysql" text.
                settings.MySqlPassword = "wrong";
                var failed = PhotoLookupService.Run("M300", settings, CancellationToken.None, false);
                Assert.True(failed.Failed);
                Assert.Equal(Text.Get("search.error.mysql"), failed.Message);
            }
            finally
            {
                // Drops the table even when an assertion above has failed.
                Exec(connection, "DROP TABLE " + table);
            }
        }
    }

    [Fact]
    public void TheLicenceGateLetsTheTrialThroughAndAfterInvalidateShowsItsEnd()
    {
        // Invalidate clears the gate's cached answer so that Check reads the licence state again.
        // An empty string means the add-in may be used.
        LicenseGate.Invalidate();
        Assert.Equal(string.Empty, LicenseGate.Check());
        try
        {
            // Moving the trial start back by a full TrialDays ends the trial. After Invalidate,
            // Check must return the same Message that a fresh LicenseManager reports.
            new LicenseManager(AddInSettings.SettingsDirectory).BackdateTrial(TimeSpan.FromDays(LicenseManager.TrialDays));
            LicenseGate.Invalidate();
            Assert.Equal(new LicenseManager(AddInSettings.SettingsDirectory).GetState().Message, LicenseGate.Check());
        }
        finally
        {
            // A fresh trial for the rest of the run.
            File.Delete(Path.Combine(AddInSettings.SettingsDirectory, LicenseManager.TrialFileName));
            // Invalidates once more so later tests do not see the cached ended state.
            LicenseGate.Invalidate();
        }
    }

    private static void Exec(MySqlConnection connection, string sql, string path = null)
    {
        using var command = new MySqlCommand(sql, connection);
        if (path != null) command.Parameters.AddWithValue("@path", path);
        command.ExecuteNonQuery();
    }
}
