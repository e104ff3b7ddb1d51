/*
 * Checks that AddInSettings writes settings.ini in a form it reads back, normalizing values on the
 * way, and that it reads a legacy file from another AppData folder until the first save. It is in
 * the "settings" collection because the other tests in that collection write the same file.
 */
using DalraVel.ExcelAddIn;
using Xunit;

namespace DalraVel.Tests;

[Collection("settings")]
public class AddInSettingsTests
{
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    [Fact]
    public void SavesAndLoadsBackKeepingUnknownLines()
    {
        Directory.CreateDirectory(AddInSettings.SettingsDirectory);
        // Four kinds of line: a known key, a key and value padded with spaces, an unknown key
        // whose value contains '=', and a line with no '='.
        File.WriteAllLines(AddInSettings.SettingsPath, ["PhotoFolder=/old", " PaneDock = Left", "AddedLater=kept = as is", "no key here"]);
        AddInSettings.InvalidateCache();
        var settings = AddInSettings.Load();
        settings.PhotoFolder = "/photos";
        settings.PhotoExtensions = "JPG;png .Jpg";
        settings.PaneDock = "Bottom";
        settings.PaneHeight = 300;
        settings.LastIndexedAtUtc = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        settings.HomeTabGroupLabel = " Group\n";
        // A negative limit is saved and loaded back as 0, as the assertion shows.
        settings.PhotoLimit = -4;
        settings.Save();

        var loaded = AddInSettings.Load();
        // Extensions are lowercased, dotted, de-duplicated and comma-joined ("JPG;png .Jpg"
        // becomes ".jpg, .png"). The group label loses its surrounding space and newline.
        Assert.Equal(("/photos", ".jpg, .png", "Bottom", 300, "Group", 0),
            (loaded.PhotoFolder, loaded.PhotoExtensions, loaded.PaneDock, loaded.PaneHeight, loaded.HomeTabGroupLabel, loaded.PhotoLimit));
        Assert.Equal(settings.LastIndexedAtUtc, loaded.LastIndexedAtUtc);
        var lines = File.ReadAllLines(AddInSettings.SettingsPath);
        // An unknown key survives verbatim and a line without '=' is dropped. PhotoFolder is
        // written once, replacing the old line rather than adding a second one.
        Assert.Contains("AddedLater=kept = as is", lines);
        Assert.DoesNotContain("no key here", lines);
        Assert.Single(lines, line => line.StartsWith("PhotoFolder="));
    }

    [Fact]
    public void ReadsALegacyFileUntilTheFirstSave()
    {
        File.Delete(AddInSettings.SettingsPath);
        var legacy = Path.Combine(AppData, "DalraVelPro", "settings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        try
        {
            // The current settings.ini was deleted above, so only the legacy file can be read.
            File.WriteAllLines(legacy, ["PhotoFolder=/legacy", "DatabasePath=" + Path.Combine(AppData, "DalraVelPro", "dalravel.db")]);
            AddInSettings.InvalidateCache();
            var settings = AddInSettings.Load();
            Assert.Equal("/legacy", settings.PhotoFolder);
            // The old default index moves to the current default; a file with no search options
            // keeps the old behaviour.
            Assert.Equal(AddInSettings.DefaultDatabasePath(), settings.DatabasePath);
            Assert.Equal((true, 0, "kind"), (settings.LatestSeasonOnly, settings.PhotoLimit, settings.PhotoSortOrder));

            // After this save the current file exists, so the legacy file's later change to
            // /changed is no longer read.
            settings.Save();
            File.WriteAllText(legacy, "PhotoFolder=/changed");
            AddInSettings.InvalidateCache();
            Assert.Equal("/legacy", AddInSettings.Load().PhotoFolder);
        }
        finally
        {
            File.Delete(legacy);
        }
    }
}
