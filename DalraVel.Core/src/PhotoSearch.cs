/*
 * Search settings and the routine that applies them to a photo list. PhotoSearchOptions holds a
 * file-name filter, a latest-season flag, a sort order and a result limit, and converts sort
 * orders to and from short text names. ApplyOrderAndLimit filters, sorts, counts the matches, cuts
 * the list to the limit and then groups the kept photos by Kind. The match count is taken before
 * the limit, so the result can report when photos were left out.
 */
namespace DalraVel.Core;

public sealed class PhotoSearchOptions
{
    public const int DefaultLimit = 10;
    public const int NoLimit = 0;

    public string SeasonFilter { get; set; } = string.Empty;
    public PhotoSortOrder SortOrder { get; set; } = PhotoSortOrder.NewestFirst;
    public bool LatestSeasonOnly { get; set; }
    public int Limit { get; set; } = DefaultLimit;

    public bool HasSeasonFilter => !string.IsNullOrWhiteSpace(SeasonFilter);
    /// <summary>
    /// Zero or negative means no limit; NormalizeLimit maps any such value to NoLimit.
    /// </summary>
    public bool HasLimit => Limit > 0;

    /// <summary>
    /// A plain new instance keeps 10 results, but Default and LegacySeason keep all of them; each
    /// access builds a fresh object, so changing one does not affect later ones.
    /// </summary>
    public static PhotoSearchOptions Default => new()
    {
        SortOrder = PhotoSortOrder.NewestFirst,
        LatestSeasonOnly = false,
        Limit = NoLimit,
    };

    public static PhotoSearchOptions LegacySeason => new()
    {
        SortOrder = PhotoSortOrder.ByKind,
        LatestSeasonOnly = true,
        Limit = NoLimit,
    };

    public static int NormalizeLimit(int value) => value <= 0 ? NoLimit : value;
    public static PhotoSortOrder ParseSortOrder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return PhotoSortOrder.NewestFirst;
        }

        // Unknown text falls back to NewestFirst, e.g. " OldestFirst " trims and lowercases to
        // "oldestfirst" and gives OldestFirst.
        return value.Trim().ToLowerInvariant() switch
        {
            "oldest" or "oldestfirst" => PhotoSortOrder.OldestFirst,
            "name" or "byname" => PhotoSortOrder.ByName,
            "kind" or "bykind" => PhotoSortOrder.ByKind,
            _ => PhotoSortOrder.NewestFirst,
        };
    }

    /// <summary>
    /// For the four orders handled here, each returned name parses back to the same value through
    /// ParseSortOrder.
    /// </summary>
    public static string FormatSortOrder(PhotoSortOrder value) => value switch
    {
        PhotoSortOrder.OldestFirst => "oldest",
        PhotoSortOrder.ByName => "name",
        PhotoSortOrder.ByKind => "kind",
        _ => "newest",
    };
}

public static class PhotoSearchOrdering
{
    public static PhotoSearchResult ApplyOrderAndLimit(IEnumerable<PhotoRecord> photos, PhotoSearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The input is copied once, so the source is enumerated only a single time.
        var filtered = photos.ToList();

        if (options.HasSeasonFilter)
        {
            // The season text is matched as a case-insensitive substring of FileName, not against
            // SeasonPrefix.
            var needle = options.SeasonFilter.Trim();
            filtered = filtered
                .Where(photo => photo.FileName.Contains(needle, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (options.LatestSeasonOnly && filtered.Count > 0)
        {
            // A null SeasonPrefix counts as an empty string, so if no photo has a prefix, all of
            // them are kept.
            var newest = filtered.Max(photo => photo.SeasonPrefix ?? string.Empty);
            filtered = filtered
                .Where(photo => (photo.SeasonPrefix ?? string.Empty) == newest)
                .ToList();
        }

        // File name breaks ties without regard to case; ByName has no further tie-breaker.
        IOrderedEnumerable<PhotoRecord> ordered = options.SortOrder switch
        {
            PhotoSortOrder.OldestFirst => filtered
                .OrderBy(p => p.ModifiedAtUtc)
                .ThenBy(p => p.FileName, StringComparer.OrdinalIgnoreCase),
            PhotoSortOrder.ByName => filtered
                .OrderBy(p => p.FileName, StringComparer.OrdinalIgnoreCase),
            PhotoSortOrder.ByKind => filtered
                .OrderBy(p => p.Kind)
                .ThenBy(p => p.FileName, StringComparer.OrdinalIgnoreCase),
            _ => filtered
                .OrderByDescending(p => p.ModifiedAtUtc)
                .ThenBy(p => p.FileName, StringComparer.OrdinalIgnoreCase),
        };

        // This is counted before the limit, so TotalMatches covers every filtered match.
        var totalMatches = filtered.Count;
        var limited = options.HasLimit ? ordered.Take(options.Limit).ToList() : ordered.ToList();
        // The limit picks the top photos in the chosen order first; those are then grouped by
        // Kind, keeping their rank within each group, e.g. newest-first A(kind 1), B(kind 0),
        // C(kind 1) becomes B, A, C.
        var grouped = limited
            .Select((photo, rank) => new { Photo = photo, Rank = rank })
            .OrderBy(item => item.Photo.Kind)
            .ThenBy(item => item.Rank)
            .Select(item => item.Photo)
            .ToList();

        return new PhotoSearchResult(grouped, totalMatches);
    }
}

public sealed record PhotoSearchResult(IReadOnlyList<PhotoRecord> Photos, int TotalMatches)
{
    public static readonly PhotoSearchResult Empty = new(Array.Empty<PhotoRecord>(), 0);
    /// <summary>
    /// True when the limit cut the list, e.g. 25 matches with a limit of 10.
    /// </summary>
    public bool IsTruncated => TotalMatches > Photos.Count;
}
