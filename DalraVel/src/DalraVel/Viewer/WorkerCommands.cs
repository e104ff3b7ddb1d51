using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalraVel.Core;

namespace DalraVel.Viewer;

/// <summary>
/// The commands of the background worker (DalraVel.Worker.exe) that the add-in starts: reindex a
/// photo folder into the SQLite index, and write the photo report for a list of SKUs. Progress goes
/// out as PROGRESS|percent|message lines, on standard output and into the progress file. Every
/// failure is thrown, for Program to print. No WPF type is touched, so this runs under Mono.
/// </summary>
public static class WorkerCommands
{
    public static void Run(string[] args)
    {
        var options = ViewerOptions.Parse(args);
        var report = options.SkuListPath != null && options.ReportTsvPath != null;
        if (!options.Reindex && !report)
        {
            throw new ArgumentException("Nothing to do: pass --reindex-only with --photos, or --sku-list with --report-tsv.");
        }

        var settings = SkuGallerySettings.Load();
        using var progress = new ProgressWriter(options.ProgressFilePath);
        // With both, the index is brought up to date before the report reads it.
        if (options.Reindex) Reindex(options, settings, progress);
        if (report) WriteReport(options, settings, progress);
    }

    private static void Reindex(ViewerOptions options, SkuGallerySettings settings, ProgressWriter progress)
    {
        // The add-in passes every option; a bare --reindex takes what the settings hold.
        var folder = options.PhotoFolder ?? settings.PhotoFolder;
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("The photo folder is not set.");
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Photo folder not found: " + folder);
        var extensions = SplitList(SkuGallerySettings.NormalizeExtensions(options.PhotoExtensions ?? settings.PhotoExtensions));
        var excluded = SplitList(SkuGallerySettings.NormalizeList(options.PhotoExcludeContains ?? settings.PhotoExcludeContains));

        var index = new PhotoIndexDatabase(options.DatabasePath);
        // The snapshot lets the scan count unchanged files as reused and Sync write only what changed.
        var known = index.Snapshot();
        // The scan knows its total only once the listing is done.
        var scan = new PhotoScanner().Scan(folder, extensions,
            new Sink<PhotoScanProgress>(p => progress.Report(p.Total > 0 ? 45 : 5, p.Processed == 0 ? "Scanning files" : "Scanning " + p.Processed.ToString(CultureInfo.InvariantCulture) + " files")),
            settings.ToNamingRule(), known, excluded);
        progress.Report(50, "Found " + scan.Photos.Count.ToString(CultureInfo.InvariantCulture) + " photos");

        // Entries under the folders the scan could not read are kept, not deleted.
        var changes = index.Sync(scan.Photos, known,
            new Sink<PhotoIndexProgress>(p => progress.Report(p.Total == 0 ? 99 : 50 + 49 * p.Inserted / p.Total,
                string.Format(CultureInfo.InvariantCulture, "Saving {0} of {1}", p.Inserted, p.Total))),
            scan.SkippedFolders);
        // The add-in takes the first number of the last line as the count of photos indexed.
        progress.Report(100, string.Format(CultureInfo.InvariantCulture, "Indexed {0} photos", changes.Total)
            + (scan.SkippedFolders.Count == 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture, "; {0} unreadable folders kept", scan.SkippedFolders.Count)));
    }

    private static void WriteReport(ViewerOptions options, SkuGallerySettings settings, ProgressWriter progress)
    {
        // One SKU a line; blank lines and repeats (ignoring case) give no row.
        var skus = File.ReadAllLines(options.SkuListPath!).Select(Clean).Where(sku => sku.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rule = settings.ToNamingRule();
        var search = settings.ToSearchOptions();
        // The report counts every photo of a SKU, not only the ones a gallery page would show.
        search.Limit = PhotoSearchOptions.NoLimit;

        Func<string, IReadOnlyList<PhotoRecord>> find;
        if (settings.UseMySql)
        {
            var source = settings.ToMySqlOptions();
            if (!source.IsConfigured) throw new InvalidOperationException("The database source is not configured.");
            // One read of the table serves every SKU.
            var found = new MySqlPhotoSource(source).SearchMany(skus, search, rule,
                new Sink<PhotoScanProgress>(p => progress.Report(p.Total > 0 ? 5 + 85 * p.Processed / p.Total : 5, p.Stage)));
            find = sku => found[sku];
        }
        else
        {
            // Searching would create an empty index and report every SKU as missing.
            if (!File.Exists(options.DatabasePath)) throw new FileNotFoundException("The photo index does not exist yet: run Reindex first.", options.DatabasePath);
            var index = new PhotoIndexDatabase(options.DatabasePath);
            find = sku => index.Search(sku, search).Photos;
        }

        var lines = new List<string> { "SKU\tStatus\tPhotos\tDetails" };
        for (var i = 0; i < skus.Count; i++)
        {
            progress.Report(90 + 9 * i / skus.Count, string.Format(CultureInfo.InvariantCulture, "Checking {0} of {1}", i + 1, skus.Count));
            string row;
            try
            {
                var photos = find(skus[i]);
                row = photos.Count == 0
                    ? "Missing photos\t0\t"
                    : "OK\t" + photos.Count.ToString(CultureInfo.InvariantCulture) + "\t" + Clean(string.Join(", ", photos.Select(photo => photo.FileName)));
            }
            catch (Exception ex)
            {
                row = "Error\t0\t" + Clean(ex.Message);
            }
            lines.Add(skus[i] + "\t" + row);
        }

        File.WriteAllLines(options.ReportTsvPath!, lines);
        progress.Report(100, string.Format(CultureInfo.InvariantCulture, "Checked {0} SKUs", skus.Count));
    }

    private static string[] SplitList(string value) =>
        value.Split([','], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

    /// <summary>
    /// Tabs and line breaks would break the report's rows and columns, so they become spaces.
    /// </summary>
    private static string Clean(string value) => value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    private sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        // Reports run on the caller's thread, in order, unlike Progress<T>.
        public void Report(T value) => report(value);
    }

    private sealed class ProgressWriter : IDisposable
    {
        private readonly StreamWriter? file;
        private string last = string.Empty;

        public ProgressWriter(string? path)
        {
            // FileShare.ReadWrite lets the add-in read the file while the worker writes it.
            if (!string.IsNullOrWhiteSpace(path))
            {
                file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        public void Report(int percent, string message)
        {
            var line = "PROGRESS|" + percent.ToString(CultureInfo.InvariantCulture) + "|" + message;
            // A repeated line tells the add-in nothing new.
            if (line == last) return;
            last = line;
            Console.Out.WriteLine(line);
            Console.Out.Flush();
            file?.WriteLine(line);
        }

        public void Dispose() => file?.Dispose();
    }
}
