/*
 * Turns the photo-source settings into a database connection and into the SQL fragments that name
 * its table, for MySQL, SQL Server or PostgreSQL. Parse and Name convert between the user's
 * provider text and the enum, and DefaultPort and DefaultSchema give each engine's usual values.
 * Build fills the matching client library's connection-string builder, and Create wraps that
 * string in the matching DbConnection without opening it. Quote, Table and SearchExpression build
 * identifier and expression text for queries. Parse, Name, Build, Create and Quote throw
 * NotSupportedException for a provider they do not list.
 */
using System;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace DalraVel.Core
{
    /// <summary>Builds provider-specific connections and quoted identifiers for a user-selected database table.</summary>
    public static class PhotoDatabaseConnections
    {
        /// <summary>
        /// Only spaces are stripped, so "SQL-Server" or a tab-separated name still falls to the
        /// default case and throws.
        /// </summary>
        public static PhotoDatabaseProvider Parse(string name)
        {
            // Null and blank names fall back to MySQL, and spaces are removed, so "SQL Server"
            // matches "sqlserver".
            switch ((name ?? "MySQL").Replace(" ", "").ToLowerInvariant())
            {
                case "mysql": case "mariadb": case "": return PhotoDatabaseProvider.MySql;
                case "mssql": case "sqlserver": return PhotoDatabaseProvider.SqlServer;
                case "postgresql": case "postgres": return PhotoDatabaseProvider.PostgreSql;
                // The message carries the name as the user gave it, before spaces were removed and
                // case was lowered.
                default: throw new NotSupportedException("Unsupported photo database: " + name);
            }
        }
        /// <summary>
        /// Every name returned here parses back to the same provider: "SQL Server" becomes
        /// "sqlserver" in Parse.
        /// </summary>
        public static string Name(PhotoDatabaseProvider kind) => kind switch
        {
            PhotoDatabaseProvider.MySql => "MySQL",
            PhotoDatabaseProvider.SqlServer => "SQL Server",
            PhotoDatabaseProvider.PostgreSql => "PostgreSQL",
            _ => throw new NotSupportedException("Unsupported photo database."),
        };
        /// <summary>
        /// Any provider other than SQL Server and PostgreSQL, including an undefined enum value,
        /// gets MySQL's 3306.
        /// </summary>
        public static int DefaultPort(PhotoDatabaseProvider kind) => kind switch
        {
            PhotoDatabaseProvider.SqlServer => 1433,
            PhotoDatabaseProvider.PostgreSql => 5432,
            _ => 3306,
        };
        /// <summary>
        /// MySQL gets a blank schema, so Table leaves out the schema prefix.
        /// </summary>
        public static string DefaultSchema(PhotoDatabaseProvider kind) => kind switch
        {
            PhotoDatabaseProvider.SqlServer => "dbo",
            PhotoDatabaseProvider.PostgreSql => "public",
            _ => "",
        };
        /// <summary>
        /// Port 0 or below picks the provider default; anything above 65535 is rejected before the
        /// cast to uint for MySQL.
        /// </summary>
        public static string Build(MySqlPhotoSourceOptions options)
        {
            // Only a port of 0 or below is replaced. PostgreSQL with port 0 gives 5432, but an
            // options object left at its own default of 3306 keeps 3306.
            var port = options.Port > 0 ? options.Port : DefaultPort(options.Provider);
            if (port > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(options.Port));
            switch (options.Provider)
            {
                case PhotoDatabaseProvider.SqlServer:
                    // A LocalDB instance name takes no port. Any other server gets SQL Server's
                    // "host,port" form, so "db01" with 1433 becomes "db01,1433". With Windows
                    // authentication, user and password are blanked so stored credentials are not
                    // sent. Encryption is always required; TrustServerCertificate only skips
                    // certificate validation.
                    var sqlServer = new SqlConnectionStringBuilder
                    {
                        DataSource = options.Server.StartsWith(@"(localdb)\", StringComparison.OrdinalIgnoreCase) ? options.Server : options.Server + "," + port,
                        InitialCatalog = options.Database, IntegratedSecurity = options.WindowsAuthentication,
                        UserID = options.WindowsAuthentication ? "" : options.User,
                        Password = options.WindowsAuthentication ? "" : options.Password,
                        Encrypt = SqlConnectionEncryptOption.Mandatory, TrustServerCertificate = options.TrustServerCertificate,
                        ConnectTimeout = 8, ApplicationName = "SkuGallery",
                    };
                    return sqlServer.ConnectionString;
                case PhotoDatabaseProvider.PostgreSql:
                    // Require encrypts without validating the certificate, while VerifyFull checks
                    // both the certificate chain and the host name. Connecting may take 8 seconds
                    // and each command 30 seconds.
                    var npgsql = new NpgsqlConnectionStringBuilder
                    {
                        Host = options.Server, Port = port, Database = options.Database, Username = options.User,
                        Password = options.Password, Timeout = 8, CommandTimeout = 30,
                        ApplicationName = "SkuGallery",
                        SslMode = options.TrustServerCertificate ? SslMode.Require : SslMode.VerifyFull,
                    };
                    return npgsql.ConnectionString;
                case PhotoDatabaseProvider.MySql:
                    // The cast to uint cannot wrap, because the port by now lies between 1 and
                    // 65535.
                    var mysql = new MySqlConnectionStringBuilder
                    {
                        Server = options.Server, Port = (uint)port, Database = options.Database, UserID = options.User,
                        Password = options.Password, ConnectionTimeout = 8, DefaultCommandTimeout = 30,
                    };
                    return mysql.ConnectionString;
                default: throw new NotSupportedException("Unsupported photo database.");
            }
        }
        /// <summary>
        /// A new connection string is built on each call. The returned connection is closed, and
        /// the caller opens and disposes it.
        /// </summary>
        public static DbConnection Create(MySqlPhotoSourceOptions options) => options.Provider switch
        {
            PhotoDatabaseProvider.MySql => new MySqlConnection(Build(options)),
            PhotoDatabaseProvider.SqlServer => new SqlConnection(Build(options)),
            PhotoDatabaseProvider.PostgreSql => new NpgsqlConnection(Build(options)),
            _ => throw new NotSupportedException("Unsupported photo database."),
        };
        /// <summary>Quotes a single schema or table identifier using the provider-specific dialect.</summary>
        public static string Quote(string name, PhotoDatabaseProvider kind)
        {
            // Blank names and control characters are rejected before quoting; the closing
            // delimiter is doubled so the name stays one identifier, e.g. a]b becomes [a]]b].
            if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl)) throw new ArgumentException("Enter a table or column name.", nameof(name));
            // Each dialect doubles its own closing delimiter. For MySQL, a`b becomes `a``b`, and
            // for PostgreSQL, a"b becomes "a""b". With schema "dbo" and table "foto_url", Table
            // gives [dbo].[foto_url] on SQL Server.
            return kind switch
            {
                PhotoDatabaseProvider.MySql => "`" + name.Replace("`", "``") + "`",
                PhotoDatabaseProvider.SqlServer => "[" + name.Replace("]", "]]") + "]",
                PhotoDatabaseProvider.PostgreSql => "\"" + name.Replace("\"", "\"\"") + "\"",
                _ => throw new NotSupportedException("Unsupported photo database."),
            };
        }
        /// <summary>
        /// The schema prefix is left out when blank, which is the MySQL default schema.
        /// </summary>
        public static string Table(MySqlPhotoSourceOptions options) =>
            (string.IsNullOrWhiteSpace(options.Schema) ? "" : Quote(options.Schema, options.Provider) + ".") + Quote(options.Table, options.Provider);
        /// <summary>Normalizes values before applying a provider-specific case-insensitive contains search.</summary>
        public static string SearchExpression(string column, PhotoDatabaseProvider kind) => kind switch
        {
            PhotoDatabaseProvider.SqlServer => "LOWER(CAST(" + column + " AS nvarchar(max)))",
            // PostgreSQL accepts number, date and boolean columns, unlike LOWER(unknown).
            PhotoDatabaseProvider.PostgreSql => "LOWER(CAST(" + column + " AS text))",
            _ => column,
        };
    }
}
