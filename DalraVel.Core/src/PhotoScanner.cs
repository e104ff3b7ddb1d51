namespace DalraVel.Core;

/// <summary>
/// Builds an in-memory index of photo files on a network folder.
/// </summary>
/// <remarks>
/// The folders under the root are enumerated in parallel, one level at a time. A serial walk
/// issues one synchronous round-trip per folder, and over SMB 1 that compounds into minutes
/// per reload, every one of which blocks the UI thread that drives it. Issuing many in-flight
/// requests lets SMB pipeline them, so a reload takes seconds instead.
/// </remarks>
public sealed class PhotoScanner
{
    /// <summary>
    /// Caps simultaneous directory requests, both per folder level and across folder listings.
    /// </summary>
    private const int NetworkParallelism = 16;

    private static readonly HashSet<string> DefaultExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".webp"
    };

    /// <summary>
    /// Scans a root folder and returns photo records.
    /// </summary>
    /// <param name="rootFolder">The root folder to scan.</param>
    /// <param name="extensions">The file extensions to include.</param>
    /// <param name="progress">An optional progress sink.</param>
    /// <param name="namingRule">The rule used to read codes from file names.</param>
    /// <returns>Every photo found under the root.</returns>
    public IReadOnlyList<PhotoRecord> Scan(
        string rootFolder,
        IEnumerable<string>? extensions = null,
        IProgress<PhotoScanProgress>? progress = null,
        NamingRule? namingRule = null)
    {
        return Scan(rootFolder, extensions, progress, namingRule, null, null).Photos;
    }

    /// <summary>
    /// Scans a folder, counting the files that still match a record already held.
    /// </summary>
    /// <remarks>
    /// A network listing is cheap and reports size and write time at no extra cost. Every
    /// matching file is parsed; one whose size and last-write time match a known record, and
    /// whose parse equals that record, is counted as reused.
    /// </remarks>
    public PhotoScanResult Scan(
        string rootFolder,
        IEnumerable<string>? extensions,
        IProgress<PhotoScanProgress>? progress,
        NamingRule? namingRule,
        IReadOnlyDictionary<string, PhotoRecord>? known,
        IEnumerable<string>? excludeContaining = null)
    {
        var rule = namingRule ?? NamingRule.Default;

        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            throw new ArgumentException("Photo folder is not set.", nameof(rootFolder));
        }

        if (!Directory.Exists(rootFolder))
        {
            throw new DirectoryNotFoundException(rootFolder);
        }

        // Configured extensions may omit the leading dot; "jpg" is stored as ".jpg". Blank entries
        // are dropped, so they match nothing, not even files without an extension.
        var allowedExtensions = extensions is null
            ? DefaultExtensions
            : new HashSet<string>(extensions.Select(NormalizeExtension).Where(extension => extension.Length > 0), StringComparer.OrdinalIgnoreCase);

        var exclusions = NormalizeExclusions(excludeContaining);

        var records = new List<PhotoRecord>();
        var files = 0;
        var reused = 0;

        progress?.Report(new PhotoScanProgress(0, 0, "Scanning files"));

        var enumeration = EnumerateFiles(rootFolder);

        foreach (var file in enumeration.Files)
        {
            // Counts every listed file, including those filtered out, so progress reflects listing
            // work rather than photos kept.
            files++;

            if (allowedExtensions.Contains(file.Extension) && !IsExcluded(rootFolder, file, exclusions))
            {
                if (TryReuse(known, file, out var cached))
                {
                    // A size and time match alone is not trusted; the file is reparsed and counted
                    // as reused only if the record is equal, so a changed naming rule still shows
                    // up as a change.
                    var parsed = rule.Parse(file);
                    records.Add(parsed);

                    if (parsed == cached)
                    {
                        reused++;
                    }
                }
                else
                {
                    records.Add(rule.Parse(file));
                }
            }

            // Reports every 100 files; the total stays 0 until the listing is finished.
            if (files % 100 == 0)
            {
                progress?.Report(new PhotoScanProgress(files, 0, "Scanning files"));
            }
        }

        // Always reports a final files/files step, even when no file was found.
        progress?.Report(new PhotoScanProgress(files, files, "Scanning files"));

        // The sort makes the result order stable, since the parallel listing returns folders in no
        // fixed order.
        var photos = records
            .OrderBy(photo => photo.ModelCode)
            .ThenBy(photo => photo.ColorCode)
            .ThenBy(photo => photo.Kind)
            .ThenBy(photo => photo.FileName)
            .ToList();

        // Everything not counted as reused is reported as new or changed work.
        return new PhotoScanResult(photos, reused, photos.Count - reused, enumeration.SkippedFolders);
    }

    private static bool TryReuse(
        IReadOnlyDictionary<string, PhotoRecord>? known,
        FileInfo file,
        out PhotoRecord? cached)
    {
        cached = null;

        // Lookup is by full path, so a moved or renamed file is never reused.
        if (known is null || !known.TryGetValue(file.FullName, out var record))
        {
            return false;
        }

        if (record.FileSize != file.Length)
        {
            return false;
        }

        // Whole seconds only. The managed drive round-trips write times through second
        // precision, so an exact comparison against a freshly read file almost never holds.
        if (Math.Abs((record.ModifiedAtUtc - file.LastWriteTimeUtc).TotalSeconds) >= 1d)
        {
            return false;
        }

        cached = record;
        return true;
    }

    private static FileEnumerationResult EnumerateFiles(string rootFolder)
    {
        var folders = EnumerateFolders(rootFolder);
        var buckets = new System.Collections.Concurrent.ConcurrentBag<FileInfo[]>();
        // Starts from folders whose subfolders could not be listed; a folder can fail at both
        // stages, hence the Distinct below.
        var skipped = new System.Collections.Concurrent.ConcurrentBag<string>(folders.SkippedFolders);

        Parallel.ForEach(
            folders.Folders,
            new ParallelOptions { MaxDegreeOfParallelism = NetworkParallelism },
            folder =>
            {
                try
                {
                    var directory = new DirectoryInfo(folder);
                    // Only the top level of each folder is read, because EnumerateFolders already
                    // supplied every subfolder.
                    buckets.Add(directory.GetFiles("*.*", SearchOption.TopDirectoryOnly));
                }
                catch (UnauthorizedAccessException)
                {
                    // A folder that cannot be listed must not take the whole enumeration
                    // with it.
                    skipped.Add(folder);
                }
                catch (IOException)
                {
                    // Unreachable at this instant. The next reload of a connected drive finds
                    // it normally; failing here would discard the listing of every other
                    // folder because of one transient error.
                    skipped.Add(folder);
                }
            });

        var files = new List<FileInfo>();

        foreach (var bucket in buckets)
        {
            files.AddRange(bucket);
        }

        return new FileEnumerationResult(files, skipped.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static FolderEnumerationResult EnumerateFolders(string rootFolder)
    {
        // The root is included itself, so files directly under it are scanned.
        var all = new List<string> { rootFolder };
        var current = new List<string> { rootFolder };

        // Levels are walked one at a time so each level's enumeration is itself parallel.
        var skipped = new System.Collections.Concurrent.ConcurrentBag<string>();

        // Stops once a level yields no subfolders. A skipped folder contributes no children, so
        // its whole subtree is absent.
        while (current.Count > 0)
        {
            var next = new System.Collections.Concurrent.ConcurrentBag<string>();

            Parallel.ForEach(
                current,
                new ParallelOptions { MaxDegreeOfParallelism = NetworkParallelism },
                folder =>
                {
                    try
                    {
                        foreach (var child in Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly))
                        {
                            next.Add(child);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        skipped.Add(folder);
                    }
                    catch (IOException)
                    {
                        skipped.Add(folder);
                    }
                });

            // A new list replaces the bag, which both feeds the next level and is appended to the
            // complete list.
            current = next.ToList();
            all.AddRange(current);
        }

        return new FolderEnumerationResult(all, skipped.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        return extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
    }

    private static string[] NormalizeExclusions(IEnumerable<string>? exclusions)
    {
        if (exclusions is null)
        {
            return Array.Empty<string>();
        }

        return exclusions
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsExcluded(string rootFolder, FileInfo file, IReadOnlyList<string> exclusions)
    {
        if (exclusions.Count == 0)
        {
            return false;
        }

        // If a relative path cannot be formed, matching falls back to the file name, which is also
        // tested on its own.
        var relative = file.Name;

        try
        {
            relative = FrameworkPath.GetRelativePath(rootFolder, file.FullName);
        }
        catch
        {
            // Fall back to the file name alone.
        }

        foreach (var exclusion in exclusions)
        {
            if (file.Name.IndexOf(exclusion, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Matching against the relative path lets an exclusion remove whole folders; "old"
            // excludes any file under a folder whose name contains "old".
            if (relative.IndexOf(exclusion, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
