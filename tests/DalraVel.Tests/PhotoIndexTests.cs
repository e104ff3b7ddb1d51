/*
 * Tests for PhotoScanner and PhotoIndexDatabase: scanning folders into PhotoRecords, storing them
 * in the index file, searching and syncing it. One test checks that the index's Search gives the
 * same order, limit and total as PhotoSearchOrdering does on records in memory. Every test works
 * in its own new folder under the test root.
 */
using DalraVel.Core;
using Xunit;

namespace DalraVel.Tests;

public class PhotoIndexTests
{
    /// <summary>
    /// Each record is parsed by the default rule and then gets a fixed size and a month's date.
    /// This makes records compare equal after a round trip through the index and makes date order
    /// predictable.
    /// </summary>
    private static PhotoRecord Photo(string folder, string name, int month, int year = 2025) =>
        NamingRule.Default.Parse(Path.Combine(folder, name)) with
        {
            FileSize = 100,
            ModifiedAtUtc = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc),
        };

    private static string NewFolder()
    {
        var folder = Path.Combine(TestSettingsFolder.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void ScansByExtensionSkipsExclusionsAndReusesIndexedRecords()
    {
        var root = NewFolder();
        foreach (var name in new[] { "25D_M100_RED_front.jpg", "sub/25D_M100_RED_back.PNG", "sub/25D_M200_BLU_front.webp", "notes.txt", "old/25D_M100_BLU_front.jpg", "25D_M300_draft.jpg" })
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
        }

        var scanner = new PhotoScanner();
        // Extensions are matched with or without a dot and in any case, so .PNG passes, while
        // .webp and .txt do not. Exclusions match in any case after trimming: "OLD" drops the old
        // folder and " draft " the draft file. Blank entries are ignored.
        string[] extensions = { "jpg", ".png", " " }, exclusions = { "OLD", " draft ", "" };
        var first = scanner.Scan(root, extensions, null, null, null, exclusions);
        Assert.Equal(new[] { "25D_M100_RED_front.jpg", "25D_M100_RED_back.PNG" }, first.Photos.Select(p => p.FileName));
        Assert.Equal((0, 2), (first.Reused, first.Parsed));

        var index = new PhotoIndexDatabase(Path.Combine(root, "index", "photos.db"));
        index.Rebuild(first.Photos);
        // Given the index's snapshot, unchanged files reuse their stored records instead of being
        // parsed again.
        var again = scanner.Scan(root, extensions, null, null, index.Snapshot(), exclusions);
        Assert.Equal((2, 0), (again.Reused, again.Parsed));
        // A different naming rule prevents reuse, because the stored records were parsed under the
        // default rule.
        Assert.Equal(0, scanner.Scan(root, extensions, null, new NamingRule { HasColor = false }, index.Snapshot(), exclusions).Reused);
        // With no filters, five of the six files are found. Only notes.txt is left out.
        Assert.Equal(5, scanner.Scan(root).Count);

        Assert.Throws<ArgumentException>(() => scanner.Scan(" "));
        Assert.Throws<DirectoryNotFoundException>(() => scanner.Scan(Path.Combine(root, "missing")));
    }

    /// <summary>
    /// Fronts are listed before backs within each order. A limit keeps the newest (or oldest) N
    /// before that ordering: in the second row, limit 2 keeps RED_front (month 3) and RED_back
    /// (month 2), skipping BLU_front (month 1). TotalMatches counts the matches after the season
    /// filters but before the limit.
    /// </summary>
    [Theory]
    [InlineData("M100", null, false, 0, PhotoSortOrder.NewestFirst, "25D_M100_RED_front 25D_M100_BLU_front 24D_M100_RED_front 25D_M100_RED_back", 4)]
    [InlineData("M100", null, false, 2, PhotoSortOrder.NewestFirst, "25D_M100_RED_front 25D_M100_RED_back", 4)]
    [InlineData("m100", null, true, 0, PhotoSortOrder.ByName, "25D_M100_BLU_front 25D_M100_RED_front 25D_M100_RED_back", 3)]
    [InlineData("25D_M100", null, false, 1, PhotoSortOrder.OldestFirst, "25D_M100_BLU_front", 3)]
    [InlineData("M100", "24d", true, 0, PhotoSortOrder.ByKind, "24D_M100_RED_front", 1)]
    [InlineData("5D%M1", null, false, 0, PhotoSortOrder.NewestFirst, "", 0)]
    public void SearchesTheIndexAsTheInMemoryOrderingDoes(string sku, string? season, bool latest, int limit, PhotoSortOrder order, string expected, int total)
    {
        var folder = NewFolder();
        var photos = new[]
        {
            Photo(folder, "24D_M100_RED_front.jpg", 1, 2024),
            Photo(folder, "25D_M100_RED_front.jpg", 3),
            Photo(folder, "25D_M100_RED_back.jpg", 2),
            Photo(folder, "25D_M100_BLU_front.jpg", 1),
            Photo(folder, "25D_M200_RED_front.jpg", 5),
        };
        var index = new PhotoIndexDatabase(Path.Combine(folder, "photos.db"));
        Assert.Equal(5, index.Rebuild(photos));

        var options = new PhotoSearchOptions { SeasonFilter = season ?? "", LatestSeasonOnly = latest, Limit = limit, SortOrder = order };
        var stored = index.Search(sku, options);
        // The in-memory side matches the term as a substring of the file name, in any case, and
        // the database search must agree with it.
        var inMemory = PhotoSearchOrdering.ApplyOrderAndLimit(photos.Where(p => p.FileName.IndexOf(sku, StringComparison.OrdinalIgnoreCase) >= 0), options);
        foreach (var result in new[] { stored, inMemory })
        {
            Assert.Equal(expected, string.Join(" ", result.Photos.Select(p => Path.GetFileNameWithoutExtension(p.FileName))));
            Assert.Equal(total, result.TotalMatches);
        }

        Assert.Equal(3, index.FindBySku("M100").Count);
    }

    [Fact]
    public void SyncWritesChangesAndKeepsMissingPhotosUnderPreservedRoots()
    {
        var folder = NewFolder();
        string keep = Path.Combine(folder, "keep"), gone = Path.Combine(folder, "gone");
        var kept = Photo(keep, "25D_M100_RED_front.jpg", 1);
        var changed = Photo(folder, "25D_M200_RED_front.jpg", 1);
        var index = new PhotoIndexDatabase(Path.Combine(folder, "photos.db"));
        // The four records lie under keep, gone, a "keepsake" sibling whose name only begins with
        // "keep", and the folder itself.
        index.Rebuild(new[] { kept, Photo(gone, "25D_M100_RED_back.jpg", 1), Photo(keep + "sake", "25D_M100_BLU_back.jpg", 1), changed });

        changed = changed with { FileSize = 200 };
        var added = Photo(folder, "25D_M300_RED_front.jpg", 2);
        var progress = new List<PhotoIndexProgress>();
        // The separator on the preserved root stops "keepsake" from matching the prefix, and the
        // blank root is ignored.
        var changes = index.Sync(new[] { changed, added }, index.Snapshot(), new SyncProgress(progress), new[] { keep + Path.DirectorySeparatorChar, " " });
        // The changed and added records are written, and the gone and keepsake rows are removed.
        // Three rows are left, one of them the missing photo kept under the preserved root.
        Assert.Equal(new PhotoIndexChanges(2, 2, 3, 1), changes);
        Assert.Equal(new PhotoIndexProgress(2, 2, "Updating SQLite"), progress.Last());

        var snapshot = index.Snapshot();
        Assert.Equal(new[] { kept, changed, added }.Select(p => p.FullPath).OrderBy(p => p), snapshot.Keys.OrderBy(p => p));
        Assert.Equal(changed, snapshot[changed.FullPath]);
        // Repeating the sync with the same input writes and removes nothing.
        Assert.Equal(new PhotoIndexChanges(0, 0, 3, 1), index.Sync(new[] { changed, added }, snapshot, null, new[] { keep }));
    }

    [Fact]
    public void ReplacesAFileThatIsNoDatabase()
    {
        var path = Path.Combine(NewFolder(), "photos.db");
        // The file is filled with text, so it is not an SQLite database. The index must treat it
        // as empty and replace it on Rebuild.
        File.WriteAllText(path, new string('x', 4096));
        var index = new PhotoIndexDatabase(path);
        Assert.Empty(index.Snapshot());
        Assert.Equal(1, index.Rebuild(new[] { Photo(Path.GetDirectoryName(path)!, "25D_M100_RED_front.jpg", 1) }));
        Assert.Single(index.Snapshot());
    }

    /// <summary>
    /// Reports are added to the list during the call itself. Progress&lt;T&gt; could post them
    /// later through a synchronization context, so it is not used here.
    /// </summary>
    private sealed class SyncProgress(List<PhotoIndexProgress> reports) : IProgress<PhotoIndexProgress>
    {
        public void Report(PhotoIndexProgress value) => reports.Add(value);
    }
}
