using DalraVel.Core;
using Microsoft.Data.SqlClient;
using Npgsql;
using Xunit;

namespace DalraVel.Tests;

public class PhotoDatabaseSourceTests
{
    /// <summary>
    /// The 12-character GUID suffix gives each run its own table, so parallel or earlier runs
    /// cannot collide.
    /// </summary>
    private static MySqlPhotoSourceOptions Options(PhotoDatabaseProvider provider) => new()
    {
        Provider = provider, Server = "127.0.0.1", Port = provider == PhotoDatabaseProvider.PostgreSql ? 5432 : 3306,
        Database = "skugallery_test", User = "skugallery", Password = "skugallery", TrustServerCertificate = true,
        Schema = PhotoDatabaseConnections.DefaultSchema(provider), PathColumn = "path", SkuColumn = "sku",
        Table = "photos_" + Guid.NewGuid().ToString("N").Substring(0, 12),
    };

    private static void Execute(MySqlPhotoSourceOptions options, string sql, params object?[] values)
    {
        using var connection = PhotoDatabaseConnections.Create(options);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var index = 0; index < values.Length; index++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@p" + index;
            parameter.Value = values[index] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        command.ExecuteNonQuery();
    }

    [Theory]
    [InlineData(PhotoDatabaseProvider.MySql)]
    [InlineData(PhotoDatabaseProvider.PostgreSql)]
    public void ProbesLoadsAndSearchesTheRealServer(PhotoDatabaseProvider provider)
    {
        var options = Options(provider);
        // The table and column names are quoted in each provider's own style, so the same SQL text
        // works on both servers.
        string table = PhotoDatabaseConnections.Table(options), path = PhotoDatabaseConnections.Quote("path", provider), sku = PhotoDatabaseConnections.Quote("sku", provider);
        var folder = Path.Combine(TestSettingsFolder.Root, options.Table);
        Directory.CreateDirectory(folder);
        // Only these two files exist on disk. The back photo's row points at a file that is never
        // created.
        File.WriteAllText(Path.Combine(folder, "25D_M100_RED_front.jpg"), "x");
        File.WriteAllText(Path.Combine(folder, "x.jpg"), "x");
        Execute(options, $"CREATE TABLE {table} ({path} varchar(400) NULL, {sku} varchar(100) NULL)");
        try
        {
            // There are four rows: a real front photo, a missing back photo, x.jpg whose SKU
            // column holds a whole file name, and a row whose path is NULL.
            Execute(options, $"INSERT INTO {table} ({path}, {sku}) VALUES (@p0, @p1), (@p2, @p3), (@p4, @p5), (@p6, @p7)",
                Path.Combine(folder, "25D_M100_RED_front.jpg"), "M100",
                Path.Combine(folder, "25D_M100_RED_back.jpg"), "M100",
                Path.Combine(folder, "x.jpg"), "25D_M200_BLU_front.jpg",
                null, "M300");
            var source = new MySqlPhotoSource(options);

            var probe = source.Probe();
            Assert.True(probe.Success, probe.Message);
            // Probe counts every row in the table, including the ones that Load later drops.
            Assert.Equal(4, probe.RowCount);

            var loaded = source.Load();
            // Only the two rows whose files exist load. The missing back file and the NULL path
            // are dropped.
            Assert.Equal(new[] { "M100", "M200" }, loaded.Select(p => p.ModelCode));
            // The naming fields of x.jpg come from the SKU column's text, while FileName comes
            // from the path.
            Assert.Equal(("25D_M200", "25D", "BLU", "x.jpg"), (loaded[1].FullSku, loaded[1].SeasonPrefix, loaded[1].ColorCode, loaded[1].FileName));

            var found = source.Search(" m100 ");
            // The search term is trimmed and matched in any case. The missing back photo is not
            // counted.
            Assert.Equal(("25D_M100_RED_front.jpg", 1), (found.Photos.Single().FileName, found.TotalMatches));
            // "%" is matched as a plain character, not as a LIKE wildcard, so "5D%M2" finds
            // nothing.
            Assert.Equal((1, 0), (source.Search("25d_M200").TotalMatches, source.Search("5D%M2").TotalMatches));

            var many = source.SearchMany(new[] { "M100", "m100", "m200", "Z9", " " });
            // Terms that differ only in case collapse to the first one given, and a blank term is
            // skipped. A term with no match still appears, with an empty list.
            Assert.Equal("M100:1 m200:1 Z9:0", string.Join(" ", many.Select(pair => pair.Key + ":" + pair.Value.Count)));

            // With no SKU column, searches match against the file path instead.
            options.SkuColumn = "";
            Assert.Equal("25D_M100_RED_front.jpg", new MySqlPhotoSource(options).Search("25d_m100").Photos.Single().FileName);
            // The result is looked up with a key in a different case from the term given. Both
            // files on disk end in .jpg, so the count is 2.
            Assert.Equal(2, new MySqlPhotoSource(options).SearchMany(new[] { ".JPG" })[".jpg"].Count);
            options.Table += "_missing";
            // A table that does not exist makes Probe report failure instead of throwing.
            Assert.False(new MySqlPhotoSource(options).Probe().Success);
        }
        finally
        {
            Execute(options, $"DROP TABLE {table}");
        }
    }

    [Fact]
    public void UnconfiguredSourceAnswersWithoutConnecting()
    {
        // A blank server counts as not configured. Probe and the searches answer empty, with
        // Search returning the shared Empty instance, and Load throws.
        var source = new MySqlPhotoSource(new MySqlPhotoSourceOptions { Server = " " });
        Assert.False(source.Probe().Success);
        Assert.Same(PhotoSearchResult.Empty, source.Search("M100"));
        Assert.Empty(source.SearchMany(new[] { "M100" })["m100"]);
        Assert.Throws<InvalidOperationException>(() => source.Load());
    }

    [Fact]
    public void BuildsConnectionStringsForSqlServerAndPostgreSql()
    {
        var options = new MySqlPhotoSourceOptions { Provider = PhotoDatabaseProvider.SqlServer, Server = "db.local", Port = 0, Database = "photos", User = "u", Password = "p", TrustServerCertificate = true };
        var sql = new SqlConnectionStringBuilder(options.BuildConnectionString());
        // Port 0 becomes the default 1433, written as "server,1433". Encryption is still mandatory
        // when the server certificate is trusted.
        Assert.Equal(("db.local,1433", "photos", "u", true, SqlConnectionEncryptOption.Mandatory), (sql.DataSource, sql.InitialCatalog, sql.UserID, sql.TrustServerCertificate, sql.Encrypt));

        options.Server = @"(localdb)\Photos";
        options.WindowsAuthentication = true;
        sql = new SqlConnectionStringBuilder(options.BuildConnectionString());
        // A LocalDB instance name keeps its form with no port added, and Windows authentication
        // leaves the user ID empty.
        Assert.Equal((@"(localdb)\Photos", true, ""), (sql.DataSource, sql.IntegratedSecurity, sql.UserID));

        options.Provider = PhotoDatabaseProvider.PostgreSql;
        options.TrustServerCertificate = false;
        var npgsql = new NpgsqlConnectionStringBuilder(options.BuildConnectionString());
        // For PostgreSQL, port 0 becomes 5432, and not trusting the certificate means
        // SslMode.VerifyFull.
        Assert.Equal((5432, SslMode.VerifyFull), (npgsql.Port, npgsql.SslMode));

        options.Port = 70000;
        // 70000 is above the highest TCP port, 65535, so building the string throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => options.BuildConnectionString());
    }

    [Theory]
    [InlineData("MariaDB", PhotoDatabaseProvider.MySql, "a`b", "`a``b`")]
    [InlineData(null, PhotoDatabaseProvider.MySql, "t", "`t`")]
    [InlineData("SQL Server", PhotoDatabaseProvider.SqlServer, "a]b", "[a]]b]")]
    [InlineData("Postgres", PhotoDatabaseProvider.PostgreSql, "a\"b", "\"a\"\"b\"")]
    [InlineData("Oracle", null, "t", null)]
    [InlineData("", PhotoDatabaseProvider.MySql, " ", null)]
    [InlineData("mysql", PhotoDatabaseProvider.MySql, "a\nb", null)]
    public void ParsesProviderNamesAndQuotesIdentifiers(string? name, PhotoDatabaseProvider? provider, string identifier, string? quoted)
    {
        // Null and empty names both mean MySQL, and an unknown name such as Oracle throws
        // NotSupportedException. Quoting doubles the closing quote character, and a blank
        // identifier or one with a line break throws ArgumentException.
        if (provider is null)
        {
            Assert.Throws<NotSupportedException>(() => PhotoDatabaseConnections.Parse(name!));
            return;
        }

        Assert.Equal(provider, PhotoDatabaseConnections.Parse(name!));
        if (quoted is null)
            Assert.Throws<ArgumentException>(() => PhotoDatabaseConnections.Quote(identifier, provider.Value));
        else
            Assert.Equal(quoted, PhotoDatabaseConnections.Quote(identifier, provider.Value));
    }
}
