using System;
using System.Collections.Generic;
using System.Threading;
using DalraVel.Core;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// Finds the photos for one SKU for the task pane: from the SQLite index at the settings'
    /// database path, or from the database source when UseMySql is on. It runs on a pool thread
    /// and touches no WPF type.
    /// </summary>
    internal static class PhotoLookupService
    {
        /// <summary>
        /// showAll lifts the photo limit for this lookup only; the saved settings keep it. A
        /// failure of the index or the database gives an empty result with the search.error.*
        /// message, never an exception. Cancellation throws, so the caller's task ends cancelled.
        /// </summary>
        public static PhotoLookupResult Run(string sku, AddInSettings settings, CancellationToken token, bool showAll)
        {
            token.ThrowIfCancellationRequested();
            string term = (sku ?? string.Empty).Trim();
            if (term.Length == 0)
                return PhotoLookupResult.Empty(string.Empty, string.Empty);

            PhotoSearchOptions options = settings.ToSearchOptions();
            int limit = options.Limit;
            if (showAll)
                options.Limit = PhotoSearchOptions.NoLimit;

            PhotoSearchResult found;
            try
            {
                found = settings.UseMySql
                    ? new MySqlPhotoSource(settings.ToMySqlOptions()).Search(term, options, settings.ToNamingRule())
                    : new PhotoIndexDatabase(settings.DatabasePath).Search(term, options);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Photo lookup failed for " + term, ex);
                return new PhotoLookupResult(term, new PhotoRecord[0], 0, limit, showAll, options.LatestSeasonOnly,
                    Text.Get(settings.UseMySql ? "search.error.mysql" : "search.error.index"), true);
            }

            // A lookup superseded while the query ran publishes nothing.
            token.ThrowIfCancellationRequested();
            return new PhotoLookupResult(term, found.Photos, found.TotalMatches, limit, showAll, options.LatestSeasonOnly, string.Empty, false);
        }
    }

    /// <summary>
    /// What the pane shows for one SKU: the photos, how many matched before the limit, and a
    /// message when there is nothing to show (a failed search or the licence's message).
    /// </summary>
    internal sealed class PhotoLookupResult
    {
        public PhotoLookupResult(string sku, IReadOnlyList<PhotoRecord> photos, int totalMatches, int limit,
                                 bool showAll, bool latestSeasonOnly, string message, bool failed)
        {
            Sku = sku ?? string.Empty;
            Photos = photos ?? new PhotoRecord[0];
            TotalMatches = totalMatches;
            Limit = limit;
            ShowAll = showAll;
            LatestSeasonOnly = latestSeasonOnly;
            Message = message ?? string.Empty;
            Failed = failed;
        }

        public string Sku { get; private set; }
        public IReadOnlyList<PhotoRecord> Photos { get; private set; }
        public int TotalMatches { get; private set; }
        /// <summary>The limit from the settings, 0 for none, even when ShowAll lifted it.</summary>
        public int Limit { get; private set; }
        public bool ShowAll { get; private set; }
        public bool LatestSeasonOnly { get; private set; }
        public string Message { get; private set; }
        /// <summary>True when the search itself failed; Message then says why.</summary>
        public bool Failed { get; private set; }

        public bool IsTruncated
        {
            get { return TotalMatches > Photos.Count; }
        }

        public static PhotoLookupResult Empty(string sku, string message)
        {
            return new PhotoLookupResult(sku, new PhotoRecord[0], 0, 0, false, false, message, false);
        }
    }
}
