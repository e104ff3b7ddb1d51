/*
 * Tests for the parts of the dialogs library that run without WPF: the settings file, the viewer's
 * command-line parsing and finding the user guide. The settings tests write settings.ini through
 * Save or directly with File.WriteAllLines, then read it back through Load. Because they all share
 * that one file, they sit in the "settings" collection, and xUnit runs the tests of one collection
 * one at a time.
 */
using System.IO;
using DalraVel.Core;
using DalraVel.Viewer;
using Xunit;

namespace DalraVel.Tests;

// The dialogs library's parts that run without WPF: settings.ini, the command line, the guide.

[Collection("settings")]
public class SkuGallerySettingsTests
{
    /// <summary>
    /// Round trip: Save writes every value and Load must give each one back unchanged, including
    /// the password, which must not appear in the file as plain text.
    /// </summary>
    [Fact]
    public void SavedSettingsLoadBackTheSameIncludingThePassword()
    {
        // Many values here differ from the defaults that the next test expects, such as
        // ViewerKeepOnTop false and NamingMode "regex". The password holds "=" and a non-ASCII
        // letter, characters that a key=value line or a text encoding could mangle.
        var saved = new SkuGallerySettings
        {
            PhotoFolder = "/photos", DatabasePath = "/data/index.db", PhotoExtensions = ".jpg, .tif", PhotoExcludeContains = "thumb, old copy",
            LastIndexedAtUtc = new DateTime(2025, 3, 5, 8, 30, 0, DateTimeKind.Utc), LastIndexedPhotoCount = 42, LastIndexSignature = "sig",
            Language = AppLanguage.Romanian, ViewerKeepOnTop = false, ViewerRestorePosition = false, UseTaskPane = false,
            PaneDock = "Bottom", PaneWidth = 500, PaneHeight = 300, PaneLookupTrigger = "Row", PaneShowThumbnails = false,
            ShowContextMenuItem = false, ShowSearchOnHomeTab = true, HomeTabButtonLabel = "Pics", HomeTabGroupLabel = "Group", EnableF4Shortcut = true,
            NamingMode = "regex", NamingSeparator = "-", NamingPattern = "^(?<sku>.+)$", NamingFrontTokens = "f", NamingBackTokens = "b",
            NamingSeasonPrefixLength = 4, NamingHasSeason = false, NamingHasColor = false, NamingSeasonPosition = 2, NamingSkuPosition = 1, NamingColorPosition = 0,
            PhotoDatabaseProvider = "PostgreSQL", PhotoDatabaseSchema = "public", PhotoDatabaseWindowsAuth = true, PhotoDatabaseTrustCertificate = true,
            MySqlServer = "db.local", MySqlPort = 5432, MySqlDatabase = "catalog", MySqlUser = "reader", MySqlPassword = "s3cret=ö",
            MySqlTable = "photos", MySqlPathColumn = "file", MySqlSkuColumn = "sku",
            PhotoInsertPosition = "Left", PhotoInsertSize = PhotoInsertSize.Large, PhotoSortOrder = PhotoSortOrder.ByName,
            LatestSeasonOnly = true, UseMySql = true, SeasonFilter = "26W", PhotoLimit = 25,
            ViewerLeft = 10.5, ViewerTop = -20, ViewerWidth = 800, ViewerHeight = 600,
        };
        saved.Save();

        var loaded = SkuGallerySettings.Load();
        // Reflection compares every public property, so a property added to the class but not
        // saved or loaded fails here, and the property's name is the failure message.
        foreach (var property in typeof(SkuGallerySettings).GetProperties())
            Assert.True(Equals(property.GetValue(saved), property.GetValue(loaded)), property.Name);
        // The password is stored in some encoded form, so its plain text must not appear anywhere
        // in settings.ini.
        Assert.DoesNotContain("s3cret", File.ReadAllText(SkuGallerySettings.SettingsPath));
    }

    [Fact]
    public void ValuesItCannotReadKeepTheDefaultOrAreBroughtIntoRange()
    {
        Directory.CreateDirectory(SkuGallerySettings.SettingsDirectory);
        // Each line targets one fallback. A line with no separator or an empty key must be skipped
        // without making Load fail.
        File.WriteAllLines(SkuGallerySettings.SettingsPath,
        [
            "no separator here", "=orphan", "DatabasePath=", "PhotoExtensions=JPG;png .jpg", "LastIndexedPhotoCount=-4",
            "ViewerKeepOnTop=maybe", "Language=Klingon", "PaneDock=middle", "PaneLookupTrigger=sometimes",
            "NamingMode=weird", "NamingSeasonPrefixLength=0", "NamingSkuPosition=99", "MySqlPort=0",
            "MySqlPassword=not base64", "MySqlTable=", "PhotoLimit=lots", "ViewerLeft=far",
        ]);

        var loaded = SkuGallerySettings.Load();

        Assert.Equal(SkuGallerySettings.DefaultDatabasePath(), loaded.DatabasePath);
        // "JPG;png .jpg" splits on ";" and spaces, becomes lower case with a leading dot, and
        // drops the repeated .jpg, which gives ".jpg, .png".
        Assert.Equal(".jpg, .png", loaded.PhotoExtensions);
        Assert.Equal(0, loaded.LastIndexedPhotoCount);
        // An unparsable boolean keeps the default (true), and unknown enum or choice names fall
        // back to Automatic, Right, Manual and fields.
        Assert.True(loaded.ViewerKeepOnTop);
        Assert.Equal(AppLanguage.Automatic, loaded.Language);
        Assert.Equal(("Right", "Manual"), (loaded.PaneDock, loaded.PaneLookupTrigger));
        Assert.Equal("fields", loaded.NamingMode);
        // Out-of-range numbers are clamped rather than reset: a prefix length of 0 becomes 1, and
        // SKU position 99 becomes the top of the 1..32 range.
        Assert.Equal((1, 32), (loaded.NamingSeasonPrefixLength, loaded.NamingSkuPosition));
        // Port 0 is not kept and becomes 3306, the MySQL default port.
        Assert.Equal(3306, loaded.MySqlPort);
        // A password that cannot be decoded loads as empty instead of raising an error.
        Assert.Equal(string.Empty, loaded.MySqlPassword);
        Assert.Equal("foto_url", loaded.MySqlTable);
        Assert.Equal(0, loaded.PhotoLimit);
        // An unparsable viewer position becomes null, so no saved position is applied.
        Assert.Null(loaded.ViewerLeft);
    }

    /// <summary>
    /// When the selection keys are absent, the test expects "fields" to be read as "positions" and
    /// the selection values to take their defaults.
    /// </summary>
    [Fact]
    public void FileWithoutSelectionKeysTakesTheSelectionDefaultsAndPositionNaming()
    {
        Directory.CreateDirectory(SkuGallerySettings.SettingsDirectory);
        File.WriteAllLines(SkuGallerySettings.SettingsPath, ["NamingMode=fields", "PhotoFolder=/photos"]);

        var loaded = SkuGallerySettings.Load();

        Assert.Equal("/photos", loaded.PhotoFolder);
        Assert.Equal("positions", loaded.NamingMode);
        Assert.True(loaded.LatestSeasonOnly);
        Assert.Equal(0, loaded.PhotoLimit);
        Assert.Equal(PhotoSortOrder.NewestFirst, loaded.PhotoSortOrder);
    }
}

// The guide test moves the guide that the add-in's tests open.
[Collection("settings")]
public class ViewerOptionsAndGuideTests
{
    /// <summary>
    /// The first non-option argument becomes the SKU, and later stray arguments such as "stray" are
    /// ignored. Option names match in any case ("--DB"), and a value is trimmed and loses its
    /// surrounding quotes. "--reindex-only" sets both reindex flags, and "--licence" and
    /// "--license" are both accepted.
    /// </summary>
    [Fact]
    public void ParseReadsEveryOption()
    {
        var options = ViewerOptions.Parse(
        [
            "ABC123", "--DB", " \"/data/a b.db\" ", "--photos", "/photos", "--reindex-only", "--extensions", ".jpg", "--exclude-containing", "thumb",
            "--sku-list", "/skus.txt", "--report-tsv", "/report.tsv", "--progress-file", "/progress.txt", "--settings", "--about", "--licence", "--owner", "4242", "stray",
        ]);
        Assert.Equal(new ViewerOptions("ABC123", "/data/a b.db", "/photos", true, true, ".jpg", "thumb", "/skus.txt", "/report.tsv", "/progress.txt", true, true, true, 4242), options);

        var other = ViewerOptions.Parse(["--reindex", "--license", "--owner", "not-a-handle"]);
        // "--reindex" alone leaves ReindexOnly false, and an owner handle that is not a number
        // gives 0.
        Assert.Equal((true, false, true, 0L), (other.Reindex, other.ReindexOnly, other.LicenseMode, other.OwnerWindowHandle));
    }

    [Fact]
    public void ValueTakingOptionGivenLastIsTheSkuOrIgnored()
    {
        // An option that needs a value but comes last has nothing to take. When no SKU has been
        // seen yet, the option text itself becomes the SKU.
        var alone = ViewerOptions.Parse(["--db"]);
        Assert.Equal("--db", alone.Sku);
        Assert.Equal(SkuGallerySettings.DefaultDatabasePath(), alone.DatabasePath);

        var afterSku = ViewerOptions.Parse(["ABC123", "--photos"]);
        Assert.Equal("ABC123", afterSku.Sku);
        Assert.Null(afterSku.PhotoFolder);
    }

    [Fact]
    public void FindPathFindsTheGuideBesideTheProgramOrNone()
    {
        // The program's install root is two folders above the library, e.g. root\bin\DalraVel.dll.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(typeof(SkuGallerySettings).Assembly.Location))!;
        var shipped = Path.Combine(root, "Guide", "Guide.html");
        var guide = Path.Combine(root, "Guide", "Guide.en.html");
        // The guide the build places in root/Guide/Guide.html is preferred.
        Assert.Equal(shipped, UserGuide.FindPath());

        // Without the guide the build places there: the English one, then none.
        File.Move(shipped, shipped + ".aside");
        // The finally block restores the shipped guide and removes the English file even if an
        // assertion fails. File.Delete does nothing when the file is already gone.
        try
        {
            File.WriteAllText(guide, "<html></html>");
            Assert.Equal(guide, UserGuide.FindPath());
            File.Delete(guide);
            Assert.Null(UserGuide.FindPath());
        }
        finally
        {
            File.Delete(guide);
            File.Move(shipped + ".aside", shipped);
        }
    }
}
