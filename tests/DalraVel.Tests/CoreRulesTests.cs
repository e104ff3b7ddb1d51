/*
 * Table-driven checks of the core rules: parsing the tab-separated photo report, resolving the
 * insert target cell, insert size names and points, sort order names, reading the update manifest,
 * and the update check failing without a network. Each case pins a normalization, a fallback or a
 * refusal.
 */
using DalraVel.Core;
using Xunit;

namespace DalraVel.Tests;

public class CoreRulesTests
{
    private const string Header = "SKU\tStatus\tPhotos\tFolder";

    [Fact]
    public void ParsesThePhotoReport()
    {
        // Total counts the 3 data rows, and Missing and Errors count their statuses. Cells keeps
        // the header at row 0, stores the photo count as the number 2, and stores an empty folder
        // as "".
        var report = PhotoAvailabilityReport.Parse(new[] { Header, "M100\tOK\t2\ta", "M200\tMissing photos\t0\t", "M300\tError\t0\tdenied" });
        Assert.Equal((3, 1, 1), (report.Total, report.Missing, report.Errors));
        Assert.Equal(new object[] { "SKU", "M100", 2, "", "denied" }, new[] { report.Cells[0, 0], report.Cells[1, 0], report.Cells[1, 2], report.Cells[2, 3], report.Cells[3, 3] });
    }

    /// <summary>
    /// Each case throws InvalidDataException: no lines, a three-column header, a wrong header name,
    /// a row with too few cells, a signed count "+2", OK with 0 photos, Missing photos with 1, and
    /// a lowercase status.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("SKU\tStatus\tPhotos")]
    [InlineData("SKU\tState\tPhotos\tFolder")]
    [InlineData(Header + "\nM100\tOK\t2")]
    [InlineData(Header + "\nM100\tOK\t+2\ta")]
    [InlineData(Header + "\nM100\tOK\t0\ta")]
    [InlineData(Header + "\nM100\tMissing photos\t1\ta")]
    [InlineData(Header + "\nM100\tok\t1\ta")]
    public void RefusesAMalformedPhotoReport(string text)
    {
        // Empty text becomes zero lines rather than one empty line, so the no-input case is really
        // tested.
        var lines = text.Length == 0 ? new string[0] : text.Split('\n');
        Assert.Throws<InvalidDataException>(() => PhotoAvailabilityReport.Parse(lines));
    }

    /// <summary>
    /// In a 3×3 collection, names are trimmed and case-insensitive. Left from (2,1) gives column 0
    /// and fails; Above from row 1 fails. Null sends (1,3) right to (1,4), which is outside and
    /// fails. The unknown "diagonal" also goes right. Active keeps the cell, and (4,1) is outside
    /// the 3 rows. The out values are set even when the result is false.
    /// </summary>
    [Theory]
    [InlineData(" left ", 2, 2, true, 2, 1)]
    [InlineData("LEFT", 2, 1, false, 2, 0)]
    [InlineData("above", 1, 2, false, 0, 2)]
    [InlineData("Above", 3, 3, true, 2, 3)]
    [InlineData(null, 1, 3, false, 1, 4)]
    [InlineData("diagonal", 1, 1, true, 1, 2)]
    [InlineData("active", 3, 3, true, 3, 3)]
    [InlineData("Active", 4, 1, false, 4, 1)]
    public void ResolvesTheInsertCellInsideA3By3Collection(string? position, int row, int column, bool ok, int targetRow, int targetColumn)
    {
        Assert.Equal(ok, PhotoInsertPositions.TryResolve(position, row, column, 3, 3, out var resolvedRow, out var resolvedColumn));
        Assert.Equal((targetRow, targetColumn), (resolvedRow, resolvedColumn));
    }

    /// <summary>
    /// Names are trimmed and case-insensitive, an unknown name or null gives Large, and Format's
    /// output parses back to the same size. Points are compared to two decimals.
    /// </summary>
    [Theory]
    [InlineData(" small ", PhotoInsertSize.Small, 63.21)]
    [InlineData("MEDIUM", PhotoInsertSize.Medium, 95.53)]
    [InlineData("huge", PhotoInsertSize.Large, 168.09)]
    [InlineData(null, PhotoInsertSize.Large, 168.09)]
    public void ParsesInsertSizesAndConvertsThemToPoints(string? name, PhotoInsertSize size, double points)
    {
        Assert.Equal(size, PhotoInsertSizes.Parse(name));
        Assert.Equal(size, PhotoInsertSizes.Parse(PhotoInsertSizes.Format(size)));
        Assert.Equal(points, PhotoInsertSizes.ToPoints(size), 2);
    }

    /// <summary>
    /// Unknown text and null both give NewestFirst, and FormatSortOrder's names parse back to the
    /// same value.
    /// </summary>
    [Theory]
    [InlineData(" Oldest ", PhotoSortOrder.OldestFirst)]
    [InlineData("byname", PhotoSortOrder.ByName)]
    [InlineData("KIND", PhotoSortOrder.ByKind)]
    [InlineData("random", PhotoSortOrder.NewestFirst)]
    [InlineData(null, PhotoSortOrder.NewestFirst)]
    public void ParsesSortOrdersAndReadsBackTheirOwnNames(string? text, PhotoSortOrder expected)
    {
        Assert.Equal(expected, PhotoSearchOptions.ParseSortOrder(text));
        Assert.Equal(expected, PhotoSearchOptions.ParseSortOrder(PhotoSearchOptions.FormatSortOrder(expected)));
    }

    [Theory]
    [InlineData("{\"version\":\"2.1.0\",\"downloadUrl\":\"https://downloads.HOST/x\"}", "2.1.0", "https://downloads.HOST/x")]
    [InlineData("{\"version\":\"2.1\",\"downloadUrl\":\"http://HOST/x\"}", "2.1", null)]
    [InlineData("{\"version\":\"2.1\",\"downloadUrl\":\"https://evilHOST/x\"}", "2.1", null)]
    [InlineData("{\"version\":\"2.1\",\"downloadUrl\":\"https://HOST.evil.test/x\"}", "2.1", null)]
    [InlineData("{\"version\":\"2\"}", null, null)]
    [InlineData("{\"version\":2.1}", null, null)]
    [InlineData("[\"2.1\"]", null, null)]
    [InlineData("<html>", null, null)]
    public void ReadsTheManifestAndTrustsOnlyTheCompanyAddresses(string manifest, string? version, string? url)
    {
        // HOST is replaced by the host of CompanyUrl. A downloadUrl is kept only when it is https
        // on exactly that host, otherwise DownloadUrl is used. A version needs at least two parts,
        // must be a JSON string, and must sit in a JSON object.
        var host = new Uri(ProductInfo.CompanyUrl).Host;
        Assert.Equal(version, UpdateCheck.ReadVersion(manifest.Replace("HOST", host), out var downloadUrl)?.ToString());
        Assert.Equal(url?.Replace("HOST", host) ?? ProductInfo.DownloadUrl, downloadUrl);
    }

    [Fact]
    public async Task UpdateCheckFailsOfflineWithoutThrowing()
    {
        // With no manifest reachable, RunAsync returns Failed, echoes the installed version,
        // leaves LatestVersion null and fills Error, all without throwing.
        var result = await UpdateCheck.RunAsync(new Version(1, 2));
        Assert.Equal((UpdateCheckStatus.Failed, new Version(1, 2), (Version?)null), (result.Status, result.InstalledVersion, result.LatestVersion));
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
    }
}
