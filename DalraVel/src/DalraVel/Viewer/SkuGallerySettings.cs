/*
 * Holds the viewer's persisted settings and moves them between a flat key=value text file in the
 * user's application-data folder and the option objects the rest of the viewer uses. Load starts
 * from the property defaults and overlays each recognised line, normalizing or range-limiting many
 * values on the way in. If the file exists but has no photo-selection key, Load applies first-run
 * selection defaults. Save rewrites the whole file from the current properties and re-applies many
 * of the same normalizers. The database password is encrypted per Windows user in the file and
 * held as plain text in memory. ToSearchOptions, ToNamingRule and ToMySqlOptions project groups of
 * properties into other objects, and ApplyNamingRule copies a naming rule back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalraVel.Core;
using System.Security.Cryptography;
using System.Text;

namespace DalraVel.Viewer;

/// <summary>
/// Plain mutable bag of settings; a freshly constructed instance carries the defaults that Load
/// keeps for any key the file lacks or fails to parse.
/// </summary>
internal sealed class SkuGallerySettings
{
    public string PhotoFolder { get; set; } = string.Empty;
    /// <summary>
    /// Computed per instance from SettingsDirectory; Load and Save both replace a blank value with
    /// this same default.
    /// </summary>
    public string DatabasePath { get; set; } = DefaultDatabasePath();
    public string PhotoExtensions { get; set; } = DefaultPhotoExtensions;
    public string PhotoExcludeContains { get; set; } = string.Empty;
    /// <summary>
    /// Stored in the file as round-trip ("O") text and converted to UTC again when loaded.
    /// </summary>
    public DateTime? LastIndexedAtUtc { get; set; }
    public int LastIndexedPhotoCount { get; set; }
    public string LastIndexSignature { get; set; } = string.Empty;
    public AppLanguage Language { get; set; }
    public bool ViewerKeepOnTop { get; set; } = true;
    public bool ViewerRestorePosition { get; set; } = true;
    public bool UseTaskPane { get; set; } = true;
    /// <summary>
    /// Load passes this through NormalizeDock, so an unknown value reads back as "Right"; Save
    /// writes it unchanged.
    /// </summary>
    public string PaneDock { get; set; } = "Right"; // Left | Right | Top | Bottom
    /// <summary>
    /// Width and height are loaded as invariant-culture integers with no range check;
    /// NormalizePaneSize is the separate range helper.
    /// </summary>
    public int PaneWidth { get; set; } = 380;
    public int PaneHeight { get; set; } = 260;
    public string PaneLookupTrigger { get; set; } = "Manual"; // Cell | Row | Manual

    /// <summary>
    /// Order matters only for the canonical casing: NormalizeDock returns the entry matched here,
    /// not the spelling found in the file.
    /// </summary>
    internal static readonly string[] PaneDocks = { "Right", "Left", "Top", "Bottom" };
    internal static readonly string[] PaneTriggers = { "Cell", "Row", "Manual" };
    public bool PaneShowThumbnails { get; set; } = true;
    public bool ShowContextMenuItem { get; set; } = true;
    public bool ShowSearchOnHomeTab { get; set; }
    public string HomeTabButtonLabel { get; set; } = string.Empty;
    public string HomeTabGroupLabel { get; set; } = string.Empty;
    public bool EnableF4Shortcut { get; set; }

    /// <summary>
    /// Same shape NormalizeExtensions produces: lower-case, dot-prefixed, joined by comma and
    /// space.
    /// </summary>
    public const string DefaultPhotoExtensions = ".jpg, .jpeg, .png, .webp";
    public const string DefaultHomeTabGroupLabel = "Caldebex";
    public const string DefaultHomeTabButtonLabel = "Photos";
    /// <summary>
    /// Upper bound applied by NormalizeHomeTabLabel after control characters are replaced and the
    /// text is trimmed.
    /// </summary>
    public const int MaxHomeTabLabelLength = 64;
    /// <summary>
    /// Load maps any stored value to one of these three spellings; see the NamingMode branch in
    /// Load.
    /// </summary>
    public string NamingMode { get; set; } = "fields"; // fields | positions | regex
    public string NamingSeparator { get; set; } = "_";
    public string NamingPattern { get; set; } = string.Empty;
    public string NamingFrontTokens { get; set; } = "fronte, front";
    public string NamingBackTokens { get; set; } = "retro, back";
    /// <summary>
    /// Load keeps a stored value only after clamping it to the 1–32 bounds.
    /// </summary>
    public int NamingSeasonPrefixLength { get; set; } = NamingRule.DefaultSeasonPrefixLength;
    public bool NamingHasSeason { get; set; } = true;
    public bool NamingHasColor { get; set; } = true;
    /// <summary>
    /// Stored positions are clamped to 0–32 on load.
    /// </summary>
    public int NamingSeasonPosition { get; set; } = 1;
    public int NamingSkuPosition { get; set; } = 2;
    public int NamingColorPosition { get; set; } = 3;
    /// <summary>
    /// Kept as free text here; ToMySqlOptions turns it into a provider value through
    /// PhotoDatabaseConnections.Parse.
    /// </summary>
    public string PhotoDatabaseProvider { get; set; } = "MySQL";
    public string PhotoDatabaseSchema { get; set; } = string.Empty;
    public bool PhotoDatabaseWindowsAuth { get; set; }
    public bool PhotoDatabaseTrustCertificate { get; set; }
    public string MySqlServer { get; set; } = string.Empty;
    public int MySqlPort { get; set; } = 3306;
    public string MySqlDatabase { get; set; } = string.Empty;
    public string MySqlUser { get; set; } = string.Empty;
    /// <summary>
    /// Plain text in memory only; Save writes it through Protect and Load reads it back through
    /// Unprotect.
    /// </summary>
    public string MySqlPassword { get; set; } = string.Empty;
    public string MySqlTable { get; set; } = "foto_url";
    public string MySqlPathColumn { get; set; } = "path";
    public string MySqlSkuColumn { get; set; } = string.Empty;
    /// <summary>
    /// Both Load and Save route this through PhotoInsertPositions.Parse, so the file always holds
    /// the parsed form.
    /// </summary>
    public string PhotoInsertPosition { get; set; } = "Right";
    public PhotoInsertSize PhotoInsertSize { get; set; } = PhotoInsertSize.Medium;

    // Selezione foto (condivisa dalla finestra e dalla Task Pane)
    public PhotoSortOrder PhotoSortOrder { get; set; }
    /// <summary>
    /// PhotoSortOrder, LatestSeasonOnly, SeasonFilter and PhotoLimit are the keys whose presence
    /// marks the selection as loaded; UseMySql is not one of them.
    /// </summary>
    public bool LatestSeasonOnly { get; set; }
    public bool UseMySql { get; set; }
    public string SeasonFilter { get; set; } = string.Empty;
    public int PhotoLimit { get; set; } = PhotoSearchOptions.DefaultLimit;

    // Posizione e dimensione persistenti della finestra principale.
    public double? ViewerLeft { get; set; }
    /// <summary>
    /// Null means no stored geometry; it is written as an empty value and read back as null.
    /// </summary>
    public double? ViewerTop { get; set; }
    public double? ViewerWidth { get; set; }
    public double? ViewerHeight { get; set; }

    /// <summary>
    /// Per-user roaming application-data folder; it holds both the ini file and the default
    /// database file.
    /// </summary>
    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkuGalleryPro");

    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.ini");

    /// <summary>
    /// Reads the file line by line; unknown keys and malformed lines are ignored, and a repeated
    /// key takes its last value.
    /// </summary>
    public static SkuGallerySettings Load()
    {
        var settings = new SkuGallerySettings();
        // Returns before the first-run selection block below, so a missing file yields the
        // property defaults, with LatestSeasonOnly left false.
        if (!File.Exists(SettingsPath)) return settings;

        // Set by any of the four selection keys; decides whether the first-run selection defaults
        // are applied after the loop.
        var selectionLoaded = false;
        foreach (var line in File.ReadAllLines(SettingsPath))
        {
            var separator = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', since neither yields a key.
            if (separator <= 0) continue;
            var key = line.Substring(0, separator).Trim();
            // Everything after the first '=' is the value, so values may themselves contain '='.
            var value = line.Substring(separator + 1).Trim();
            // Key names match case-insensitively. For typed keys the parse is part of the
            // condition, so a bad value falls through the rest of the chain, matches nothing, and
            // keeps the earlier value.
            if (key.Equals("PhotoFolder", StringComparison.OrdinalIgnoreCase)) settings.PhotoFolder = value;
            else if (key.Equals("DatabasePath", StringComparison.OrdinalIgnoreCase)) settings.DatabasePath = string.IsNullOrWhiteSpace(value) ? DefaultDatabasePath() : value;
            else if (key.Equals("PhotoExtensions", StringComparison.OrdinalIgnoreCase)) settings.PhotoExtensions = NormalizeExtensions(value);
            else if (key.Equals("PhotoExcludeContains", StringComparison.OrdinalIgnoreCase)) settings.PhotoExcludeContains = NormalizeList(value);
            else if (key.Equals("LastIndexedAtUtc", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var indexedAt)) settings.LastIndexedAtUtc = indexedAt.ToUniversalTime();
            else if (key.Equals("LastIndexedPhotoCount", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var indexedCount)) settings.LastIndexedPhotoCount = Math.Max(0, indexedCount);
            else if (key.Equals("LastIndexSignature", StringComparison.OrdinalIgnoreCase)) settings.LastIndexSignature = value;
            else if (key.Equals("ViewerKeepOnTop", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var keepOnTop)) settings.ViewerKeepOnTop = keepOnTop;
            else if (key.Equals("Language", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(value, true, out AppLanguage language)) settings.Language = language;
            else if (key.Equals("UseTaskPane", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var useTaskPane)) settings.UseTaskPane = useTaskPane;
            else if (key.Equals("PaneDock", StringComparison.OrdinalIgnoreCase)) settings.PaneDock = NormalizeDock(value);
            else if (key.Equals("PaneWidth", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)) settings.PaneWidth = width;
            else if (key.Equals("PaneHeight", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)) settings.PaneHeight = height;
            else if (key.Equals("PaneLookupTrigger", StringComparison.OrdinalIgnoreCase)) settings.PaneLookupTrigger = NormalizeTrigger(value);
            else if (key.Equals("PaneShowThumbnails", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var paneThumbs)) settings.PaneShowThumbnails = paneThumbs;
            else if (key.Equals("ViewerRestorePosition", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var restorePosition)) settings.ViewerRestorePosition = restorePosition;
            else if (key.Equals("EnableF4Shortcut", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var enableF4)) settings.EnableF4Shortcut = enableF4;
            else if (key.Equals("ShowSearchOnHomeTab", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var showSearch)) settings.ShowSearchOnHomeTab = showSearch;
            else if (key.Equals("HomeTabButtonLabel", StringComparison.OrdinalIgnoreCase)) settings.HomeTabButtonLabel = NormalizeHomeTabLabel(value);
            else if (key.Equals("HomeTabGroupLabel", StringComparison.OrdinalIgnoreCase)) settings.HomeTabGroupLabel = NormalizeHomeTabLabel(value);
            else if (key.Equals("ShowContextMenuItem", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var ctxMenu)) settings.ShowContextMenuItem = ctxMenu;
            else if (key.Equals("NamingMode", StringComparison.OrdinalIgnoreCase)) settings.NamingMode = value.Equals("regex", StringComparison.OrdinalIgnoreCase) ? "regex" : NamingRule.UsesPositions(value) ? "positions" : "fields";
            else if (key.Equals("NamingSeparator", StringComparison.OrdinalIgnoreCase)) settings.NamingSeparator = value.Length > 0 ? value : "_";
            else if (key.Equals("NamingPattern", StringComparison.OrdinalIgnoreCase)) settings.NamingPattern = value;
            else if (key.Equals("NamingFrontTokens", StringComparison.OrdinalIgnoreCase)) settings.NamingFrontTokens = value.Length > 0 ? value : "fronte, front";
            else if (key.Equals("NamingBackTokens", StringComparison.OrdinalIgnoreCase)) settings.NamingBackTokens = value.Length > 0 ? value : "retro, back";
            else if (key.Equals("NamingSeasonPrefixLength", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var prefixLen)) settings.NamingSeasonPrefixLength = DesktopCompatibility.Clamp(prefixLen, 1, 32);
            else if (key.Equals("NamingHasSeason", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var hasSeason)) settings.NamingHasSeason = hasSeason;
            else if (key.Equals("NamingHasColor", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var hasColor)) settings.NamingHasColor = hasColor;
            else if (key.Equals("NamingSeasonPosition", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var seasonPos)) settings.NamingSeasonPosition = DesktopCompatibility.Clamp(seasonPos, 0, 32);
            else if (key.Equals("NamingSkuPosition", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var skuPos)) settings.NamingSkuPosition = DesktopCompatibility.Clamp(skuPos, 0, 32);
            else if (key.Equals("NamingColorPosition", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var colorPos)) settings.NamingColorPosition = DesktopCompatibility.Clamp(colorPos, 0, 32);
            else if (key.Equals("PhotoInsertPosition", StringComparison.OrdinalIgnoreCase)) settings.PhotoInsertPosition = PhotoInsertPositions.Parse(value);
            else if (key.Equals("PhotoInsertSize", StringComparison.OrdinalIgnoreCase)) settings.PhotoInsertSize = PhotoInsertSizes.Parse(value);
            else if (key.Equals("PhotoSortOrder", StringComparison.OrdinalIgnoreCase)) { settings.PhotoSortOrder = PhotoSearchOptions.ParseSortOrder(value); selectionLoaded = true; }
            else if (key.Equals("LatestSeasonOnly", StringComparison.OrdinalIgnoreCase)) { if (bool.TryParse(value, out var b)) settings.LatestSeasonOnly = b; selectionLoaded = true; }
            else if (key.Equals("UseMySql", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out var mysql)) settings.UseMySql = mysql;
            else if (key.Equals("PhotoDatabaseProvider", StringComparison.OrdinalIgnoreCase)) settings.PhotoDatabaseProvider = value;
            else if (key.Equals("PhotoDatabaseSchema", StringComparison.OrdinalIgnoreCase)) settings.PhotoDatabaseSchema = value;
            else if (key.Equals("PhotoDatabaseWindowsAuth", StringComparison.OrdinalIgnoreCase)) settings.PhotoDatabaseWindowsAuth = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("PhotoDatabaseTrustCertificate", StringComparison.OrdinalIgnoreCase)) settings.PhotoDatabaseTrustCertificate = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("MySqlServer", StringComparison.OrdinalIgnoreCase)) settings.MySqlServer = value;
            else if (key.Equals("MySqlPort", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var port)) settings.MySqlPort = port > 0 ? port : 3306;
            else if (key.Equals("MySqlDatabase", StringComparison.OrdinalIgnoreCase)) settings.MySqlDatabase = value;
            else if (key.Equals("MySqlUser", StringComparison.OrdinalIgnoreCase)) settings.MySqlUser = value;
            else if (key.Equals("MySqlPassword", StringComparison.OrdinalIgnoreCase)) settings.MySqlPassword = Unprotect(value);
            else if (key.Equals("MySqlTable", StringComparison.OrdinalIgnoreCase)) settings.MySqlTable = value.Length > 0 ? value : "foto_url";
            else if (key.Equals("MySqlPathColumn", StringComparison.OrdinalIgnoreCase)) settings.MySqlPathColumn = value.Length > 0 ? value : "path";
            else if (key.Equals("MySqlSkuColumn", StringComparison.OrdinalIgnoreCase)) settings.MySqlSkuColumn = value;
            else if (key.Equals("SeasonFilter", StringComparison.OrdinalIgnoreCase)) { settings.SeasonFilter = value; selectionLoaded = true; }
            else if (key.Equals("PhotoLimit", StringComparison.OrdinalIgnoreCase)) { settings.PhotoLimit = int.TryParse(value, out var l) ? PhotoSearchOptions.NormalizeLimit(l) : PhotoSearchOptions.NoLimit; selectionLoaded = true; }
            else if (key.Equals("ViewerLeft", StringComparison.OrdinalIgnoreCase)) settings.ViewerLeft = ParseNullableDouble(value);
            else if (key.Equals("ViewerTop", StringComparison.OrdinalIgnoreCase)) settings.ViewerTop = ParseNullableDouble(value);
            else if (key.Equals("ViewerWidth", StringComparison.OrdinalIgnoreCase)) settings.ViewerWidth = ParseNullableDouble(value);
            else if (key.Equals("ViewerHeight", StringComparison.OrdinalIgnoreCase)) settings.ViewerHeight = ParseNullableDouble(value);
        }

        // First-run selection defaults for a file with no selection keys. This also sets
        // NamingMode to "positions" even when a NamingMode line was read.
        if (!selectionLoaded)
        {
            settings.LatestSeasonOnly = true;
            settings.PhotoLimit = PhotoSearchOptions.NoLimit;
            settings.PhotoSortOrder = PhotoSortOrder.NewestFirst;
            settings.NamingMode = "positions";
        }

        return settings;
    }

    /// <summary>
    /// Overwrites the file with every known key, so unrecognised lines are dropped and the
    /// selection keys are always present afterwards, which means the first-run block in Load no
    /// longer triggers.
    /// </summary>
    public void Save()
    {
        // CreateDirectory does nothing if the folder already exists, so Save can run repeatedly.
        Directory.CreateDirectory(SettingsDirectory);
        // Bools are written with their default text "True"/"False", which bool.TryParse in Load
        // reads back, and enums are written by name for the case-insensitive Enum.TryParse.
        File.WriteAllLines(SettingsPath,
        [
            $"PhotoFolder={PhotoFolder ?? string.Empty}",
            $"DatabasePath={(string.IsNullOrWhiteSpace(DatabasePath) ? DefaultDatabasePath() : DatabasePath)}",
            $"PhotoExtensions={NormalizeExtensions(PhotoExtensions)}",
            $"PhotoExcludeContains={NormalizeList(PhotoExcludeContains)}",
            $"LastIndexedAtUtc={(LastIndexedAtUtc.HasValue ? LastIndexedAtUtc.Value.ToUniversalTime().ToString("O") : string.Empty)}",
            $"LastIndexedPhotoCount={LastIndexedPhotoCount}",
            $"LastIndexSignature={LastIndexSignature ?? string.Empty}",
            $"ViewerKeepOnTop={ViewerKeepOnTop}",
            $"Language={Language}",
            $"UseTaskPane={UseTaskPane}",
            $"PaneDock={PaneDock}",
            $"PaneWidth={PaneWidth.ToString(CultureInfo.InvariantCulture)}",
            $"PaneHeight={PaneHeight.ToString(CultureInfo.InvariantCulture)}",
            $"PaneLookupTrigger={PaneLookupTrigger}",
            $"PaneShowThumbnails={PaneShowThumbnails}",
            $"ViewerRestorePosition={ViewerRestorePosition}",
            $"ShowContextMenuItem={ShowContextMenuItem}",
            $"ShowSearchOnHomeTab={ShowSearchOnHomeTab}",
            $"HomeTabButtonLabel={NormalizeHomeTabLabel(HomeTabButtonLabel)}",
            $"HomeTabGroupLabel={NormalizeHomeTabLabel(HomeTabGroupLabel)}",
            $"EnableF4Shortcut={EnableF4Shortcut}",
            $"NamingMode={NamingMode ?? "fields"}",
            $"NamingSeparator={NamingSeparator ?? "_"}",
            $"NamingPattern={NamingPattern ?? string.Empty}",
            $"NamingFrontTokens={NamingFrontTokens ?? "fronte, front"}",
            $"NamingBackTokens={NamingBackTokens ?? "retro, back"}",
            $"NamingSeasonPrefixLength={NamingSeasonPrefixLength}",
            $"NamingHasSeason={NamingHasSeason}",
            $"NamingHasColor={NamingHasColor}",
            $"NamingSeasonPosition={NamingSeasonPosition}",
            $"NamingSkuPosition={NamingSkuPosition}",
            $"NamingColorPosition={NamingColorPosition}",
            $"PhotoSortOrder={PhotoSearchOptions.FormatSortOrder(PhotoSortOrder)}",
            $"PhotoInsertPosition={PhotoInsertPositions.Parse(PhotoInsertPosition)}",
            $"PhotoInsertSize={PhotoInsertSizes.Format(PhotoInsertSize)}",
            $"LatestSeasonOnly={LatestSeasonOnly}",
            $"UseMySql={UseMySql}",
            $"PhotoDatabaseProvider={PhotoDatabaseProvider}",
            $"PhotoDatabaseSchema={PhotoDatabaseSchema}",
            $"PhotoDatabaseWindowsAuth={PhotoDatabaseWindowsAuth}",
            $"PhotoDatabaseTrustCertificate={PhotoDatabaseTrustCertificate}",
            $"MySqlServer={MySqlServer ?? string.Empty}",
            $"MySqlPort={MySqlPort}",
            $"MySqlDatabase={MySqlDatabase ?? string.Empty}",
            $"MySqlUser={MySqlUser ?? string.Empty}",
            $"MySqlPassword={Protect(MySqlPassword)}",
            $"MySqlTable={MySqlTable ?? "foto_url"}",
            $"MySqlPathColumn={MySqlPathColumn ?? "path"}",
            $"MySqlSkuColumn={MySqlSkuColumn ?? string.Empty}",
            $"SeasonFilter={SeasonFilter ?? string.Empty}",
            $"PhotoLimit={PhotoSearchOptions.NormalizeLimit(PhotoLimit)}",
            $"ViewerLeft={FormatNullableDouble(ViewerLeft)}",
            $"ViewerTop={FormatNullableDouble(ViewerTop)}",
            $"ViewerWidth={FormatNullableDouble(ViewerWidth)}",
            $"ViewerHeight={FormatNullableDouble(ViewerHeight)}"
        ]);
    }

    /// <summary>
    /// Case-insensitive checks, so they also work on values that never went through
    /// NormalizeTrigger.
    /// </summary>
    internal static bool IsManualPaneTrigger(string trigger) => string.Equals(trigger, "Manual", StringComparison.OrdinalIgnoreCase);
    internal static bool IsRowPaneTrigger(string trigger) => string.Equals(trigger, "Row", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeDock(string value)
    {
        // A match returns the canonical spelling from PaneDocks; null or unknown input falls back
        // to "Right".
        foreach (var dock in PaneDocks) if (string.Equals(value, dock, StringComparison.OrdinalIgnoreCase)) return dock;
        return "Right";
    }

    private static string NormalizeTrigger(string value)
    {
        // A match returns the canonical spelling from PaneTriggers; null or unknown input falls
        // back to "Manual".
        foreach (var t in PaneTriggers) if (string.Equals(value, t, StringComparison.OrdinalIgnoreCase)) return t;
        return "Manual";
    }

    /// <summary>
    /// Keeps sizes within 160–1600 inclusive; for example 380 stays 380, while 100 or 2000 returns
    /// the fallback.
    /// </summary>
    internal static int NormalizePaneSize(int value, int fallback) => value is >= 160 and <= 1600 ? value : fallback;

    /// <summary>
    /// Clears all stored geometry and turns off restoring it, so the next Save writes empty
    /// position values.
    /// </summary>
    public void ResetViewerPosition()
    {
        ViewerRestorePosition = false;
        ViewerLeft = ViewerTop = ViewerWidth = ViewerHeight = null;
    }

    public static string DefaultDatabasePath() => Path.Combine(SettingsDirectory, "skugallery.db");

    /// <summary>
    /// Null properties are replaced with the same defaults the property initializers use.
    /// </summary>
    public MySqlPhotoSourceOptions ToMySqlOptions() => new()
    {
        Provider = PhotoDatabaseConnections.Parse(PhotoDatabaseProvider),
        Schema = PhotoDatabaseSchema ?? string.Empty,
        WindowsAuthentication = PhotoDatabaseWindowsAuth,
        TrustServerCertificate = PhotoDatabaseTrustCertificate,
        Server = MySqlServer ?? string.Empty,
        Port = MySqlPort,
        Database = MySqlDatabase ?? string.Empty,
        User = MySqlUser ?? string.Empty,
        Password = MySqlPassword ?? string.Empty,
        Table = MySqlTable ?? "foto_url",
        PathColumn = MySqlPathColumn ?? "path",
        SkuColumn = MySqlSkuColumn ?? string.Empty
    };

    /// <summary>
    /// Empty input stays empty, so no ciphertext is written for a missing password.
    /// </summary>
    private static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            // DPAPI with CurrentUser scope and no extra entropy: only the same Windows user
            // account can decrypt the Base64 result.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            // If encryption fails, the password is written as empty, so the next Load returns an
            // empty password.
            return string.Empty;
        }
    }

    private static string Unprotect(string value)
    {
        // Blank input gives an empty password without calling DPAPI.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            // Invalid Base64 or data encrypted under another user both end up here as an empty
            // password.
            return string.Empty;
        }
    }
    /// <summary>
    /// The limit is normalized again here, so a value set directly on PhotoLimit is passed through
    /// NormalizeLimit before searching.
    /// </summary>
    public PhotoSearchOptions ToSearchOptions() => new()
    {
        SortOrder = PhotoSortOrder,
        LatestSeasonOnly = LatestSeasonOnly,
        SeasonFilter = SeasonFilter ?? string.Empty,
        Limit = PhotoSearchOptions.NormalizeLimit(PhotoLimit),
    };

    /// <summary>
    /// Null properties are replaced with the same defaults used by the initializers and by Save.
    /// </summary>
    public NamingRule ToNamingRule() => new()
    {
        Mode = NamingMode ?? "fields",
        Separator = NamingSeparator ?? "_",
        Pattern = NamingPattern ?? string.Empty,
        FrontTokens = NamingFrontTokens ?? "fronte, front",
        BackTokens = NamingBackTokens ?? "retro, back",
        SeasonPrefixLength = NamingSeasonPrefixLength,
        HasSeason = NamingHasSeason,
        HasColor = NamingHasColor,
        SeasonPosition = NamingSeasonPosition,
        SkuPosition = NamingSkuPosition,
        ColorPosition = NamingColorPosition
    };

    /// <summary>
    /// Copies every naming field as given, without the clamping or fallbacks that Load applies.
    /// </summary>
    public void ApplyNamingRule(NamingRule rule)
    {
        NamingMode = rule.Mode;
        NamingSeparator = rule.Separator;
        NamingPattern = rule.Pattern;
        NamingFrontTokens = rule.FrontTokens;
        NamingBackTokens = rule.BackTokens;
        NamingSeasonPrefixLength = rule.SeasonPrefixLength;
        NamingHasSeason = rule.HasSeason;
        NamingHasColor = rule.HasColor;
        NamingSeasonPosition = rule.SeasonPosition;
        NamingSkuPosition = rule.SkuPosition;
        NamingColorPosition = rule.ColorPosition;
    }

    /// <summary>
    /// Replaces control characters with spaces, trims, cuts to 64 characters and trims again; for
    /// example "  Foto\tSKU  " becomes "Foto SKU".
    /// </summary>
    public static string NormalizeHomeTabLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var buffer = new StringBuilder(value.Length);
        foreach (var c in value)
            buffer.Append(char.IsControl(c) ? ' ' : c);

        var normalized = buffer.ToString().Trim();
        if (normalized.Length > MaxHomeTabLabelLength)
            normalized = normalized.Substring(0, MaxHomeTabLabelLength).Trim();
        return normalized;
    }

    /// <summary>
    /// An empty or all-control label resolves to the built-in group label.
    /// </summary>
    public static string ResolveHomeTabGroupLabel(string? value)
    {
        var normalized = NormalizeHomeTabLabel(value);
        return normalized.Length == 0 ? DefaultHomeTabGroupLabel : normalized;
    }

    /// <summary>
    /// An empty or all-control label resolves to the built-in button label.
    /// </summary>
    public static string ResolveHomeTabButtonLabel(string? value)
    {
        var normalized = NormalizeHomeTabLabel(value);
        return normalized.Length == 0 ? DefaultHomeTabButtonLabel : normalized;
    }

    /// <summary>
    /// Splits on commas, semicolons, bars and whitespace, adds a missing dot, lower-cases and
    /// removes duplicates; for example "JPG; .png jpg" becomes ".jpg, .png".
    /// </summary>
    public static string NormalizeExtensions(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultPhotoExtensions;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var extensions = new List<string>();
        foreach (var part in value.Split([',', ';', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var extension = part.Trim();
            if (extension.Length == 0) continue;
            if (!extension.StartsWith(".", StringComparison.Ordinal)) extension = "." + extension;
            extension = extension.ToLowerInvariant();
            // Duplicates are dropped case-insensitively, and the first occurrence keeps its
            // position in the output order.
            if (!seen.Add(extension)) continue;
            extensions.Add(extension);
        }

        // If no usable entry remains, the default extension list is returned instead of an empty
        // one.
        return extensions.Count == 0 ? DefaultPhotoExtensions : string.Join(", ", extensions);
    }

    /// <summary>
    /// Like NormalizeExtensions but space is not a separator, so entries can contain spaces; for
    /// example "tmp; Tmp, old copy" becomes "tmp, old copy".
    /// </summary>
    public static string NormalizeList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new List<string>();
        foreach (var part in value.Split([',', ';', '|', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var item = part.Trim();
            if (item.Length > 0 && seen.Add(item)) values.Add(item);
        }

        return string.Join(", ", values);
    }

    /// <summary>
    /// Invariant culture with thousands separators allowed; empty or non-numeric text gives null.
    /// </summary>
    private static double? ParseNullableDouble(string value)
        => double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Null becomes an empty value, which ParseNullableDouble turns back into null.
    /// </summary>
    private static string FormatNullableDouble(double? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
