/*
 * Reads and writes the add-in's user settings as key=value lines in a file under the roaming
 * application data folder, falling back to two legacy locations when that file is absent. Load
 * builds a fresh instance filled with defaults, overlays each recognized key from the file through
 * per-key parsing and normalization, and caches a copy keyed on the file's size and last write
 * time, so callers always receive their own instance. Save invalidates that cache, writes every
 * known key in a fixed order, encrypts the database password with DPAPI, and appends unrecognized
 * lines from the existing file unchanged. The To* methods map the flat properties onto the core
 * library's option objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DalraVel.Core;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// Impostazioni dell'add-in, salvate come righe "chiave=valore" in settings.ini
    /// sotto %APPDATA%. Le righe sconosciute presenti nel file vengono conservate al salvataggio.
    /// </summary>
    internal sealed class AddInSettings
    {
        /// <summary>
        /// Also the fallback NormalizeExtensions returns when its input is blank or yields no
        /// extension, so the extension list is never loaded or saved empty.
        /// </summary>
        public const string DefaultPhotoExtensions = ".jpg, .jpeg, .png, .webp";
        public const string DefaultNamingMode = "fields";
        public const string DefaultNamingSeparator = "_";
        /// <summary>
        /// These naming defaults are used both as initial values and whenever the file holds an
        /// empty NamingFieldOrder, NamingFrontTokens or NamingBackTokens value, or the property is
        /// null at save time.
        /// </summary>
        public const string DefaultNamingFieldOrder = "season, model, color";
        public const string DefaultNamingFrontTokens = "fronte, front";
        public const string DefaultNamingBackTokens = "retro, back";
        /// <summary>
        /// Load clamps a stored prefix length to 1..32, and Save writes this default instead of any
        /// value of zero or less.
        /// </summary>
        public const int DefaultNamingSeasonPrefixLength = 3;
        public const string DefaultPhotoSortOrder = "newest";
        /// <summary>
        /// Applies when there is no file, or when the file has at least one of the three search
        /// keys; an existing file without any of them gets NoPhotoLimit instead (see the end of
        /// LoadUncached).
        /// </summary>
        public const int DefaultPhotoLimit = 10;
        /// <summary>
        /// Zero is the stored value for no limit: Load maps any unparsable, zero or negative
        /// PhotoLimit to it, and Save writes it for any non-positive property value.
        /// </summary>
        public const int NoPhotoLimit = 0;
        /// <summary>
        /// Returned by ResolveHomeTabGroupLabel and ResolveHomeTabButtonLabel when the saved label
        /// normalizes to empty; the stored labels themselves default to empty, so these constants
        /// are applied at use time and never persisted.
        /// </summary>
        public const string DefaultHomeTabGroupLabel = "Rigacell";
        public const string DefaultHomeTabButtonLabel = "Photos";
        /// <summary>
        /// NormalizeHomeTabLabel cuts longer labels to this many characters and then trims again,
        /// so a cut label can end up shorter than this.
        /// </summary>
        public const int MaxHomeTabLabelLength = 64;

        // ── Cache del file letto ─────────────────────────────────────────────
        private static readonly object CacheGate = new object();
        /// <summary>
        /// The last settings built from a file that existed; Load hands out copies only, so callers
        /// can change their instance without touching this one.
        /// </summary>
        private static AddInSettings cached;
        /// <summary>
        /// Last write time and size of the cached file when it was read; a later Load reuses the
        /// cache only while both still match. A cachedLength of -1 means nothing is cached, which
        /// InvalidateCache restores.
        /// </summary>
        private static DateTime cachedWriteUtc;
        private static long cachedLength = -1L;

        /// <summary>
        /// Canonical spellings: NormalizeDock and NormalizeTrigger match input against these
        /// ignoring case and return the array entry, so loaded values always have this exact
        /// casing.
        /// </summary>
        public static readonly string[] PaneDocks = new string[] { "Right", "Left", "Top", "Bottom" };
        public static readonly string[] PaneTriggers = new string[] { "Cell", "Row", "Manual" };

        public AddInSettings()
        {
        }

        /// <summary>
        /// Starts as GuessPhotoFolder's result; a PhotoFolder key in the file replaces it, even
        /// with an empty value.
        /// </summary>
        public string PhotoFolder { get; set; }
        public string DatabasePath { get; set; }
        public string PhotoExtensions { get; set; }
        public string PhotoExcludeContains { get; set; }
        /// <summary>
        /// Read and written in round-trip ("O") form and converted to UTC both ways; null is saved
        /// as an empty value, which fails to parse and so stays null on the next load.
        /// </summary>
        public DateTime? LastIndexedAtUtc { get; set; }
        public int LastIndexedPhotoCount { get; set; }
        public string LastIndexSignature { get; set; }
        public bool ViewerKeepOnTop { get; set; }
        public bool ViewerRestorePosition { get; set; }
        /// <summary>
        /// Parsed by name ignoring case; an unknown value leaves the enum's default.
        /// </summary>
        public AppLanguage Language { get; set; }
        public bool UseTaskPane { get; set; }
        public string PaneDock { get; set; }
        /// <summary>
        /// Width and height are stored as read, without the 160..1600 range check;
        /// NormalizePaneSize is a separate helper for callers that need a bounded size.
        /// </summary>
        public int PaneWidth { get; set; }
        public int PaneHeight { get; set; }
        public string PaneLookupTrigger { get; set; }
        public bool PaneShowThumbnails { get; set; }
        public bool ShowContextMenuItem { get; set; }
        public bool ShowSearchOnHomeTab { get; set; }
        public string HomeTabButtonLabel { get; set; }
        public string HomeTabGroupLabel { get; set; }
        public bool EnableF4Shortcut { get; set; }
        /// <summary>
        /// After Load this holds "regex", "positions" or DefaultNamingMode; the file value
        /// "separator" is also mapped to "positions".
        /// </summary>
        public string NamingMode { get; set; }
        public string NamingSeparator { get; set; }
        public string NamingFieldOrder { get; set; }
        public string NamingPattern { get; set; }
        public string NamingFrontTokens { get; set; }
        public string NamingBackTokens { get; set; }
        public int NamingSeasonPrefixLength { get; set; }
        public bool NamingHasSeason { get; set; }
        public bool NamingHasColor { get; set; }
        /// <summary>
        /// Defaults are 1, 2 and 3 for the season, SKU and color positions; any integer parses,
        /// including zero or negatives, and is passed unchanged to ToNamingRule.
        /// </summary>
        public int NamingSeasonPosition { get; set; }
        public int NamingSkuPosition { get; set; }
        public int NamingColorPosition { get; set; }
        /// <summary>
        /// Initialized here rather than in LoadUncached's initializer; read and saved as raw text
        /// and turned into a provider only in ToMySqlOptions through
        /// PhotoDatabaseConnections.Parse.
        /// </summary>
        public string PhotoDatabaseProvider { get; set; } = "MySQL";
        public string PhotoDatabaseSchema { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other flags, these two become true only when the stored text equals "True"
        /// ignoring case; any other text sets false instead of keeping the earlier value.
        /// </summary>
        public bool PhotoDatabaseWindowsAuth { get; set; }
        public bool PhotoDatabaseTrustCertificate { get; set; }
        public bool UseMySql { get; set; }
        /// <summary>
        /// Holds the string result of PhotoInsertPositions.Parse after both Load and Save, not the
        /// raw file text.
        /// </summary>
        public string PhotoInsertPosition { get; set; } = "Right";
        public string PhotoInsertSize { get; set; }
        public string MySqlServer { get; set; }
        public int MySqlPort { get; set; }
        public string MySqlDatabase { get; set; }
        public string MySqlUser { get; set; }
        /// <summary>
        /// Held as plain text in memory; only the file copy is encrypted, by Protect on save and
        /// Unprotect on load.
        /// </summary>
        public string MySqlPassword { get; set; }
        public string MySqlTable { get; set; }
        public string MySqlPathColumn { get; set; }
        public string MySqlSkuColumn { get; set; }
        public string SeasonFilter { get; set; }
        public string PhotoSortOrder { get; set; }
        public bool LatestSeasonOnly { get; set; }
        public int PhotoLimit { get; set; }
        /// <summary>
        /// Viewer geometry is kept as opaque strings, copied verbatim in both directions with null
        /// saved as empty; this class never parses them.
        /// </summary>
        public string ViewerLeft { get; set; }
        public string ViewerTop { get; set; }
        public string ViewerWidth { get; set; }
        public string ViewerHeight { get; set; }

        // ─────────────────────────────────────────────────────────────────────
        // Percorsi
        // ─────────────────────────────────────────────────────────────────────
        public static string SettingsDirectory
        {
            get
            {
                // Recomputed on each access from the roaming application data folder; it also
                // holds the default database file.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkuGalleryPro");
            }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, "settings.ini"); }
        }

        /// <summary>
        /// FindSettingsPath searches these in order only when settings.ini is missing from
        /// SettingsDirectory; Save never writes to them.
        /// </summary>
        private static string[] LegacySettingsPaths
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return new string[]
                {
                    Path.Combine(appData, "PhotoLensPro", "settings.ini"),
                    Path.Combine(appData, "DalraVelPro", "settings.ini")
                };
            }
        }

        private AddInSettings Copy()
        {
            // A shallow copy is enough here: every property is a string, a value type or a
            // nullable, so the copy shares nothing that can be changed in place.
            return (AddInSettings)MemberwiseClone();
        }

        /// <summary>
        /// Save calls this first so the next Load reads the file again rather than relying on the
        /// size-and-time check.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (CacheGate)
            {
                cached = null;
                cachedLength = -1L;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Caricamento
        // ─────────────────────────────────────────────────────────────────────
        public static AddInSettings Load()
        {
            // The cache check uses the same path LoadUncached will read, so a legacy file is
            // cached the same way as the current one.
            string path = FindSettingsPath();
            DateTime writeUtc;
            long length;
            try
            {
                // Only metadata is read here; any error while getting it is treated like a missing
                // file.
                FileInfo info = new FileInfo(path);
                if (info.Exists)
                {
                    writeUtc = info.LastWriteTimeUtc;
                    length = info.Length;
                    lock (CacheGate)
                    {
                        // A hit requires both the length and the last write time to match what was
                        // recorded; returning a copy keeps the cached instance private.
                        if (cached != null && cachedLength == length && cachedWriteUtc == writeUtc)
                            return cached.Copy();
                    }
                }
                else
                {
                    writeUtc = DateTime.MinValue;
                    length = -1L;
                }
            }
            catch (Exception)
            {
                writeUtc = DateTime.MinValue;
                length = -1L;
            }

            // Runs outside the lock, so two concurrent loads may both read the file; each stores
            // its own copy and the later one replaces the earlier.
            AddInSettings settings = LoadUncached();
            // A missing or unreadable file is never cached, so each Load then rebuilds defaults,
            // and the first Load after the file appears reads it.
            if (length >= 0L)
            {
                lock (CacheGate)
                {
                    // A copy goes into the cache and the original is returned, so the caller and
                    // the cache never share an instance.
                    cached = settings.Copy();
                    cachedWriteUtc = writeUtc;
                    cachedLength = length;
                }
            }
            return settings;
        }

        private static AddInSettings LoadUncached()
        {
            // Every property starts at its default here, so a key absent from the file, or one
            // whose value fails to parse, keeps this value.
            AddInSettings settings = new AddInSettings
            {
                PhotoFolder = GuessPhotoFolder(),
                DatabasePath = DefaultDatabasePath(),
                PhotoExtensions = DefaultPhotoExtensions,
                PhotoExcludeContains = string.Empty,
                LastIndexSignature = string.Empty,
                ViewerKeepOnTop = true,
                ViewerRestorePosition = true,
                Language = default(AppLanguage),
                UseTaskPane = true,
                PaneDock = "Right",
                PaneWidth = 380,
                PaneHeight = 260,
                PaneLookupTrigger = "Manual",
                PaneShowThumbnails = true,
                ShowContextMenuItem = true,
                ShowSearchOnHomeTab = false,
                HomeTabButtonLabel = string.Empty,
                HomeTabGroupLabel = string.Empty,
                EnableF4Shortcut = false,
                NamingMode = DefaultNamingMode,
                NamingSeparator = DefaultNamingSeparator,
                NamingFieldOrder = DefaultNamingFieldOrder,
                NamingHasSeason = true,
                NamingHasColor = true,
                NamingSeasonPosition = 1,
                NamingSkuPosition = 2,
                NamingColorPosition = 3,
                NamingPattern = string.Empty,
                NamingFrontTokens = DefaultNamingFrontTokens,
                NamingBackTokens = DefaultNamingBackTokens,
                NamingSeasonPrefixLength = DefaultNamingSeasonPrefixLength,
                PhotoSortOrder = DefaultPhotoSortOrder,
                LatestSeasonOnly = false,
                PhotoInsertSize = PhotoInsertSizes.Format(DalraVel.Core.PhotoInsertSize.Medium),
                MySqlServer = string.Empty,
                MySqlPort = 3306,
                MySqlDatabase = string.Empty,
                MySqlUser = string.Empty,
                MySqlPassword = string.Empty,
                MySqlTable = "foto_url",
                MySqlPathColumn = "path",
                MySqlSkuColumn = string.Empty,
                SeasonFilter = string.Empty,
                PhotoLimit = DefaultPhotoLimit,
                ViewerLeft = string.Empty,
                ViewerTop = string.Empty,
                ViewerWidth = string.Empty,
                ViewerHeight = string.Empty
            };

            // With no file the defaults are returned as they are, including DefaultPhotoLimit and
            // the "newest" sort; the search-option fallback below applies only to an existing
            // file.
            string path = FindSettingsPath();
            if (!File.Exists(path))
                return settings;

            // Se il file non contiene alcuna opzione di ricerca foto si applicano i valori storici.
            bool hasSearchOptions = false;
            // Keys may come in any order; a key repeated later overrides the earlier one, and keys
            // not matched below are ignored here but kept by Save.
            foreach (string line in File.ReadAllLines(path))
            {
                // Splitting at the first '=' lets a value contain '=' itself, as base64 padding in
                // the password does; a line with no '=' or starting with '=' is skipped.
                int sep = line.IndexOf('=');
                if (sep <= 0) continue;

                string key = line.Substring(0, sep).Trim();
                string value = line.Substring(sep + 1).Trim();

                if (KeyIs(key, "PhotoFolder"))
                {
                    settings.PhotoFolder = value;
                }
                else if (KeyIs(key, "DatabasePath"))
                {
                    // Only the two exact legacy default paths are rewritten to
                    // DefaultDatabasePath; any other path, custom or empty, is kept.
                    settings.DatabasePath = IsLegacyDefaultDatabasePath(value) ? DefaultDatabasePath() : value;
                }
                else if (KeyIs(key, "PhotoExtensions"))
                {
                    settings.PhotoExtensions = NormalizeExtensions(value);
                }
                else if (KeyIs(key, "PhotoExcludeContains"))
                {
                    settings.PhotoExcludeContains = NormalizeList(value);
                }
                else if (KeyIs(key, "LastIndexedAtUtc"))
                {
                    DateTime indexedAt;
                    // RoundtripKind keeps the 'Z' or offset written by Save, so ToUniversalTime
                    // does not shift a value that is already UTC.
                    if (DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out indexedAt))
                        settings.LastIndexedAtUtc = indexedAt.ToUniversalTime();
                }
                else if (KeyIs(key, "LastIndexedPhotoCount"))
                {
                    int count;
                    // A negative stored count is clamped to 0.
                    if (int.TryParse(value, out count))
                        settings.LastIndexedPhotoCount = Math.Max(0, count);
                }
                else if (KeyIs(key, "LastIndexSignature"))
                {
                    settings.LastIndexSignature = value;
                }
                else if (KeyIs(key, "ViewerKeepOnTop"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.ViewerKeepOnTop = flag;
                }
                else if (KeyIs(key, "Language"))
                {
                    try
                    {
                        // Enum.Parse throws on unknown names and the catch leaves Language at its
                        // default; numeric text is accepted as well.
                        settings.Language = (AppLanguage)Enum.Parse(typeof(AppLanguage), value, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (KeyIs(key, "UseTaskPane"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.UseTaskPane = flag;
                }
                else if (KeyIs(key, "PaneDock"))
                {
                    // An unknown dock falls back to "Right", and NormalizeTrigger below falls back
                    // to "Manual", whereas a bad integer elsewhere keeps the previous value.
                    settings.PaneDock = NormalizeDock(value);
                }
                else if (KeyIs(key, "PaneWidth"))
                {
                    int number;
                    // Invariant culture, matching how Save writes these numbers, so the value
                    // parses the same under any regional settings.
                    if (TryParseInvariant(value, out number))
                        settings.PaneWidth = number;
                }
                else if (KeyIs(key, "PaneHeight"))
                {
                    int number;
                    if (TryParseInvariant(value, out number))
                        settings.PaneHeight = number;
                }
                else if (KeyIs(key, "PaneLookupTrigger"))
                {
                    settings.PaneLookupTrigger = NormalizeTrigger(value);
                }
                else if (KeyIs(key, "PaneShowThumbnails"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.PaneShowThumbnails = flag;
                }
                else if (KeyIs(key, "ViewerRestorePosition"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.ViewerRestorePosition = flag;
                }
                else if (KeyIs(key, "EnableF4Shortcut"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.EnableF4Shortcut = flag;
                }
                else if (KeyIs(key, "ShowSearchOnHomeTab"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.ShowSearchOnHomeTab = flag;
                }
                else if (KeyIs(key, "HomeTabButtonLabel"))
                {
                    // Empty or whitespace labels normalize to empty, which
                    // ResolveHomeTabButtonLabel and ResolveHomeTabGroupLabel later replace with
                    // the built-in defaults.
                    settings.HomeTabButtonLabel = NormalizeHomeTabLabel(value);
                }
                else if (KeyIs(key, "HomeTabGroupLabel"))
                {
                    settings.HomeTabGroupLabel = NormalizeHomeTabLabel(value);
                }
                else if (KeyIs(key, "ShowContextMenuItem"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.ShowContextMenuItem = flag;
                }
                else if (KeyIs(key, "NamingMode"))
                {
                    // Example: "Separator" becomes "positions", "REGEX" becomes "regex", and any
                    // other text becomes "fields".
                    if (KeyIs(value, "regex"))
                        settings.NamingMode = "regex";
                    else if (KeyIs(value, "positions") || KeyIs(value, "separator"))
                        settings.NamingMode = "positions";
                    else
                        settings.NamingMode = DefaultNamingMode;
                }
                else if (KeyIs(key, "NamingSeparator"))
                {
                    // Because the value was trimmed, a separator made only of spaces arrives here
                    // empty and so becomes DefaultNamingSeparator.
                    settings.NamingSeparator = value.Length > 0 ? value : DefaultNamingSeparator;
                }
                else if (KeyIs(key, "NamingHasSeason"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.NamingHasSeason = flag;
                }
                else if (KeyIs(key, "NamingHasColor"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.NamingHasColor = flag;
                }
                else if (KeyIs(key, "NamingSeasonPosition"))
                {
                    int number;
                    if (TryParseInvariant(value, out number))
                        settings.NamingSeasonPosition = number;
                }
                else if (KeyIs(key, "NamingSkuPosition"))
                {
                    int number;
                    if (TryParseInvariant(value, out number))
                        settings.NamingSkuPosition = number;
                }
                else if (KeyIs(key, "NamingColorPosition"))
                {
                    int number;
                    if (TryParseInvariant(value, out number))
                        settings.NamingColorPosition = number;
                }
                else if (KeyIs(key, "NamingFieldOrder"))
                {
                    settings.NamingFieldOrder = value.Length > 0 ? value : DefaultNamingFieldOrder;
                }
                else if (KeyIs(key, "NamingPattern"))
                {
                    settings.NamingPattern = value;
                }
                else if (KeyIs(key, "NamingFrontTokens"))
                {
                    settings.NamingFrontTokens = value.Length > 0 ? value : DefaultNamingFrontTokens;
                }
                else if (KeyIs(key, "NamingBackTokens"))
                {
                    settings.NamingBackTokens = value.Length > 0 ? value : DefaultNamingBackTokens;
                }
                else if (KeyIs(key, "NamingSeasonPrefixLength"))
                {
                    int number;
                    // Clamped to 1..32: "0" gives 1 and "50" gives 32; unparsable text keeps the
                    // default of 3.
                    if (int.TryParse(value, out number))
                        settings.NamingSeasonPrefixLength = Math.Max(1, Math.Min(32, number));
                }
                else if (KeyIs(key, "PhotoDatabaseProvider"))
                {
                    settings.PhotoDatabaseProvider = value;
                }
                else if (KeyIs(key, "PhotoDatabaseSchema"))
                {
                    settings.PhotoDatabaseSchema = value;
                }
                else if (KeyIs(key, "PhotoDatabaseWindowsAuth"))
                {
                    settings.PhotoDatabaseWindowsAuth = KeyIs(value, "True");
                }
                else if (KeyIs(key, "PhotoDatabaseTrustCertificate"))
                {
                    settings.PhotoDatabaseTrustCertificate = KeyIs(value, "True");
                }
                else if (KeyIs(key, "MySqlServer"))
                {
                    settings.MySqlServer = value;
                }
                else if (KeyIs(key, "MySqlPort"))
                {
                    int number;
                    if (TryParseInvariant(value, out number))
                        settings.MySqlPort = number;
                }
                else if (KeyIs(key, "MySqlDatabase"))
                {
                    settings.MySqlDatabase = value;
                }
                else if (KeyIs(key, "MySqlUser"))
                {
                    settings.MySqlUser = value;
                }
                else if (KeyIs(key, "MySqlPassword"))
                {
                    // The stored text is base64 DPAPI output; if it cannot be decrypted, for
                    // example under another Windows account, the password loads as empty.
                    settings.MySqlPassword = Unprotect(value);
                }
                else if (KeyIs(key, "MySqlTable"))
                {
                    // An empty table or path column falls back to "foto_url" or "path", while an
                    // empty SKU column stays empty.
                    settings.MySqlTable = value.Length > 0 ? value : "foto_url";
                }
                else if (KeyIs(key, "MySqlPathColumn"))
                {
                    settings.MySqlPathColumn = value.Length > 0 ? value : "path";
                }
                else if (KeyIs(key, "MySqlSkuColumn"))
                {
                    settings.MySqlSkuColumn = value;
                }
                else if (KeyIs(key, "SeasonFilter"))
                {
                    settings.SeasonFilter = value;
                }
                else if (KeyIs(key, "PhotoInsertPosition"))
                {
                    // Parsed here and again in Save, so the property holds Parse's result rather
                    // than the raw text.
                    settings.PhotoInsertPosition = PhotoInsertPositions.Parse(value);
                }
                else if (KeyIs(key, "PhotoInsertSize"))
                {
                    // Parse followed by Format rewrites the stored size into the text Format
                    // produces.
                    settings.PhotoInsertSize = PhotoInsertSizes.Format(PhotoInsertSizes.Parse(value));
                }
                else if (KeyIs(key, "UseMySql"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.UseMySql = flag;
                }
                else if (KeyIs(key, "PhotoSortOrder"))
                {
                    // Each of these three keys marks the file as having search options, even when
                    // its value is empty or invalid.
                    settings.PhotoSortOrder = value.Length > 0 ? value : DefaultPhotoSortOrder;
                    hasSearchOptions = true;
                }
                else if (KeyIs(key, "LatestSeasonOnly"))
                {
                    bool flag;
                    if (bool.TryParse(value, out flag))
                        settings.LatestSeasonOnly = flag;
                    hasSearchOptions = true;
                }
                else if (KeyIs(key, "PhotoLimit"))
                {
                    int number;
                    // Only a positive integer is kept; "0", "-5" and "abc" all become
                    // NoPhotoLimit.
                    settings.PhotoLimit = int.TryParse(value, out number) && number > 0 ? number : NoPhotoLimit;
                    hasSearchOptions = true;
                }
                else if (KeyIs(key, "ViewerLeft"))
                {
                    settings.ViewerLeft = value;
                }
                else if (KeyIs(key, "ViewerTop"))
                {
                    settings.ViewerTop = value;
                }
                else if (KeyIs(key, "ViewerWidth"))
                {
                    settings.ViewerWidth = value;
                }
                else if (KeyIs(key, "ViewerHeight"))
                {
                    settings.ViewerHeight = value;
                }
            }

            // Save always writes all three keys, so this branch applies only to a file that Save
            // has not rewritten; it sets latest season only, no limit and sort order "kind".
            if (!hasSearchOptions)
            {
                settings.LatestSeasonOnly = true;
                settings.PhotoLimit = NoPhotoLimit;
                settings.PhotoSortOrder = "kind";
            }
            return settings;
        }

        /// <summary>
        /// Also used to match values, such as NamingMode and the two database flags, not only keys.
        /// </summary>
        private static bool KeyIs(string value, string expected)
        {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// NumberStyles.Integer allows a leading sign and surrounding whitespace, with invariant
        /// digits.
        /// </summary>
        private static bool TryParseInvariant(string value, out int number)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Salvataggio
        // ─────────────────────────────────────────────────────────────────────
        public void Save()
        {
            // Invalidated before writing so the next Load rereads the file; the directory is
            // created in case this is the first save.
            InvalidateCache();
            Directory.CreateDirectory(SettingsDirectory);

            // Null is saved as an empty value; a set time is written in UTC round-trip form so
            // LoadUncached can parse it back.
            string lastIndexed = LastIndexedAtUtc.HasValue
                ? LastIndexedAtUtc.Value.ToUniversalTime().ToString("O")
                : string.Empty;

            // Known keys are written first, in this fixed order, every time; where Load has a
            // normalizer for a key the same one is applied here, and nulls get the same defaults
            // Load uses.
            string[] lines = new string[]
            {
                "PhotoFolder=" + (PhotoFolder ?? string.Empty),
                "DatabasePath=" + (DatabasePath ?? DefaultDatabasePath()),
                "PhotoExtensions=" + NormalizeExtensions(PhotoExtensions),
                "PhotoExcludeContains=" + NormalizeList(PhotoExcludeContains),
                "LastIndexedAtUtc=" + lastIndexed,
                "LastIndexedPhotoCount=" + LastIndexedPhotoCount.ToString(),
                "LastIndexSignature=" + (LastIndexSignature ?? string.Empty),
                "ViewerKeepOnTop=" + ViewerKeepOnTop.ToString(),
                "Language=" + Language.ToString(),
                "UseTaskPane=" + UseTaskPane.ToString(),
                "PaneDock=" + (PaneDock ?? "Right"),
                "PaneWidth=" + PaneWidth.ToString(CultureInfo.InvariantCulture),
                "PaneHeight=" + PaneHeight.ToString(CultureInfo.InvariantCulture),
                "PaneLookupTrigger=" + (PaneLookupTrigger ?? "Manual"),
                "PaneShowThumbnails=" + PaneShowThumbnails.ToString(),
                "ViewerRestorePosition=" + ViewerRestorePosition.ToString(),
                "ShowContextMenuItem=" + ShowContextMenuItem.ToString(),
                "ShowSearchOnHomeTab=" + ShowSearchOnHomeTab.ToString(),
                "HomeTabButtonLabel=" + NormalizeHomeTabLabel(HomeTabButtonLabel),
                "HomeTabGroupLabel=" + NormalizeHomeTabLabel(HomeTabGroupLabel),
                "EnableF4Shortcut=" + EnableF4Shortcut.ToString(),
                "NamingMode=" + (NamingMode ?? DefaultNamingMode),
                "NamingSeparator=" + (NamingSeparator ?? DefaultNamingSeparator),
                "NamingFieldOrder=" + (NamingFieldOrder ?? DefaultNamingFieldOrder),
                "NamingHasSeason=" + NamingHasSeason.ToString(),
                "NamingHasColor=" + NamingHasColor.ToString(),
                "NamingSeasonPosition=" + NamingSeasonPosition.ToString(CultureInfo.InvariantCulture),
                "NamingSkuPosition=" + NamingSkuPosition.ToString(CultureInfo.InvariantCulture),
                "NamingColorPosition=" + NamingColorPosition.ToString(CultureInfo.InvariantCulture),
                "NamingPattern=" + (NamingPattern ?? string.Empty),
                "NamingFrontTokens=" + (NamingFrontTokens ?? DefaultNamingFrontTokens),
                "NamingBackTokens=" + (NamingBackTokens ?? DefaultNamingBackTokens),
                "NamingSeasonPrefixLength=" + (NamingSeasonPrefixLength > 0 ? NamingSeasonPrefixLength : DefaultNamingSeasonPrefixLength).ToString(),
                "PhotoInsertPosition=" + PhotoInsertPositions.Parse(PhotoInsertPosition),
                "PhotoInsertSize=" + PhotoInsertSizes.Format(PhotoInsertSizes.Parse(PhotoInsertSize)),
                "UseMySql=" + UseMySql.ToString(),
                "PhotoDatabaseProvider=" + PhotoDatabaseProvider,
                "PhotoDatabaseSchema=" + PhotoDatabaseSchema,
                "PhotoDatabaseWindowsAuth=" + PhotoDatabaseWindowsAuth.ToString(),
                "PhotoDatabaseTrustCertificate=" + PhotoDatabaseTrustCertificate.ToString(),
                "MySqlServer=" + (MySqlServer ?? string.Empty),
                "MySqlPort=" + MySqlPort.ToString(CultureInfo.InvariantCulture),
                "MySqlDatabase=" + (MySqlDatabase ?? string.Empty),
                "MySqlUser=" + (MySqlUser ?? string.Empty),
                "MySqlPassword=" + Protect(MySqlPassword),
                "MySqlTable=" + (MySqlTable ?? "foto_url"),
                "MySqlPathColumn=" + (MySqlPathColumn ?? "path"),
                "MySqlSkuColumn=" + (MySqlSkuColumn ?? string.Empty),
                "SeasonFilter=" + (SeasonFilter ?? string.Empty),
                "PhotoSortOrder=" + (PhotoSortOrder ?? DefaultPhotoSortOrder),
                "LatestSeasonOnly=" + LatestSeasonOnly.ToString(),
                "PhotoLimit=" + (PhotoLimit > 0 ? PhotoLimit : NoPhotoLimit).ToString(),
                "ViewerLeft=" + (ViewerLeft ?? string.Empty),
                "ViewerTop=" + (ViewerTop ?? string.Empty),
                "ViewerWidth=" + (ViewerWidth ?? string.Empty),
                "ViewerHeight=" + (ViewerHeight ?? string.Empty)
            };

            // The keys come from the lines above, so adding a line there also stops an old copy of
            // that key from being kept as an extra line.
            HashSet<string> knownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int sep = line.IndexOf('=');
                if (sep > 0)
                    knownKeys.Add(line.Substring(0, sep));
            }

            // Conserva le righe con chiavi non gestite da questa classe.
            List<string> extraLines = new List<string>();
            // Reads from the path Load uses, which may be a legacy file, but writes to
            // SettingsPath; when only a legacy file exists its unknown lines move into the new
            // file, and FindSettingsPath prefers that file from then on.
            string existingPath = FindSettingsPath();
            if (File.Exists(existingPath))
            {
                foreach (string line in File.ReadAllLines(existingPath))
                {
                    int sep = line.IndexOf('=');
                    // Key matching ignores case and, as Load does, spaces around the key. Lines
                    // with no '=' are not carried over, so such lines are dropped on save.
                    if (sep > 0 && !knownKeys.Contains(line.Substring(0, sep).Trim()))
                        extraLines.Add(line);
                }
            }

            List<string> output = new List<string>(lines);
            // Extra lines go after the known ones, unchanged and in their original order,
            // duplicates included.
            output.AddRange(extraLines);
            // WriteAllLines replaces the whole file.
            File.WriteAllLines(SettingsPath, output.ToArray());
        }

        public static string DefaultDatabasePath()
        {
            // Also what LoadUncached substitutes for the legacy default database paths and what
            // Save writes when DatabasePath is null.
            return Path.Combine(SettingsDirectory, "skugallery.db");
        }

        /// <summary>
        /// Null, empty or whitespace-only input returns empty.
        /// </summary>
        public static string NormalizeHomeTabLabel(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Trim().Length == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder(value.Length);
            // Each control character becomes a space before trimming; example: "\tFoto\nA "
            // becomes " Foto A " and then "Foto A".
            foreach (char c in value)
                builder.Append(char.IsControl(c) ? ' ' : c);

            string label = builder.ToString().Trim();
            // A 70-character label is cut to its first 64 characters and trimmed again, so it ends
            // shorter than 64 when the cut lands right after a space.
            if (label.Length > MaxHomeTabLabelLength)
                return label.Substring(0, MaxHomeTabLabelLength).Trim();
            return label;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Password protetta con DPAPI (utente corrente)
        // ─────────────────────────────────────────────────────────────────────
        private static string Protect(string value)
        {
            // DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user can
            // decrypt the result; an empty password, or any encryption error, saves an empty
            // value.
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            try
            {
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(data);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string Unprotect(string value)
        {
            // Whitespace, invalid base64 or data that fails to decrypt all give an empty password
            // instead of an exception.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Conversioni verso le opzioni del core
        // ─────────────────────────────────────────────────────────────────────
        public PhotoSearchOptions ToSearchOptions()
        {
            // A null SeasonFilter becomes empty; PhotoSearchOptions interprets the sort text and
            // the limit.
            return new PhotoSearchOptions
            {
                SortOrder = PhotoSearchOptions.ParseSortOrder(PhotoSortOrder),
                LatestSeasonOnly = LatestSeasonOnly,
                SeasonFilter = SeasonFilter ?? string.Empty,
                Limit = PhotoSearchOptions.NormalizeLimit(PhotoLimit)
            };
        }

        public NamingRule ToNamingRule()
        {
            // Null strings fall back to the same defaults Save writes; the numeric and flag fields
            // pass through as loaded.
            return new NamingRule
            {
                Mode = NamingMode ?? DefaultNamingMode,
                Separator = NamingSeparator ?? DefaultNamingSeparator,
                Pattern = NamingPattern ?? string.Empty,
                FrontTokens = NamingFrontTokens ?? DefaultNamingFrontTokens,
                BackTokens = NamingBackTokens ?? DefaultNamingBackTokens,
                SeasonPrefixLength = NamingSeasonPrefixLength,
                HasSeason = NamingHasSeason,
                HasColor = NamingHasColor,
                SeasonPosition = NamingSeasonPosition,
                SkuPosition = NamingSkuPosition,
                ColorPosition = NamingColorPosition
            };
        }

        public MySqlPhotoSourceOptions ToMySqlOptions()
        {
            // The provider name becomes a value only here, through PhotoDatabaseConnections.Parse;
            // null strings become empty or the table and column defaults.
            return new MySqlPhotoSourceOptions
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
        }

        /// <summary>
        /// Case-insensitive; null or any other text gives false. IsRowPaneTrigger works the same
        /// way for "Row", so "Cell" matches neither.
        /// </summary>
        public static bool IsManualPaneTrigger(string trigger)
        {
            return string.Equals(trigger, "Manual", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRowPaneTrigger(string trigger)
        {
            return string.Equals(trigger, "Row", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeDock(string value)
        {
            // Example: "left" returns "Left"; null, empty or "Middle" returns "Right".
            foreach (string dock in PaneDocks)
            {
                if (string.Equals(value, dock, StringComparison.OrdinalIgnoreCase))
                    return dock;
            }
            return "Right";
        }

        private static string NormalizeTrigger(string value)
        {
            foreach (string trigger in PaneTriggers)
            {
                if (string.Equals(value, trigger, StringComparison.OrdinalIgnoreCase))
                    return trigger;
            }
            return "Manual";
        }

        /// <summary>
        /// Both bounds are inclusive: 160 and 1600 are kept, while 159 or 0 returns fallback.
        /// </summary>
        public static int NormalizePaneSize(int value, int fallback)
        {
            if (value >= 160 && value <= 1600)
                return value;
            return fallback;
        }

        /// <summary>
        /// Normalizes first, so a label made only of whitespace or control characters also gets the
        /// default.
        /// </summary>
        public static string ResolveHomeTabGroupLabel(string value)
        {
            string label = NormalizeHomeTabLabel(value);
            return label.Length != 0 ? label : DefaultHomeTabGroupLabel;
        }

        public static string ResolveHomeTabButtonLabel(string value)
        {
            string label = NormalizeHomeTabLabel(value);
            return label.Length != 0 ? label : DefaultHomeTabButtonLabel;
        }

        /// <summary>
        /// Splits on commas, semicolons, pipes and whitespace, adds a missing leading dot,
        /// lowercases, and drops duplicates while keeping first order. Example: "JPG; .png png"
        /// gives ".jpg, .png". Blank input, or input that is only separators, returns
        /// DefaultPhotoExtensions.
        /// </summary>
        public static string NormalizeExtensions(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultPhotoExtensions;

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> extensions = new List<string>();
            foreach (string raw in value.Split(new char[] { ',', ';', '|', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string extension = raw.Trim();
                if (extension.Length == 0) continue;
                if (!extension.StartsWith(".", StringComparison.Ordinal))
                    extension = "." + extension;
                extension = extension.ToLowerInvariant();
                if (seen.Add(extension))
                    extensions.Add(extension);
            }
            return extensions.Count != 0 ? string.Join(", ", extensions.ToArray()) : DefaultPhotoExtensions;
        }

        /// <summary>
        /// Unlike NormalizeExtensions it does not split on spaces, so an item may contain them; it
        /// keeps the first casing of a duplicate and returns empty instead of a default. Example:
        /// "raw; RAW, old copy" gives "raw, old copy".
        /// </summary>
        public static string NormalizeList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> items = new List<string>();
            foreach (string raw in value.Split(new char[] { ',', ';', '|', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                if (item.Length > 0 && seen.Add(item))
                    items.Add(item);
            }
            return string.Join(", ", items.ToArray());
        }

        private static string FindSettingsPath()
        {
            // Prefers settings.ini in SettingsDirectory, then each legacy path in order; if none
            // exists it returns SettingsPath, so a new file is always created in the current
            // location.
            if (File.Exists(SettingsPath))
                return SettingsPath;
            foreach (string legacy in LegacySettingsPaths)
            {
                if (File.Exists(legacy))
                    return legacy;
            }
            return SettingsPath;
        }

        private static bool IsLegacyDefaultDatabasePath(string value)
        {
            // The comparison is exact text ignoring case, so the same file written another way,
            // such as a relative path, does not match.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] legacyPaths = new string[]
            {
                Path.Combine(appData, "PhotoLensPro", "photolens.db"),
                Path.Combine(appData, "DalraVelPro", "dalravel.db")
            };
            foreach (string legacy in legacyPaths)
            {
                if (string.Equals(value, legacy, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string GuessPhotoFolder()
        {
            // Tries a "foto" folder three, four and five levels above the base directory, then one
            // under My Pictures; the first that exists wins, otherwise the result is empty.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[]
            {
                Path.GetFullPath(Path.Combine(baseDir, "..\\..\\..\\foto")),
                Path.GetFullPath(Path.Combine(baseDir, "..\\..\\..\\..\\foto")),
                Path.GetFullPath(Path.Combine(baseDir, "..\\..\\..\\..\\..\\foto")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "foto")
            };
            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }
            return string.Empty;
        }
    }
}
