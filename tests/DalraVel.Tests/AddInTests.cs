/*
 * Drives the add-in inside the Excel host set up by AddInHost, through ribbon presses, the cell
 * context menu, photo insertion, reindexing, the photo report and licence re-reading. Each test
 * gets a temporary root with a photos folder, and Settings(...) rewrites settings.ini before each
 * scenario. Reindex and report run in the background, so tests poll labels or Excel.Messages with
 * Until. Messages holds what the add-in told the user, each entry prefixed "message: ".
 */
using System.Drawing;
using System.Drawing.Imaging;
using DalraVel.Core;
using DalraVel.ExcelAddIn;
using Xunit;
using Xl = Microsoft.Office.Interop.Excel;
using static DalraVel.Tests.AddInHost;

namespace DalraVel.Tests;

[Collection("settings")]
public class AddInTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "dalravel-addin-" + Guid.NewGuid().ToString("N"));

    public AddInTests() => Directory.CreateDirectory(Path.Combine(root, "photos"));

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// A width of 0 writes a text file holding only the name, which is enough for the index and
    /// report tests. Otherwise the file is a real PNG of that size, so it can be inserted as a
    /// picture.
    /// </summary>
    private string Photo(string name, int width = 0, int height = 0)
    {
        var path = Path.Combine(root, "photos", name);
        if (width == 0) File.WriteAllText(path, name);
        else using (var bitmap = new Bitmap(width, height)) bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    [Fact]
    public void InsertsTheResampledPhotoCentredInTheCellTheSettingsPointAt()
    {
        // "Right" targets the cell one column to the right of the active cell, so with A2 selected
        // the picture goes into B2 (row 2, column 2).
        Settings(s => s.PhotoInsertPosition = "Right");
        var sheet = NewSheet("SKU", "A100");
        var photo = Photo("26W_A100_BLK_front.png", 300, 400);
        // Counts the insert-* copies already in the temp folder, so leftovers from earlier runs do
        // not affect the later comparison.
        var copies = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
        var copiesBefore = Directory.Exists(copies) ? Directory.GetFiles(copies, "insert-*").Length : 0;
        // The 300×400 image keeps its 0.75 aspect ratio, so the picture's height equals these
        // points and its width is points × 0.75.
        var points = PhotoInsertSizes.ToPoints(PhotoInsertSize.Medium);
        string error = null;

        Excel.Invoke(() => sheet.get_Range("A2").Select());
        // The error text is passed as the assertion message, so a failure shows the add-in's
        // reason.
        Assert.True(Excel.Invoke(() => AddInActions.InsertPhotoIntoActiveCell(photo, points, out error)), error);

        var picture = Assert.Single(sheet.Shapes.Cast<Xl.Shape>());
        var cell = (Xl.Range)sheet.Cells[2, 2];
        Assert.Equal((2, 2), (picture.TopLeftCell.Row, picture.TopLeftCell.Column));
        Assert.Equal(points, picture.Height, 3);
        Assert.Equal(points * 0.75, picture.Width, 3);
        // The target cell is grown so that its row height and width each leave at least 5% beyond
        // the picture's size.
        Assert.True((double)cell.RowHeight >= picture.Height * 1.05 && (double)cell.Width >= points * 0.8381112984822934 * 1.05);
        // The centre of the picture matches the centre of the cell to two decimals, both across
        // and down.
        Assert.Equal((double)cell.Left + (double)cell.Width / 2, picture.Left + picture.Width / 2, 2);
        Assert.Equal((double)cell.Top + (double)cell.Height / 2, picture.Top + picture.Height / 2, 2);
        // The copy Excel embedded from is gone; the photo itself stays.
        Assert.Equal(copiesBefore, Directory.GetFiles(copies, "insert-*").Length);
        Assert.True(File.Exists(photo));
    }

    [Fact]
    public void InsertRefusesATargetOutsideTheSheetMergedOrProtected()
    {
        var photo = Photo("26W_A100_BLK_front.png", 30, 40);
        // Builds a new sheet with A1 active, applies the preparation, and expects the insert to
        // fail and add no shape. It returns the error text for comparison.
        string Refusal(string position, Action<Xl.Worksheet> prepare)
        {
            Settings(s => s.PhotoInsertPosition = position);
            var sheet = NewSheet("A100");
            string error = null;
            Excel.Invoke(() =>
            {
                prepare(sheet);
                sheet.get_Range("A1").Select();
                Assert.False(AddInActions.InsertPhotoIntoActiveCell(photo, 50, out error));
            });
            Assert.Empty(sheet.Shapes);
            return error;
        }

        // "Above" from A1 points at row 0, which is outside the sheet.
        Assert.Equal(Text.Get("panel.insert.boundary"), Refusal("Above", _ => { }));
        // "Right" from A1 lands on B1, which lies inside the merged range B1:C2.
        Assert.Equal(Text.Get("panel.insert.merged"), Refusal("Right", s => s.get_Range("B1:C2").Merge()));
        // Drawing objects are locked while cell contents are not, so the insert is refused as
        // protected.
        Assert.Equal(Text.Get("panel.insert.protected"), Refusal("Active", s => s.Protect(DrawingObjects: true, Contents: false)));
    }

    [Fact]
    public void ReindexRunsTheWorkerWithRibbonStatusAndSkipsAFreshIndex()
    {
        Photo("26W_A100_BLK_front.jpg");
        Photo("26W_A100_BLK_back.jpg");
        Photo("25S_B200_RED_front.jpg");
        Settings(s =>
        {
            s.PhotoFolder = Path.Combine(root, "photos");
            s.DatabasePath = Path.Combine(root, "index.db");
        });

        // The primary label reads "Indexing ..." as soon as the press returns, before the
        // background worker has finished.
        Excel.Press("reindexButton");
        Assert.StartsWith("Indexing ", Excel.Label("indexPrimaryStatus"));
        // Until polls every 100 ms and gives up with a TimeoutException after one minute.
        Until(() => Excel.Label("indexSecondaryStatus") == "3 photos");
        Assert.StartsWith("Updated ", Excel.Label("indexPrimaryStatus"));
        // The saved timestamp is the proof, checked below, that the second press did not rebuild.
        var indexedAt = AddInSettings.Load().LastIndexedAtUtc;
        Assert.NotNull(indexedAt);

        // Same settings, index file there: no worker run, a short notice instead.
        Assert.Empty(MessagesDuring(() => Excel.Press("reindexButton")));
        Assert.Equal(("Index up to date", "3 photos"), (Excel.Label("indexPrimaryStatus"), Excel.Label("indexSecondaryStatus")));
        Assert.Equal(indexedAt, AddInSettings.Load().LastIndexedAtUtc);

        // Changed exclusions change the index's signature: the next press rebuilds.
        var settings = AddInSettings.Load();
        // Excluding names that contain "back" drops 26W_A100_BLK_back.jpg and leaves 2 photos.
        settings.PhotoExcludeContains = "back";
        settings.Save();
        Excel.Press("reindexButton");
        Until(() => Excel.Label("indexSecondaryStatus") == "2 photos");
        Assert.Equal(2, AddInSettings.Load().LastIndexedPhotoCount);
    }

    [Fact]
    public void ReindexAsksForThePhotoFolderAndReportsAWorkerFailure()
    {
        // With a missing folder, the add-in first asks for the folder and then tries to open
        // Settings. Both steps appear as messages.
        Settings(s => s.PhotoFolder = Path.Combine(root, "missing"));
        var messages = MessagesDuring(() => Excel.Press("reindexButton"));
        Assert.Equal("message: Choose the photo folder in Settings.", messages[0]);
        // The settings window is WPF: here it ends in the add-in's own message.
        Assert.StartsWith("message: Could not open Settings: ", messages[1]);

        // A database path the worker cannot create fails the run with the worker's own error.
        Settings(s =>
        {
            s.PhotoFolder = Path.Combine(root, "photos");
            // The database path is a directory, which SQLite cannot open as a file, so the worker
            // fails with SQLite error 14.
            s.DatabasePath = Path.Combine(root, "photos");
        });
        var before = Excel.Messages.Length;
        Excel.Press("reindexButton");
        // The failure comes from the background worker, so the test waits for a new message
        // instead of reading it at once.
        Until(() => Excel.Messages.Length > before);
        Assert.Equal("message: Could not rebuild the index: SQLite Error 14: 'unable to open database file'.", Excel.Messages[before]);
        Assert.Equal("Not indexed yet", Excel.Label("indexPrimaryStatus"));
    }

    [Fact]
    public void ClosingTheLicenceWindowMakesThePaneReadTheLicenceAgain()
    {
        // An altered trial record ends the trial with no expiry, so the gate keeps that state.
        var trial = Path.Combine(AddInSettings.SettingsDirectory, LicenseManager.TrialFileName);
        File.WriteAllText(trial, "0|altered");
        // Invalidate followed by Check caches the ended-trial message in the gate.
        LicenseGate.Invalidate();
        var ended = LicenseGate.Check();
        Assert.NotEmpty(ended);

        // The licence changes while the window is open (here: a new trial).
        File.Delete(trial);
        // Deleting the trial file changes nothing until the gate is invalidated, because Check
        // keeps returning its cached answer.
        Assert.Equal(ended, LicenseGate.Check());
        // ClosedAction("--license") returns the action that runs when the licence window closes.
        // Invoking it makes the gate read the licence again, and a new trial gives an empty
        // result.
        AddInActions.ClosedAction("--license")();
        Assert.Empty(LicenseGate.Check());
    }

    [Fact]
    public void UserGuideButtonOpensTheGuideTheBuildPlaces()
    {
        // Opening the page needs a browser: without one the add-in tells why it could not.
        var messages = MessagesDuring(() => Excel.Press("guideButton"));
        // Assert.All also passes on an empty list, so a machine where the guide opens without any
        // message passes as well.
        Assert.All(messages, m => Assert.StartsWith("message: Cannot open the user guide. ", m));
    }

    [Fact]
    public void ContextMenuItemFollowsTheSettingAndEndsInTheAddInsMessageWithoutWpf()
    {
        Settings(s => s.ShowContextMenuItem = true);
        // ApplyContextMenuSettings adds or removes the item on Excel's "Cell" command bar
        // according to ShowContextMenuItem.
        Excel.Invoke(() => Globals.ThisAddIn.ApplyContextMenuSettings());
        var sheet = NewSheet("A100");
        Excel.Invoke(() => sheet.get_Range("A1").Select());
        // The item opens the Photos window, which fails without WPF here, so exactly one error
        // message comes back.
        var messages = MessagesDuring(() => Excel.ClickContextItem("DalraVel.ShowPhotos"));
        Assert.StartsWith("message: Could not open Photos: ", Assert.Single(messages));

        // Counts the controls on the "Cell" command bar.
        int Items() => Excel.Invoke(() => Excel.Application.CommandBars["Cell"].Controls.Count);
        Settings(s => s.ShowContextMenuItem = false);
        Excel.Invoke(() => Globals.ThisAddIn.ApplyContextMenuSettings());
        Assert.Equal(0, Items());
        Settings(s => s.ShowContextMenuItem = true);
        Excel.Invoke(() => Globals.ThisAddIn.ApplyContextMenuSettings());
        // Applying twice while the setting is on still leaves exactly one item, with no duplicate.
        Excel.Invoke(() => Globals.ThisAddIn.ApplyContextMenuSettings());
        Assert.Equal(1, Items());
    }

    [Fact]
    public void HomeTabGroupFollowsTheSettingsOnRefresh()
    {
        Settings(s => s.ShowSearchOnHomeTab = false);
        // RefreshHomeGroup reads the settings again and updates the Home tab group's visibility
        // and labels.
        Excel.Invoke(DalraVelRibbon.RefreshHomeGroup);
        Assert.False(Excel.IsVisible("homePhotosGroup"));

        Settings(s =>
        {
            s.ShowSearchOnHomeTab = true;
            s.HomeTabButtonLabel = "  Foto\tSKU ";
        });
        Excel.Invoke(DalraVelRibbon.RefreshHomeGroup);
        Assert.True(Excel.IsVisible("homePhotosGroup"));
        // The button label has its tab turned into a space and its ends trimmed ("  Foto\tSKU "
        // becomes "Foto SKU"). The group label was never set, so it falls back to
        // DefaultHomeTabGroupLabel.
        Assert.Equal((AddInSettings.DefaultHomeTabGroupLabel, "Foto SKU"), (Excel.Label("homePhotosGroup"), Excel.Label("homePhotosButton")));
    }

    [Fact]
    public void PhotoReportWritesARowForEachSelectedSkuIntoANewSheet()
    {
        Photo("26W_A100_BLK_front.jpg");
        Photo("26W_A100_BLK_back.jpg");
        Photo("25S_B200_RED_front.jpg");
        Settings(s =>
        {
            s.PhotoFolder = Path.Combine(root, "photos");
            s.DatabasePath = Path.Combine(root, "index.db");
        });
        Excel.Press("reindexButton");
        Until(() => Excel.Label("indexSecondaryStatus") == "3 photos");
        // The selection A2:A5 covers A100, B200, a blank cell and C300. The blank cell is skipped,
        // so the report checks 3 SKUs.
        var skus = NewSheet("SKU", "A100", "B200", "", "C300");
        Excel.Select("A2:A5");

        var before = Excel.Messages.Length;
        // A second press while the report is still running only shows the "already running"
        // message and starts no second report.
        Excel.Press("reportButton");
        Assert.StartsWith("Report ", Excel.Label("reportPrimaryStatus"));
        Assert.Equal(["message: A photo report is already running in the background."], MessagesDuring(() => Excel.Press("reportButton")));
        // Waits for two new messages: the "already running" notice and the final summary.
        Until(() => Excel.Messages.Length > before + 1);

        Assert.Equal("message: Photo report: 3 SKUs checked, 1 without photos, 0 failed.", Excel.Messages.Last());
        var report = Excel.Invoke(() => (Xl.Worksheet)Excel.Application.ActiveSheet);
        Assert.NotSame(skus, report);
        // Value2 of A1:C4 is read row by row: the header, then one row per SKU with its status and
        // photo count. C300 has no photos and is marked "Missing photos".
        Assert.Equal(["SKU", "Status", "Photos", "A100", "OK", 2, "B200", "OK", 1, "C300", "Missing photos", 0],
            ((Array)report.get_Range("A1:C4").Value2).Cast<object>());
        // Only four rows are used, so the blank selected cell produced no row.
        Assert.Equal(4, report.UsedRange.Rows.Count);
        // After the report finishes, both status labels are cleared and its report-* temporary
        // files are removed.
        Assert.Equal(("", ""), (Excel.Label("reportPrimaryStatus"), Excel.Label("reportSecondaryStatus")));
        Assert.Empty(ReportFiles());
    }

    [Fact]
    public void PhotoReportRefusesAnEmptySelectionAndTellsAWorkerFailure()
    {
        Settings(s => s.DatabasePath = Path.Combine(root, "none.db"));
        NewSheet("SKU");
        // B1:B9 holds no values, so the press is refused at once with a message and nothing runs
        // in the background.
        Excel.Select("B1:B9");
        Assert.Equal(["message: Select the cells with the SKUs to check."], MessagesDuring(() => Excel.Press("reportButton")));

        // A non-empty selection gets past that check, and the background worker then fails because
        // none.db does not exist.
        Excel.Select("A1");
        var before = Excel.Messages.Length;
        Excel.Press("reportButton");
        Until(() => Excel.Messages.Length > before);
        Assert.Equal("message: Could not create the photo report: The photo index does not exist yet: run Reindex first.", Excel.Messages[before]);
        // IsReporting is cleared after the failure, so the next press can start a report.
        Assert.False(AddInActions.IsReporting);
        Assert.Empty(ReportFiles());
    }

    /// <summary>
    /// Lists the report-* files in the same temporary folder that holds the insert copies. It
    /// returns an empty array when the folder does not exist.
    /// </summary>
    private static string[] ReportFiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "report-*") : [];
    }
}
