/*
 * Locates a localized HTML user guide and turns command-line arguments into an immutable options
 * record for the viewer; the two parts share no state. The guide search tries up to three roots in
 * order: the parent of the folder holding the file named by an add-in registry entry, the parent
 * of the folder holding the running assembly, then a folder under local application data. Within
 * each root it prefers an Italian guide when the current language is Italian, then a plain guide,
 * then an English one. Parsing walks the arguments once, applies switches and their values, and
 * takes the first other argument as the SKU.
 */
using System;
using System.Globalization;
using System.IO;
using DalraVel.Core;
#nullable enable
namespace DalraVel.Viewer
{
    internal static class UserGuide
    {
        /// <summary>
        /// Returns the first guide file found, or null when no root yields one; any exception
        /// during the registry lookup is swallowed so the later fallbacks still run.
        /// </summary>
        internal static string? FindPath()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\DalraVel.ExcelAddIn"))
                {
                    if (Uri.TryCreate((key?.GetValue("Manifest") as string)?.Split('|')[0], UriKind.Absolute, out Uri? manifest) &&
                        manifest.IsFile)
                    {
                        // GetDirectoryName returns null for a drive root, and Under turns a null
                        // root into a null result.
                        string? fromExcel = Under(Path.GetDirectoryName(Path.GetDirectoryName(manifest.LocalPath)));
                        if (fromExcel != null)
                        {
                            return fromExcel;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when the registry key or value is missing, is not a file URI, the lookup
            // threw, or no guide exists under that root.
            string? fromViewer = Under(Path.GetDirectoryName(Path.GetDirectoryName(typeof(UserGuide).Assembly.Location)));
            if (fromViewer != null)
            {
                return fromViewer;
            }

            // The last fallback; its null result becomes the result of FindPath.
            return Under(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SkuGallery Pro"));
        }

        /// <summary>
        /// A blank root yields null without touching the file system, so callers can pass unchecked
        /// GetDirectoryName results.
        /// </summary>
        private static string? Under(string? root)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }
            // The Italian file is only considered for the Italian language; every other language
            // starts with Guide.html and ends with Guide.en.html.
            if (Text.Current == AppLanguage.Italian)
            {
                string italian = Path.Combine(root, "Guide", "Guide.it.html");
                if (File.Exists(italian))
                {
                    return italian;
                }
            }
            string native = Path.Combine(root, "Guide", "Guide.html");
            if (File.Exists(native))
            {
                return native;
            }
            string english = Path.Combine(root, "Guide", "Guide.en.html");
            return File.Exists(english) ? english : null;
        }
    }
    /// <summary>
    /// Represents immutable options for the SKU Gallery viewer.
    /// </summary>
    /// <param name="Sku">The SKU, or null or empty when the window must ask for it.</param>
    /// <param name="DatabasePath">The database path.</param>
    /// <param name="PhotoFolder">Optional photo folder to index or reindex.</param>
    /// <param name="Reindex">Whether indexing must be refreshed before opening.</param>
    /// <param name="ReindexOnly">Whether only reindexing is requested.</param>
    /// <param name="PhotoExtensions">Comma-separated extensions to include, or null for the saved ones.</param>
    /// <param name="PhotoExcludeContains">Comma-separated text fragments to exclude from file names, or null for the saved ones.</param>
    /// <param name="SkuListPath">Optional external SKU list.</param>
    /// <param name="ReportTsvPath">Optional TSV report path.</param>
    /// <param name="ProgressFilePath">Optional progress file path.</param>
    /// <param name="SettingsMode">Whether the window must open the settings dialog.</param>
    /// <param name="AboutMode">Whether the window must open the about dialog.</param>
    /// <param name="LicenseMode">Whether the window must open the license dialog.</param>
    /// <param name="OwnerWindowHandle">The parent window handle, or zero.</param>
    public sealed record ViewerOptions(string? Sku, string DatabasePath, string? PhotoFolder, bool Reindex, bool ReindexOnly, string? PhotoExtensions, string? PhotoExcludeContains, string? SkuListPath, string? ReportTsvPath, string? ProgressFilePath, bool SettingsMode, bool AboutMode, bool LicenseMode, long OwnerWindowHandle)
    {
        /// <summary>
        /// Parses options from command-line arguments.
        /// </summary>
        public static ViewerOptions Parse(string[] args)
        {
            string? sku = null;
            // The database defaults to a file under the roaming application data folder, and --db
            // replaces it.
            string databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkuGalleryPro", "skugallery.db");
            string? photoFolder = null;
            bool reindex = false;
            bool reindexOnly = false;
            string? photoExtensions = null;
            string? photoExcludeContains = null;
            string? skuListPath = null;
            string? reportTsvPath = null;
            string? progressFilePath = null;
            bool settingsMode = false;
            bool aboutMode = false;
            bool licenseMode = false;
            long ownerWindowHandle = 0;
            // Value switches consume the next argument through ++i and continue. A value switch
            // that is the last argument has no value, so it breaks out of the switch and can
            // itself become the SKU; for example, ["--db"] alone yields SKU "--db".
            for (int i = 0; i < args.Length; i++)
            {
                // Switch names match case-insensitively, so "--DB" and "--db" behave the same.
                switch (args[i].ToLowerInvariant())
                {
                    // When a switch is repeated, the last value wins.
                    case "--db":
                        if (i + 1 < args.Length)
                        {
                            databasePath = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--photos":
                        if (i + 1 < args.Length)
                        {
                            photoFolder = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--reindex":
                        reindex = true;
                        continue;
                    case "--reindex-only":
                        // A reindex-only request also sets reindex, so code that checks only
                        // Reindex still refreshes the index.
                        reindex = true;
                        reindexOnly = true;
                        continue;
                    case "--extensions":
                        if (i + 1 < args.Length)
                        {
                            photoExtensions = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--exclude-containing":
                        if (i + 1 < args.Length)
                        {
                            photoExcludeContains = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--sku-list":
                        if (i + 1 < args.Length)
                        {
                            skuListPath = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--report-tsv":
                        if (i + 1 < args.Length)
                        {
                            reportTsvPath = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--progress-file":
                        if (i + 1 < args.Length)
                        {
                            progressFilePath = CleanArg(args[++i]);
                            continue;
                        }
                        break;
                    case "--settings":
                        settingsMode = true;
                        continue;
                    case "--about":
                        aboutMode = true;
                        continue;
                    case "--license":
                    case "--licence":
                        licenseMode = true;
                        continue;
                    case "--owner":
                        if (i + 1 < args.Length)
                        {
                            // On a failed parse, TryParse sets the handle to 0, the same as no
                            // owner.
                            long.TryParse(CleanArg(args[++i]), NumberStyles.Integer, CultureInfo.InvariantCulture, out ownerWindowHandle);
                            continue;
                        }
                        break;
                }
                // Only the first argument that is not a recognized switch becomes the SKU; unknown
                // switches count too. For ["ABC", "--db", "x.db", "DEF"], the SKU is "ABC", the
                // database is "x.db", and "DEF" is ignored.
                if (sku == null)
                {
                    sku = CleanArg(args[i]);
                }
            }
            return new ViewerOptions(sku, databasePath, photoFolder, reindex, reindexOnly, photoExtensions, photoExcludeContains, skuListPath, reportTsvPath, progressFilePath, settingsMode, aboutMode, licenseMode, ownerWindowHandle);
        }

        /// <summary>
        /// Trims surrounding whitespace first, then every leading and trailing double quote, so '
        /// "C:\a b" ' becomes C:\a b, but whitespace inside the quotes stays.
        /// </summary>
        private static string CleanArg(string value) => value.Trim().Trim('"');
    }
    /// <summary>
    /// Information is the first member and so the default value of this enum.
    /// </summary>
    internal enum SkuGalleryDialogKind
    {
        Information,
        Warning
    }
}
