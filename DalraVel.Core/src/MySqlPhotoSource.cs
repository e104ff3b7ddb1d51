using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DalraVel.Core
{
    /// <summary>
    /// Reads photos from a database table instead of scanning the file system. One column holds
    /// each photo's path and, optionally, another holds its SKU. The database drivers ship inside
    /// the application, so nothing needs to be installed on the client machine beforehand.
    /// </summary>
    public sealed class MySqlPhotoSource
    {
        private readonly MySqlPhotoSourceOptions _options;

        public MySqlPhotoSource(MySqlPhotoSourceOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            _options = options;
        }

        /// <summary>Checks that the database is reachable and that the configured table can be read.</summary>
        public MySqlProbeResult Probe()
        {
            if (!_options.IsConfigured)
            {
                return new MySqlProbeResult(false, 0, "Fill in server, database, table and path column.");
            }

            try
            {
                using DbConnection connection = PhotoDatabaseConnections.Create(_options);
                connection.Open();
                // The probe selects the same columns that Load and Search read, so a misspelt
                // column fails here rather than later.
                string quoted = string.IsNullOrWhiteSpace(_options.SkuColumn)
                    ? QuoteIdentifier(_options.PathColumn)
                    : QuoteIdentifier(_options.PathColumn) + ", " + QuoteIdentifier(_options.SkuColumn);
                using (DbCommand schema = connection.CreateCommand())
                {
                    // WHERE 1 = 0 returns no rows, so this only checks that the table and columns
                    // resolve.
                    schema.CommandText = "SELECT " + quoted + " FROM " + PhotoDatabaseConnections.Table(_options) + " WHERE 1 = 0";
                    using DbDataReader reader = schema.ExecuteReader();
                }

                using DbCommand count = connection.CreateCommand();
                count.CommandText = "SELECT COUNT(*) FROM " + PhotoDatabaseConnections.Table(_options);
                // COUNT(*) may come back as a long or other numeric type depending on the driver;
                // Convert.ToInt32 covers each of them and throws above int.MaxValue.
                int rows = Convert.ToInt32(count.ExecuteScalar() ?? 0);
                return rows == 0
                    ? new MySqlProbeResult(true, 0, "Connected, but " + _options.Table + " is empty.")
                    : new MySqlProbeResult(true, rows, string.Format(CultureInfo.CurrentCulture,
                        "Connected. {0:N0} rows in {1}.", rows, _options.Table));
            }
            catch (DbException ex)
            {
                return new MySqlProbeResult(false, 0, ex.Message);
            }
            catch (Exception ex)
            {
                return new MySqlProbeResult(false, 0, ex.Message);
            }
        }

        /// <summary>
        /// Reads every photo listed in the table, keeps those whose file still exists and returns
        /// them ordered by model, colour, kind and file name.
        /// </summary>
        public IReadOnlyList<PhotoRecord> Load(NamingRule? namingRule = null, IProgress<PhotoScanProgress>? progress = null)
        {
            if (!_options.IsConfigured)
            {
                throw new InvalidOperationException("The database source is not configured.");
            }

            // A missing rule falls back to a fresh default rule.
            NamingRule rule = namingRule ?? NamingRule.Default;
            var records = new List<PhotoRecord>();
            bool hasSkuColumn = !string.IsNullOrWhiteSpace(_options.SkuColumn);
            if (progress != null)
            {
                progress.Report(new PhotoScanProgress(0, 0, "Reading " + PhotoDatabaseConnections.Name(_options.Provider)));
            }

            using (DbConnection connection = PhotoDatabaseConnections.Create(_options))
            {
                connection.Open();
                using DbCommand command = connection.CreateCommand();
                string selectColumns = hasSkuColumn
                    ? QuoteIdentifier(_options.PathColumn) + ", " + QuoteIdentifier(_options.SkuColumn!)
                    : QuoteIdentifier(_options.PathColumn);
                command.CommandText = "SELECT " + selectColumns + " FROM " + PhotoDatabaseConnections.Table(_options);

                using DbDataReader reader = command.ExecuteReader();
                int read = 0;
                while (reader.Read())
                {
                    read++;
                    // Rows with a null or blank path are counted in read but produce no record.
                    if (reader.IsDBNull(0))
                    {
                        continue;
                    }

                    string path = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!.Trim();
                    if (path.Length == 0)
                    {
                        continue;
                    }

                    records.Add(BuildRecord(reader, path, rule, hasSkuColumn));
                    // The count is reported every hundred rows, so a large table does not flood
                    // the progress handler.
                    if (read % 100 == 0 && progress != null)
                    {
                        progress.Report(new PhotoScanProgress(read, 0, "Reading " + PhotoDatabaseConnections.Name(_options.Provider)));
                    }
                }

                if (progress != null)
                {
                    progress.Report(new PhotoScanProgress(read, read, "Checking files"));
                }

                // Existence checks run after the reader is drained.
                records = KeepExistingFiles(records);
                if (progress != null)
                {
                    progress.Report(new PhotoScanProgress(read, read, "Reading " + PhotoDatabaseConnections.Name(_options.Provider)));
                }

                // The ordering uses the default comparer for each key, so null model or colour
                // codes sort first.
                return records
                    .OrderBy(photo => photo.ModelCode)
                    .ThenBy(photo => photo.ColorCode)
                    .ThenBy(photo => photo.Kind)
                    .ThenBy(photo => photo.FileName)
                    .ToList();
            }
        }

        /// <summary>
        /// Parallel tasks used when checking that the listed files still exist on disk.
        /// </summary>
        private const int ExistenceCheckParallelism = 16;

        /// <summary>
        /// Returns the photos for one SKU. Only the rows whose SKU column contains the SKU are read;
        /// when the table has no SKU column the path column is filtered instead.
        /// </summary>
        public PhotoSearchResult Search(string? sku, PhotoSearchOptions? options = null, NamingRule? namingRule = null)
        {
            PhotoSearchOptions search = options ?? PhotoSearchOptions.Default;
            string needle = (sku ?? string.Empty).Trim();
            // An empty SKU or an unconfigured source returns the empty result without opening a
            // connection.
            if (needle.Length == 0 || !_options.IsConfigured)
            {
                return PhotoSearchResult.Empty;
            }

            NamingRule rule = namingRule ?? NamingRule.Default;
            bool hasSkuColumn = !string.IsNullOrWhiteSpace(_options.SkuColumn);
            var candidates = new List<PhotoRecord>();

            using (DbConnection connection = PhotoDatabaseConnections.Create(_options))
            {
                connection.Open();
                using DbCommand command = connection.CreateCommand();
                // Without a SKU column the SKU is looked for as a substring of the stored path.
                string filterColumn = hasSkuColumn ? QuoteIdentifier(_options.SkuColumn!) : QuoteIdentifier(_options.PathColumn);
                string selectColumns = hasSkuColumn
                    ? QuoteIdentifier(_options.PathColumn) + ", " + QuoteIdentifier(_options.SkuColumn!)
                    : QuoteIdentifier(_options.PathColumn);
                // The SKU travels as a parameter so a value cannot rewrite the statement.
                command.CommandText = "SELECT " + selectColumns + " FROM " + PhotoDatabaseConnections.Table(_options)
                    + " WHERE " + PhotoDatabaseConnections.SearchExpression(filterColumn, _options.Provider) + " LIKE @sku ESCAPE '!'";
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@sku";
                string like = PhotoIndexDatabase.LiteralContainsPattern(needle);
                // Every provider but MySQL gets a lowered pattern; this assumes SearchExpression
                // lowers the column on the same providers, or such matches would depend on case.
                if (_options.Provider != PhotoDatabaseProvider.MySql)
                {
                    like = like.ToLowerInvariant();
                }

                // The bracket escape happens after lowering and uses the same '!' escape character
                // named in the ESCAPE clause.
                if (_options.Provider == PhotoDatabaseProvider.SqlServer)
                {
                    // SQL Server would read a lone square bracket as the start of a character range.
                    like = like.Replace("[", "![");
                }
                parameter.Value = like;
                command.Parameters.Add(parameter);

                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0))
                    {
                        continue;
                    }

                    string path = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!.Trim();
                    if (path.Length == 0)
                    {
                        continue;
                    }

                    candidates.Add(BuildRecord(reader, path, rule, hasSkuColumn));
                }
            }

            // The database cannot see the disk, so a matching path can still be gone. Checking it
            // here keeps the count and the gallery from offering a photo that would not open.
            candidates = KeepExistingFiles(candidates);
            // Ordering and the result limit are applied only to photos still on disk.
            return PhotoSearchOrdering.ApplyOrderAndLimit(candidates, search);
        }

        /// <summary>
        /// Returns the photos for many SKUs in one trip to the database rather than one statement
        /// per SKU: the table is read once and every row is matched against each SKU as a substring.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<PhotoRecord>> SearchMany(
            IEnumerable<string> skus,
            PhotoSearchOptions? options = null,
            NamingRule? namingRule = null,
            IProgress<PhotoScanProgress>? progress = null)
        {
            // Null or blank entries are skipped later, but a null sequence is rejected.
            ArgumentNullException.ThrowIfNull(skus);
            PhotoSearchOptions search = options ?? PhotoSearchOptions.Default;
            NamingRule rule = namingRule ?? NamingRule.Default;

            var unique = new List<string>();
            foreach (string sku in skus)
            {
                string trimmed = (sku ?? string.Empty).Trim();
                // Duplicates are removed ignoring case, keeping the first spelling seen; it
                // becomes the result key.
                if (trimmed.Length > 0 && !unique.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                {
                    unique.Add(trimmed);
                }
            }

            var results = new Dictionary<string, IReadOnlyList<PhotoRecord>>(StringComparer.OrdinalIgnoreCase);
            foreach (string sku in unique)
            {
                // Every requested SKU appears in the result, with an empty list when nothing
                // matches or nothing is configured.
                results[sku] = Array.Empty<PhotoRecord>();
            }

            if (unique.Count == 0 || !_options.IsConfigured)
            {
                return results;
            }

            bool hasSkuColumn = !string.IsNullOrWhiteSpace(_options.SkuColumn);
            var buckets = new Dictionary<string, List<PhotoRecord>>(StringComparer.OrdinalIgnoreCase);
            var allCandidates = new List<PhotoRecord>();
            if (progress != null)
            {
                progress.Report(new PhotoScanProgress(0, 0, "Connecting to " + PhotoDatabaseConnections.Name(_options.Provider)));
            }

            using (DbConnection connection = PhotoDatabaseConnections.Create(_options))
            {
                connection.Open();

                // The total is asked first, so the bar can be drawn with a real denominator rather
                // than advancing blind.
                int total = 0;
                try
                {
                    using DbCommand counter = connection.CreateCommand();
                    counter.CommandText = "SELECT COUNT(*) FROM " + PhotoDatabaseConnections.Table(_options);
                    total = Convert.ToInt32(counter.ExecuteScalar() ?? 0);
                }
                catch (DbException)
                {
                    // An estimate only improves the display; a failure to ask must not stop the
                    // catalogue being read, so the bar falls back to counting without a limit.
                }

                using DbCommand command = connection.CreateCommand();
                string selectColumns = hasSkuColumn
                    ? QuoteIdentifier(_options.PathColumn) + ", " + QuoteIdentifier(_options.SkuColumn!)
                    : QuoteIdentifier(_options.PathColumn);
                command.CommandText = "SELECT " + selectColumns + " FROM " + PhotoDatabaseConnections.Table(_options);

                using DbDataReader reader = command.ExecuteReader();
                int read = 0;
                while (reader.Read())
                {
                    read++;
                    // Progress is reported before the null checks, so skipped rows still advance
                    // the bar; total stays 0 if the count failed.
                    if (progress != null && read % 500 == 0)
                    {
                        progress.Report(new PhotoScanProgress(read, total, "Reading " + PhotoDatabaseConnections.Name(_options.Provider)));
                    }

                    if (reader.IsDBNull(0))
                    {
                        continue;
                    }

                    string path = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!.Trim();
                    if (path.Length == 0)
                    {
                        continue;
                    }

                    // Rows are matched on the stored SKU when the table has one, otherwise on the path.
                    string? sku = hasSkuColumn && !reader.IsDBNull(1)
                        ? Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)
                        : null;
                    // A row whose SKU value is null falls back to matching on its path.
                    string matchText = sku ?? path;
                    PhotoRecord? parsed = null;
                    for (int index = 0; index < unique.Count; index++)
                    {
                        string needle = unique[index];
                        if (matchText.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        // One record is built per row and shared by every SKU it matches, and it
                        // is added to allCandidates once.
                        parsed ??= BuildRecord(reader, path, rule, hasSkuColumn);
                        List<PhotoRecord> bucket;
                        if (!buckets.TryGetValue(needle, out bucket!))
                        {
                            bucket = new List<PhotoRecord>();
                            buckets[needle] = bucket;
                        }

                        bucket.Add(parsed);
                    }

                    if (parsed != null)
                    {
                        allCandidates.Add(parsed);
                    }
                }
            }

            // The disk is consulted once for every matching path rather than once per SKU. A photo
            // shared by several SKUs then costs one check, and the checks run in parallel because a
            // drive that has spun down can stall a single lookup for several seconds.
            if (progress != null)
            {
                progress.Report(new PhotoScanProgress(allCandidates.Count, allCandidates.Count, "Checking files"));
            }

            // The set holds full paths ignoring case, so a record shared by several buckets is
            // judged by one check.
            var live = new HashSet<string>(KeepExistingFiles(allCandidates).Select(photo => photo.FullPath), StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<PhotoRecord>> bucket in buckets)
            {
                var existing = bucket.Value.Where(photo => live.Contains(photo.FullPath)).ToList();
                results[bucket.Key] = PhotoSearchOrdering.ApplyOrderAndLimit(existing, search).Photos;
            }

            return results;
        }

        private static List<PhotoRecord> KeepExistingFiles(List<PhotoRecord> candidates)
        {
            if (candidates.Count == 0)
            {
                return candidates;
            }

            // Below eight paths the lookups run in sequence; for so few, starting parallel work
            // costs more than it saves.
            if (candidates.Count < 8)
            {
                return candidates.Where(photo => File.Exists(photo.FullPath)).ToList();
            }

            // Each task writes only its own slot, so the array needs no lock and the original
            // order is kept.
            var keep = new bool[candidates.Count];
            Parallel.For(0, candidates.Count, new ParallelOptions { MaxDegreeOfParallelism = ExistenceCheckParallelism }, index =>
            {
                try
                {
                    keep[index] = File.Exists(candidates[index].FullPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            });

            var live = new List<PhotoRecord>(candidates.Count);
            for (int index = 0; index < candidates.Count; index++)
            {
                if (keep[index])
                {
                    live.Add(candidates[index]);
                }
            }

            return live;
        }

        /// <summary>
        /// Parses the stored path with the configured file-name rule. When the table has a SKU
        /// column, its value names the record; a value shaped like a file name is itself parsed
        /// with the rule, so its model, season and colour are used where found.
        /// </summary>
        private static PhotoRecord BuildRecord(DbDataReader reader, string path, NamingRule rule, bool hasSkuColumn)
        {
            PhotoRecord parsed = rule.Parse(path);
            if (!hasSkuColumn || reader.IsDBNull(1))
            {
                return parsed;
            }

            string stored = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)!.Trim();
            if (stored.Length == 0)
            {
                return parsed;
            }

            // The stored value is put under the temp folder only to give Parse a full path; only
            // the file name is read from it.
            PhotoRecord? reparsed = LooksLikeFileName(stored)
                ? rule.Parse(Path.Combine(Path.GetTempPath(), stored))
                : null;
            // A bare SKU becomes the model and full SKU unchanged, and the season and colour
            // parsed from the path are kept.
            string model = reparsed?.ModelCode ?? stored;
            return parsed with
            {
                ModelCode = model,
                FullSku = reparsed?.FullSku ?? model,
                SeasonPrefix = reparsed?.SeasonPrefix ?? parsed.SeasonPrefix,
                ColorCode = reparsed?.ColorCode ?? parsed.ColorCode
            };
        }

        /// <summary>
        /// Whether a stored SKU is a file name rather than a bare SKU: it must end in a short
        /// extension made of letters and digits.
        /// </summary>
        private static bool LooksLikeFileName(string value)
        {
            string extension = Path.GetExtension(value);
            // Example: "ABC.jpg" passes with extension ".jpg", while "ABC.v1-2" fails on the
            // hyphen and "ABC." fails on length.
            return extension.Length > 1 && extension.Length <= 6 && extension[0] == '.'
                && extension.Substring(1).All(char.IsLetterOrDigit);
        }

        private string QuoteIdentifier(string name)
        {
            return PhotoDatabaseConnections.Quote(name, _options.Provider);
        }
    }
}
