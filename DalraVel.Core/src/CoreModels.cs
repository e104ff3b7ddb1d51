namespace DalraVel.Core;

// Shared value types used by the core (settings, database, shoots, photos, formatting).

public enum PhotoDatabaseProvider { MySql = 0, SqlServer = 1, PostgreSql = 2 }

public static class ProductInfo
{
    /// <summary>
    /// The User-Agent is built from its own literal, not from this constant.
    /// </summary>
    public const string Name = "SkuGallery";
    public const string Company = "Caldebex";
    public const string CompanyUrl = "https://caldebex.com";

    /// <summary>The product page.</summary>
    public const string ProductUrl = "https://caldebex.com/skugallery/";

    /// <summary>The small document the silent update check reads.</summary>
    public const string UpdateManifestUrl = "https://caldebex.com/updates/skugallery.json";

    /// <summary>Where a person is sent to take the newer build.</summary>
    public const string DownloadUrl = "https://caldebex.com/skugallery/#download";
}

public enum PhotoKind
{
    /// <summary>
    /// The values are spaced by ten, leaving room for new kinds between the existing ones.
    /// </summary>
    Front = 10,
    Back = 20,
    Other = 30,
}

public enum PhotoSortOrder
{
    NewestFirst,
    OldestFirst,
    ByName,
    ByKind,
}

public enum PhotoInsertSize
{
    Small,
    Medium,
    Large,
}

public enum AppLanguage
{
    /// <summary>
    /// Automatic is first, so it is the default value of the enum.
    /// </summary>
    Automatic,
    English,
    Italian,
    Romanian,
}

/// <summary>
/// Info is first and the lowest level; Warning and Error come after it.
/// </summary>
public enum LogLevel { Info, Warning, Error }
