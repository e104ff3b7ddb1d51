namespace DalraVel.Core {
    /// <summary>
    /// Settings for reading photo paths from a database table. Despite the name, the engine
    /// actually used is chosen by Provider, and building the connection string is handed to
    /// PhotoDatabaseConnections.
    /// </summary>
    public sealed class MySqlPhotoSourceOptions {
        public string Schema { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public int Port { get; set; } = 3306;
        public string Database { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Table { get; set; } = "foto_url";
        public string PathColumn { get; set; } = "path";
        public string SkuColumn { get; set; } = string.Empty;

        /// <summary>Engine the connection is opened with.</summary>
        public PhotoDatabaseProvider Provider { get; set; }

        /// <summary>
        /// SQL Server only: authenticate as the current Windows account instead
        /// of with User/Password.
        /// </summary>
        public bool WindowsAuthentication { get; set; }

        /// <summary>
        /// SQL Server and PostgreSQL: accept a server that presents a self-signed
        /// certificate.
        /// </summary>
        public bool TrustServerCertificate { get; set; }

        /// <summary>
        /// True when server, database, table and path column are all non-blank. Schema, SkuColumn,
        /// User and Password are not checked, so a configured source can still fail to log in.
        /// </summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Server)
            && !string.IsNullOrWhiteSpace(Database)
            && !string.IsNullOrWhiteSpace(Table)
            && !string.IsNullOrWhiteSpace(PathColumn);

        public string BuildConnectionString() => PhotoDatabaseConnections.Build(this);
    }

    /// <summary>
    /// Outcome of a connection test, with the number of rows read and a message to show the user.
    /// </summary>
    public sealed record MySqlProbeResult(bool Success, int RowCount, string Message);

}
