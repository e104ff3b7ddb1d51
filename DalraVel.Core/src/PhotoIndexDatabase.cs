/*
 * Keeps PhotoRecord rows in a SQLite file and looks them up by SKU. Rebuild replaces every row.
 * Sync compares a new scan with a dictionary of known records, such as one from Snapshot, then
 * deletes paths that have gone and upserts new or changed ones, but keeps missing paths under
 * preserved roots. Search runs a count query and then a limited row query, and both use the same
 * matching CTE. Each operation opens its own connection, and the schema is created when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DalraVel.Core;

public sealed class PhotoIndexDatabase
{
    /// <summary>
    /// Each operation opens a new connection to this file, so the instance holds no open connection
    /// between calls.
    /// </summary>
    private readonly string _databasePath;

    public PhotoIndexDatabase(string databasePath)
    {
        // Runs before this instance can open any connection.
        FrameworkSqlite.EnsureInitialized();
        _databasePath = databasePath;
    }

    public void EnsureCreated()
    {
        // Creates the parent directory so SQLite can create the file there; GetDirectoryName
        // returns null for a root path, so "." is used then.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath)) ?? ".");
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // IF NOT EXISTS lets this run before every operation; the UNIQUE constraint on full_path
        // is the conflict target for the upsert in Sync.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS photos (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                file_name TEXT NOT NULL,
                full_path TEXT NOT NULL UNIQUE,
                season_prefix TEXT NULL,
                full_sku TEXT NULL,
                model_code TEXT NULL,
                color_code TEXT NULL,
                kind INTEGER NOT NULL,
                file_size INTEGER NOT NULL,
                modified_at_utc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_photos_model_code ON photos(model_code);
            CREATE INDEX IF NOT EXISTS ix_photos_full_sku ON photos(full_sku);
            CREATE INDEX IF NOT EXISTS ix_photos_file_name ON photos(file_name);
            CREATE INDEX IF NOT EXISTS ix_photos_modified_at ON photos(modified_at_utc);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only Rebuild and Sync replace a file that is not a database; Search and Snapshot call
    /// EnsureCreated directly.
    /// </summary>
    private void EnsureCreatedOrRecreate()
    {
        try
        {
            EnsureCreated();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 26)
        {
            // SQLITE_NOTADB (26): the file is not a usable SQLite database, so it is replaced.
            SqliteConnection.ClearAllPools();
            // Everything in the old file is thrown away, and EnsureCreated then makes an empty
            // database.
            if (File.Exists(_databasePath)) File.Delete(_databasePath);
            EnsureCreated();
        }
    }

    /// <summary>Rebuilds the photo table and SQLite search index from currently discovered files.</summary>
    public int Rebuild(IReadOnlyList<PhotoRecord> photos, IProgress<PhotoIndexProgress>? progress = null)
    {
        EnsureCreatedOrRecreate();

        using var connection = OpenConnection();
        // The delete and all inserts share one transaction, so an insert that fails, for example
        // on a duplicate full_path, leaves the previous rows in place because the transaction is
        // disposed without a commit.
        using var transaction = connection.BeginTransaction();

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM photos";
            delete.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO photos (
                file_name,
                full_path,
                season_prefix,
                full_sku,
                model_code,
                color_code,
                kind,
                file_size,
                modified_at_utc
            ) VALUES (
                $file_name,
                $full_path,
                $season_prefix,
                $full_sku,
                $model_code,
                $color_code,
                $kind,
                $file_size,
                $modified_at_utc
            )
            """;

        // The parameters are created once and rebound for each row, so one prepared command serves
        // every insert.
        var parameters = AddPhotoParameters(command);

        progress?.Report(new PhotoIndexProgress(0, photos.Count, "Saving SQLite"));

        for (var index = 0; index < photos.Count; index++)
        {
            BindPhoto(parameters, photos[index]);
            command.ExecuteNonQuery();

            var completed = index + 1;
            // Reports every 50 rows and after the last one; with 120 photos this gives 0, 50, 100
            // and 120.
            if (completed == photos.Count || completed % 50 == 0)
            {
                progress?.Report(new PhotoIndexProgress(completed, photos.Count, "Saving SQLite"));
            }
        }

        transaction.Commit();
        // Returns the input count, not a count of affected rows.
        return photos.Count;
    }

    /// <summary>Synchronizes new, changed and removed files, keeping missing entries under the preserved roots.</summary>
    public PhotoIndexChanges Sync(
        IReadOnlyList<PhotoRecord> photos,
        IReadOnlyDictionary<string, PhotoRecord> known,
        IProgress<PhotoIndexProgress>? progress = null,
        IEnumerable<string>? preserveMissingUnder = null)
    {
        ArgumentNullException.ThrowIfNull(photos);
        ArgumentNullException.ThrowIfNull(known);
        EnsureCreatedOrRecreate();

        // Ignores case, matching the comparer of the dictionary Snapshot returns, so a path that
        // differs only in case counts as seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var upserts = new List<PhotoRecord>();
        foreach (var photo in photos)
        {
            seen.Add(photo.FullPath);
            // A photo is queued when its path is not known or its known record compares unequal to
            // the scanned one.
            if (!known.TryGetValue(photo.FullPath, out var existing) || existing != photo) upserts.Add(photo);
        }

        var preservedRoots = NormalizePreserveRoots(preserveMissingUnder);
        var deletions = new List<string>();
        var preservedMissing = 0;
        // A known path missing from this scan is deleted, unless it lies under a preserved root;
        // then it is only counted and its row stays.
        foreach (var path in known.Keys)
        {
            if (seen.Contains(path)) continue;
            if (IsUnderAnyRoot(path, preservedRoots))
            {
                preservedMissing++;
                continue;
            }
            deletions.Add(path);
        }

        progress?.Report(new PhotoIndexProgress(0, upserts.Count, "Updating SQLite"));

        // The effective total includes the preserved rows; for example, 10 scanned plus 3
        // preserved gives 13.
        var effective = photos.Count + preservedMissing;
        // With nothing to change, no connection or transaction is opened; the zero-total progress
        // report above has already gone out.
        if (upserts.Count == 0 && deletions.Count == 0)
        {
            return new PhotoIndexChanges(0, 0, effective, preservedMissing);
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Deletions run before upserts in the same transaction, so either both are committed or
        // neither is.
        if (deletions.Count > 0)
        {
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM photos WHERE full_path = $full_path";
            var pathParameter = delete.Parameters.Add("$full_path", SqliteType.Text);
            foreach (var path in deletions)
            {
                pathParameter.Value = path;
                delete.ExecuteNonQuery();
            }
        }

        if (upserts.Count > 0)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // When full_path already exists, the row is updated in place and keeps its id instead
            // of being inserted again.
            command.CommandText = """
                INSERT INTO photos (
                    file_name, full_path, season_prefix, full_sku, model_code, color_code,
                    kind, file_size, modified_at_utc
                ) VALUES (
                    $file_name, $full_path, $season_prefix, $full_sku, $model_code, $color_code,
                    $kind, $file_size, $modified_at_utc
                )
                ON CONFLICT(full_path) DO UPDATE SET
                    file_name = excluded.file_name,
                    season_prefix = excluded.season_prefix,
                    full_sku = excluded.full_sku,
                    model_code = excluded.model_code,
                    color_code = excluded.color_code,
                    kind = excluded.kind,
                    file_size = excluded.file_size,
                    modified_at_utc = excluded.modified_at_utc
                """;

            var parameters = AddPhotoParameters(command);
            for (var index = 0; index < upserts.Count; index++)
            {
                BindPhoto(parameters, upserts[index]);
                command.ExecuteNonQuery();
                var completed = index + 1;
                if (completed == upserts.Count || completed % 50 == 0)
                {
                    progress?.Report(new PhotoIndexProgress(completed, upserts.Count, "Updating SQLite"));
                }
            }
        }

        transaction.Commit();
        return new PhotoIndexChanges(upserts.Count, deletions.Count, effective, preservedMissing);
    }

    /// <summary>
    /// Drops blank roots and roots that fail to normalize, then removes duplicates ignoring case.
    /// </summary>
    private static string[] NormalizePreserveRoots(IEnumerable<string>? roots)
    {
        if (roots == null) return Array.Empty<string>();
        return roots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(NormalizeRoot)
            .Where(root => root.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string NormalizeRoot(string root)
    {
        try
        {
            // Trailing separators are trimmed so "photos/" and "photos" compare equal, and so
            // IsUnderAnyRoot can add exactly one separator.
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // An empty result marks an invalid root, which the filter in NormalizePreserveRoots
            // then drops.
            return string.Empty;
        }
    }

    private static bool IsUnderAnyRoot(string path, IReadOnlyList<string> roots)
    {
        if (roots.Count == 0) return false;
        string full;
        // A path that cannot be resolved is not protected, so Sync deletes it.
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        foreach (var root in roots)
        {
            // A path matches a root when it equals the root, ignoring case.
            if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) return true;
            // A path also matches when it starts with the root plus a separator, so root
            // "C:\photos" does not match "C:\photos2\a.jpg".
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns stored records keyed by full path, ignoring case; if a path appears twice in
    /// different case, the later row wins.
    /// </summary>
    public IReadOnlyDictionary<string, PhotoRecord> Snapshot()
    {
        var result = new Dictionary<string, PhotoRecord>(StringComparer.OrdinalIgnoreCase);
        // If creating the schema fails, the result is empty, so a following Sync would treat every
        // scanned photo as new.
        try { EnsureCreated(); } catch (SqliteException) { return result; }
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
                file_name,
                full_path,
                season_prefix,
                full_sku,
                model_code,
                color_code,
                kind,
                file_size,
                modified_at_utc
            FROM photos
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var photo = ReadPhoto(reader);
            result[photo.FullPath] = photo;
        }
        return result;
    }

    /// <summary>
    /// Uses the LegacySeason options and drops the total count from the result.
    /// </summary>
    public IReadOnlyList<PhotoRecord> FindBySku(string sku) => Search(sku, PhotoSearchOptions.LegacySeason).Photos;

    public PhotoSearchResult Search(string sku, PhotoSearchOptions? options = null)
    {
        EnsureCreated();

        var filter = options ?? PhotoSearchOptions.Default;
        // A null SKU is treated as empty, and a blank SKU returns Empty without querying, although
        // EnsureCreated has already run.
        var normalizedSku = (sku ?? string.Empty).Trim();
        if (normalizedSku.Length == 0) return PhotoSearchResult.Empty;

        using var connection = OpenConnection();
        // Keeps only rows whose season_prefix equals the largest prefix among the matches;
        // COALESCE on both sides means rows with a null prefix still match when no match has a
        // prefix.
        var latestSeasonClause = filter.LatestSeasonOnly
            ? "WHERE COALESCE(season_prefix, '') = (SELECT season_prefix FROM latest)"
            : string.Empty;
        // This order decides which rows survive LIMIT; resultOrderSql then regroups the survivors
        // by kind.
        var rowOrderSql = filter.SortOrder switch
        {
            PhotoSortOrder.OldestFirst => "modified_at_utc ASC, file_name ASC",
            PhotoSortOrder.ByName => "file_name ASC",
            PhotoSortOrder.ByKind => "kind ASC, file_name ASC",
            _ => "modified_at_utc DESC, file_name ASC",
        };
        var resultOrderSql = filter.SortOrder switch
        {
            PhotoSortOrder.OldestFirst => "kind ASC, modified_at_utc ASC, file_name ASC",
            PhotoSortOrder.ByName => "kind ASC, file_name ASC",
            PhotoSortOrder.ByKind => "kind ASC, file_name ASC",
            _ => "kind ASC, modified_at_utc DESC, file_name ASC",
        };
        var season = filter.HasSeasonFilter ? filter.SeasonFilter.Trim() : string.Empty;
        // Counts with the same filters but no limit, so TotalCount can be larger than the number
        // of photos returned.
        var totalCount = CountMatches(connection, normalizedSku, latestSeasonClause, season);
        if (totalCount == 0) return PhotoSearchResult.Empty;

        using var command = connection.CreateCommand();
        command.CommandText = """
            WITH matches AS (
                SELECT *
                FROM photos
                WHERE (model_code = $sku
                   OR full_sku = $sku
                   OR file_name LIKE $like_sku ESCAPE '!')
                  AND ($season_filter = '' OR file_name LIKE $like_season ESCAPE '!')
            ),
            latest AS (
                SELECT COALESCE(MAX(season_prefix), '') AS season_prefix
                FROM matches
            )
            SELECT
                file_name,
                full_path,
                season_prefix,
                full_sku,
                model_code,
                color_code,
                kind,
                file_size,
                modified_at_utc
            FROM (
                SELECT
                    file_name,
                    full_path,
                    season_prefix,
                    full_sku,
                    model_code,
                    color_code,
                    kind,
                    file_size,
                    modified_at_utc
                FROM matches
            """ + "\r\n    " + latestSeasonClause + "\r\n    ORDER BY " + rowOrderSql + "\r\n    LIMIT $limit\r\n)\r\nORDER BY " + resultOrderSql;
        command.Parameters.AddWithValue("$sku", normalizedSku);
        command.Parameters.AddWithValue("$like_sku", LiteralContainsPattern(normalizedSku));
        command.Parameters.AddWithValue("$season_filter", season);
        command.Parameters.AddWithValue("$like_season", LiteralContainsPattern(season));
        // In SQLite a LIMIT of -1 means no limit.
        command.Parameters.AddWithValue("$limit", filter.HasLimit ? filter.Limit : -1);

        using var reader = command.ExecuteReader();

        var photos = new List<PhotoRecord>();
        while (reader.Read())
        {
            photos.Add(ReadPhoto(reader));
        }

        return new PhotoSearchResult(photos, totalCount);
    }

    private static int CountMatches(
        SqliteConnection connection,
        string sku,
        string latestSeasonClause,
        string season)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            WITH matches AS (
                SELECT *
                FROM photos
                WHERE (model_code = $sku
                   OR full_sku = $sku
                   OR file_name LIKE $like_sku ESCAPE '!')
                  AND ($season_filter = '' OR file_name LIKE $like_season ESCAPE '!')
            ),
            latest AS (
                SELECT COALESCE(MAX(season_prefix), '') AS season_prefix
                FROM matches
            )
            SELECT COUNT(*) FROM matches
            """ + "\n" + latestSeasonClause;
        command.Parameters.AddWithValue("$sku", sku);
        command.Parameters.AddWithValue("$like_sku", LiteralContainsPattern(sku));
        command.Parameters.AddWithValue("$season_filter", season);
        command.Parameters.AddWithValue("$like_season", LiteralContainsPattern(season));
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Escapes with '!' so SKU text matches literally inside a contains pattern; '!' is doubled
    /// first so escapes added later are not doubled. For example, "A_1%" becomes "%A!_1!%%".
    /// </summary>
    internal static string LiteralContainsPattern(string value) =>
        "%" + value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";

    /// <summary>
    /// The order of this array sets the indices that BindPhoto writes to.
    /// </summary>
    private static SqliteParameter[] AddPhotoParameters(SqliteCommand command)
    {
        return new[]
        {
            command.Parameters.Add("$file_name", SqliteType.Text),
            command.Parameters.Add("$full_path", SqliteType.Text),
            command.Parameters.Add("$season_prefix", SqliteType.Text),
            command.Parameters.Add("$full_sku", SqliteType.Text),
            command.Parameters.Add("$model_code", SqliteType.Text),
            command.Parameters.Add("$color_code", SqliteType.Text),
            command.Parameters.Add("$kind", SqliteType.Integer),
            command.Parameters.Add("$file_size", SqliteType.Integer),
            command.Parameters.Add("$modified_at_utc", SqliteType.Text),
        };
    }

    private static void BindPhoto(SqliteParameter[] parameters, PhotoRecord photo)
    {
        parameters[0].Value = photo.FileName;
        parameters[1].Value = photo.FullPath;
        // Null optional fields are bound as DBNull so the column holds SQL NULL.
        parameters[2].Value = photo.SeasonPrefix ?? (object)DBNull.Value;
        parameters[3].Value = photo.FullSku ?? (object)DBNull.Value;
        parameters[4].Value = photo.ModelCode ?? (object)DBNull.Value;
        parameters[5].Value = photo.ColorCode ?? (object)DBNull.Value;
        // Kind is stored as its integer value, and ReadPhoto casts it back.
        parameters[6].Value = (int)photo.Kind;
        parameters[7].Value = photo.FileSize;
        // The round-trip "O" format keeps the DateTimeKind, which ReadPhoto restores by parsing
        // with RoundtripKind.
        parameters[8].Value = photo.ModifiedAtUtc.ToString("O");
    }

    private SqliteConnection OpenConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The ordinals must match the column order of the SELECT lists in Snapshot and Search.
    /// </summary>
    private static PhotoRecord ReadPhoto(SqliteDataReader reader)
    {
        return new PhotoRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            (PhotoKind)reader.GetInt32(6),
            reader.GetInt64(7),
            DateTime.Parse(
                reader.GetString(8),
                null,
                System.Globalization.DateTimeStyles.RoundtripKind));
    }
}
