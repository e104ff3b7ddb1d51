/*
 * Exercises the worker's command-line entry against a temporary folder unique to each test,
 * holding a photos tree and an SQLite index path, then checks the progress file, the parsed report
 * TSV or the index snapshot. Each test starts with the shared settings file deleted. The one MySQL
 * test saves settings and deletes them again in its finally block. xUnit runs tests in one
 * collection one at a time, which matters here because they share that settings file path.
 */
using System.IO;
using System.Reflection;
using DalraVel.Core;
using DalraVel.Viewer;
using MySqlConnector;
using Xunit;

namespace DalraVel.Tests;

[Collection("settings")]
public class WorkerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "dalravel-worker-" + Guid.NewGuid().ToString("N"));
    private string Photos => Path.Combine(root, "photos");
    private string Db => Path.Combine(root, "index.db");

    public WorkerTests()
    {
        // No settings file: the default naming rule, and the SQLite index as the photo source.
        File.Delete(SkuGallerySettings.SettingsPath);
        // Creating photos/old also creates photos; the old subfolder is the one the reindex test
        // excludes.
        Directory.CreateDirectory(Path.Combine(Photos, "old"));
    }

    public void Dispose() => Directory.Delete(root, true);

    private string Photo(string name)
    {
        var path = Path.Combine(Photos, name);
        File.WriteAllText(path, name);
        return path;
    }

    private PhotoAvailabilityReport Report(string skus)
    {
        var list = Path.Combine(root, "skus.txt");
        var tsv = Path.Combine(root, "report.tsv");
        File.WriteAllText(list, skus);
        // No --photos is passed, so the report is answered from whatever source already exists.
        WorkerCommands.Run(["--db", Db, "--sku-list", list, "--report-tsv", tsv, "--progress-file", Path.Combine(root, "report.progress")]);
        return PhotoAvailabilityReport.Parse(File.ReadAllLines(tsv));
    }

    [Fact]
    public void ReindexBuildsANewIndexThenBringsItUpToDate()
    {
        var front = Photo("25E_M100_BLK_front.jpg");
        var back = Photo("25E_M100_BLK_back.png");
        Photo("old/25E_M100_BLK_retro.jpg");
        Photo("25E_M100_BLK_front.gif");
        var progress = Path.Combine(root, "index.progress");
        string[] Reindex()
        {
            // The extension list mixes ".jpg" with a bare "png" and a space. Of the four photos,
            // the gif fails the extension filter and old/…retro.jpg fails the "old" exclusion,
            // leaving 2.
            WorkerCommands.Run(["--db", Db, "--photos", Photos, "--extensions", ".jpg, png", "--exclude-containing", "old", "--reindex-only", "--progress-file", progress]);
            return File.ReadAllLines(progress);
        }

        var lines = Reindex();
        Assert.Contains("PROGRESS|50|Found 2 photos", lines);
        Assert.Equal("PROGRESS|100|Indexed 2 photos", lines.Last());

        // Deleting back.png and adding an M200 photo keeps the count at 2, so the second run drops
        // vanished files and picks up new ones.
        File.Delete(back);
        var added = Photo("25E_M200_RED_front.jpg");
        Assert.Equal("PROGRESS|100|Indexed 2 photos", Reindex().Last());
        var index = new PhotoIndexDatabase(Db).Snapshot();
        // Index keys are the full file paths.
        Assert.Equal(new[] { front, added }, index.Keys.OrderBy(path => path));
        Assert.Equal("M200", index[added].ModelCode);
    }

    [Fact]
    public void ReportCountsEachSkusPhotosInTheIndex()
    {
        Photo("25E_M100_BLK_front.jpg");
        Photo("25E_M100_BLK_back.jpg");
        WorkerCommands.Run(["--db", Db, "--photos", Photos, "--reindex"]);

        // The list has a blank line and a lowercase m100. Total 2 means the blank is skipped and
        // m100 merges with M100; M999 is the one missing. Row 0 of Cells holds no SKU, so data
        // starts at row 1.
        var report = Report("M100\n\nM999\nm100\n");
        Assert.Equal((2, 1, 0), (report.Total, report.Missing, report.Errors));
        Assert.Equal(new object[] { "M100", "OK", 2, "M999", "Missing photos", 0 },
            new[] { report.Cells[1, 0], report.Cells[1, 1], report.Cells[1, 2], report.Cells[2, 0], report.Cells[2, 1], report.Cells[2, 2] });
    }

    [Fact]
    public void ReportReadsTheDatabaseSourceWhenTheSettingsSaySo()
    {
        // A random table name keeps repeated runs against the shared test database apart.
        var table = "worker_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var connection = new MySqlConnection("Server=127.0.0.1;Database=skugallery_test;User ID=skugallery;Password=skugallery");
        connection.Open();
        void Execute(string sql, string? path = null)
        {
            using var command = new MySqlCommand(sql, connection);
            // CREATE and DROP pass a null @path that their SQL never uses.
            command.Parameters.AddWithValue("@path", path);
            command.ExecuteNonQuery();
        }
        Execute($"CREATE TABLE {table} (path VARCHAR(400))");
        try
        {
            Execute($"INSERT INTO {table} (path) VALUES (@path)", Photo("25E_M100_BLK_front.jpg"));
            // Listed in the table but gone from the disk: not counted.
            Execute($"INSERT INTO {table} (path) VALUES (@path)", Path.Combine(Photos, "25E_M100_BLK_back.jpg"));
            new SkuGallerySettings { UseMySql = true, MySqlServer = "127.0.0.1", MySqlDatabase = "skugallery_test", MySqlUser = "skugallery", MySqlPassword = "skugallery", MySqlTable = table }.Save();

            // No index exists at all: the database source alone answers.
            var report = Report("M100\nM999");
            Assert.Equal((2, 1), (report.Total, report.Missing));
            // Only the front photo exists on disk, so M100 counts 1.
            Assert.Equal(1, report.Cells[1, 2]);
        }
        finally
        {
            Execute($"DROP TABLE {table}");
            File.Delete(SkuGallerySettings.SettingsPath);
        }
    }

    [Fact]
    public void FailuresGoToStandardErrorWithExitCodeOne()
    {
        // Main is invoked by reflection so its return value is the exit code.
        var main = Assembly.Load("DalraVel.Worker").EntryPoint!;
        string Fail(params string[] args)
        {
            var error = new StringWriter();
            var saved = Console.Error;
            // Console.Error is restored in finally even when the assertion fails, so later tests
            // write to the real stream.
            Console.SetError(error);
            try { Assert.Equal(1, main.Invoke(null, [args])); }
            finally { Console.SetError(saved); }
            return error.ToString();
        }

        var missing = Path.Combine(root, "missing");
        Assert.Contains("Photo folder not found: " + missing, Fail("--db", Db, "--photos", missing, "--reindex-only"));
        File.WriteAllText(Path.Combine(root, "skus.txt"), "M100");
        // Neither an index file nor settings exist, so the report has no source.
        Assert.Contains("run Reindex first", Fail("--db", Db, "--sku-list", Path.Combine(root, "skus.txt"), "--report-tsv", Path.Combine(root, "r.tsv")));
        // Only --db is given, with no action requested.
        Assert.Contains("Nothing to do", Fail("--db", Db));
    }
}
