/*
 * Runs the add-in's Excel commands: opening the photo pane or the external viewer for the active
 * cell's code, and rebuilding the photo index in a separate worker process whose progress the
 * ribbon shows. A reindex request checks the settings first, then checks whether the stored index
 * is still fresh. Freshness needs a matching SHA-256 signature of the index-related settings plus
 * one of two things: a folder watcher that has seen no change, or an index younger than ten
 * minutes. Otherwise the worker is launched on a background task. Its progress arrives through
 * standard-output lines and through a temporary progress file polled every 250 ms, and the ribbon
 * getters and status setters take IndexStatusLock. Startup arms the watcher; Shutdown sets a flag
 * that the background loop, ribbon refreshes and posted messages check, kills any running worker
 * and disposes the watcher.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalraVel.Core;
using DalraVel.Viewer;
using Excel = Microsoft.Office.Interop.Excel;

namespace DalraVel.ExcelAddIn
{
    internal static partial class AddInActions
    {
        /// <summary>
        /// Set while a worker run is in progress and read or written under IndexStatusLock; while
        /// it is set, ReindexPhotos refuses a second run.
        /// </summary>
        private static bool isIndexing;
        /// <summary>
        /// Cleared by Startup and set first thing in Shutdown; the polling loop, ribbon refreshes
        /// and posted messages check it so nothing touches Excel after shutdown begins.
        /// </summary>
        private static bool isShuttingDown;
        /// <summary>
        /// Keeps a second "select a cell" message from opening while the first one is still
        /// showing.
        /// </summary>
        private static bool isAskingForCell;
        /// <summary>
        /// Always kept within 0 to 100 by SetIndexStatus.
        /// </summary>
        private static int indexPercent;
        /// <summary>
        /// Taken from the worker's 100% progress message, and saved to settings only when the
        /// worker exits with code 0; reset to zero before each run.
        /// </summary>
        private static int indexedPhotoCount;
        /// <summary>
        /// Deadline of the temporary ribbon notice; MinValue means no notice is active.
        /// </summary>
        private static DateTime indexNoticeUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Worker of the current run, kept so Shutdown can kill it; assigned only after a
        /// successful start and cleared in the run's finally block.
        /// </summary>
        private static Process runningIndexProcess;
        /// <summary>
        /// Watches the photo folder so an unchanged folder can vouch that the last index is still
        /// current.
        /// </summary>
        private static FileSystemWatcher indexWatcher;
        /// <summary>
        /// Signature of the settings the watcher was armed for; it must equal the current signature
        /// before the watcher may vouch.
        /// </summary>
        private static string indexWatcherSignature = string.Empty;
        // Without a watcher nothing vouches for the folder, so the state starts dirty.
        private static bool indexWatcherDirty = true;
        /// <summary>
        /// Latest message text from the worker while a run is in progress.
        /// </summary>
        private static string indexMessage = string.Empty;
        /// <summary>
        /// Notice lines that replace the idle status text until indexNoticeUntilUtc passes.
        /// </summary>
        private static string indexNoticePrimary = string.Empty;
        private static string indexNoticeSecondary = string.Empty;
        /// <summary>
        /// Guards the running flag, percent, message and notice fields as one snapshot.
        /// </summary>
        private static readonly object IndexStatusLock = new object();
        /// <summary>
        /// Guards only runningIndexProcess, so Shutdown can read it while the background task sets
        /// or clears it.
        /// </summary>
        private static readonly object IndexProcessLock = new object();
        /// <summary>
        /// Guards the watcher, its signature and its dirty flag; the watcher events take it too.
        /// </summary>
        private static readonly object IndexWatcherLock = new object();
        // Without a clean watcher (after Excel restarts) an index younger than this is trusted.
        private static readonly TimeSpan FreshIndexSkipWindow = TimeSpan.FromMinutes(10);

        // ── Report state ────────────────────────────────────────────
        private static volatile bool isReporting;
        /// <summary>
        /// Percentage shown as "Report N%" while isReporting is set; read under ReportStatusLock.
        /// </summary>
        private static int reportPercent;
        private static string reportMessage = string.Empty;
        private static readonly object ReportStatusLock = new object();

        private const double PixelsPerPoint = 1.3333333333333333;
        private const double NominalPointsPerColumnUnit = 5.25;
        private const long JpegQuality = 85L;
        private const int MaxColumnWidthSteps = 30;
        private const double RowHeightMargin = 1.05;
        private const double MaxWidthToHeightRatio = 0.8381112984822934;

        /// <summary>
        /// Reads the volatile flag directly, without taking ReportStatusLock.
        /// </summary>
        public static bool IsReporting
        {
            get { return isReporting; }
        }

        /// <summary>
        /// Returns an empty string when no report is running, so the ribbon line goes blank.
        /// </summary>
        public static string ReportPrimaryStatusText
        {
            get
            {
                lock (ReportStatusLock)
                {
                    return isReporting
                        ? string.Format(CultureInfo.InvariantCulture, "Report {0}%", reportPercent)
                        : string.Empty;
                }
            }
        }

        /// <summary>
        /// A blank report message shows as "Working" while a report runs.
        /// </summary>
        public static string ReportSecondaryStatusText
        {
            get
            {
                lock (ReportStatusLock)
                {
                    if (!isReporting)
                    {
                        return string.Empty;
                    }
                    return string.IsNullOrWhiteSpace(reportMessage) ? "Working" : reportMessage;
                }
            }
        }

        /// <summary>
        /// Takes the status lock so callers on any thread see the flag as last written by
        /// SetIndexStatus or ShowIndexNotice.
        /// </summary>
        public static bool IsIndexing
        {
            get
            {
                lock (IndexStatusLock)
                {
                    return isIndexing;
                }
            }
        }

        /// <summary>
        /// While running the result reads like "Indexing 40% - Scanning"; when idle it comes from
        /// the saved settings through FormatLastIndexStatus.
        /// </summary>
        public static string IndexStatusText
        {
            get
            {
                lock (IndexStatusLock)
                {
                    return isIndexing
                        ? string.Format("Indexing {0}% - {1}", indexPercent, indexMessage)
                        : FormatLastIndexStatus();
                }
            }
        }

        /// <summary>
        /// An active notice replaces only the idle text; during a run the percentage always wins.
        /// </summary>
        public static string IndexPrimaryStatusText
        {
            get
            {
                lock (IndexStatusLock)
                {
                    if (!isIndexing && HasActiveIndexNotice())
                    {
                        return indexNoticePrimary;
                    }
                    return isIndexing
                        ? string.Format(CultureInfo.InvariantCulture, "Indexing {0}%", indexPercent)
                        : FormatLastIndexPrimaryStatus();
                }
            }
        }

        /// <summary>
        /// Uses the same precedence as the primary text; during a run,
        /// FormatRunningIndexSecondaryStatus condenses the worker's message.
        /// </summary>
        public static string IndexSecondaryStatusText
        {
            get
            {
                lock (IndexStatusLock)
                {
                    if (!isIndexing && HasActiveIndexNotice())
                    {
                        return indexNoticeSecondary;
                    }
                    return isIndexing
                        ? FormatRunningIndexSecondaryStatus(indexPercent, indexMessage)
                        : FormatLastIndexSecondaryStatus();
                }
            }
        }

        /// <summary>
        /// Arms the watcher without assuming it is clean, so after Excel starts only the ten-minute
        /// age window can skip a reindex until one run succeeds.
        /// </summary>
        public static void Startup()
        {
            isShuttingDown = false;
            ArmIndexWatcher(AddInSettings.Load(), false);
        }

        /// <summary>
        /// The flag is set first so the polling loop sees it within 250 ms and returns without
        /// saving; the process is read under its lock but killed outside it, and a failure to kill,
        /// such as an already exited worker, is ignored.
        /// </summary>
        public static void Shutdown()
        {
            isShuttingDown = true;
            lock (IndexStatusLock)
            {
                isIndexing = false;
                indexMessage = string.Empty;
            }

            Process process = null;
            lock (IndexProcessLock)
            {
                process = runningIndexProcess;
            }

            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
            }

            DesktopWindows.Shutdown();
            DisposeIndexWatcher();
        }

        /// <summary>
        /// An empty cell opens the pane with the search box focused; if the pane is off or
        /// declines, only a message appears and the viewer is not launched. A filled cell goes to
        /// the pane, or else to the external viewer.
        /// </summary>
        public static void OpenPhotoFromActiveCell()
        {
            var sku = GetActiveCellText();
            var settings = AddInSettings.Load();

            if (string.IsNullOrWhiteSpace(sku))
            {
                if (settings.UseTaskPane && ShowPhotoPane(string.Empty, focusSearch: true))
                {
                    return;
                }
                if (isAskingForCell)
                {
                    return;
                }
                // Cleared in finally so the guard resets even if the message box throws.
                isAskingForCell = true;
                try
                {
                    ShowExcelMessage("Select a cell with a SKU or model code.", MessageBoxIcon.Information);
                }
                finally
                {
                    isAskingForCell = false;
                }
                return;
            }

            // The cell text is passed untrimmed here, unlike OpenSearchFromActiveCellOrPrompt.
            if (settings.UseTaskPane && ShowPhotoPane(sku, focusSearch: false))
            {
                return;
            }

            LaunchViewer(sku);
        }

        /// <summary>
        /// Returns false when the add-in instance is null or its pane declines, so every caller
        /// falls back to the viewer or a message.
        /// </summary>
        internal static bool ShowPhotoPane(string sku, bool focusSearch)
        {
            var thisAddIn = Globals.ThisAddIn;
            return thisAddIn != null && thisAddIn.ShowPhotoPane(sku, focusSearch);
        }

        /// <summary>
        /// Opens a blank search in the pane when enabled, otherwise in the external viewer.
        /// </summary>
        public static void OpenSearch()
        {
            if (AddInSettings.Load().UseTaskPane && ShowPhotoPane(string.Empty, focusSearch: true))
            {
                return;
            }

            LaunchViewer(string.Empty);
        }

        /// <summary>
        /// Unlike OpenPhotoFromActiveCell, an empty cell still launches the viewer, the value is
        /// trimmed, and the search box gets focus only when there is no code.
        /// </summary>
        public static void OpenSearchFromActiveCellOrPrompt()
        {
            var activeValue = GetActiveCellText();
            var sku = string.IsNullOrWhiteSpace(activeValue)
                ? string.Empty
                : activeValue.Trim();

            if (AddInSettings.Load().UseTaskPane && ShowPhotoPane(sku, focusSearch: sku.Length == 0))
            {
                return;
            }

            LaunchViewer(sku);
        }

        /// <summary>
        /// Checks run in this order: shutdown, a run already in progress, a valid photo folder, a
        /// fresh index (skipped when Ctrl is held), a worker found on disk, and only then the
        /// launch.
        /// </summary>
        public static void ReindexPhotos()
        {
            if (isShuttingDown)
            {
                return;
            }

            if (IsIndexing)
            {
                ShowExcelMessage("Indexing is already running in the background.", MessageBoxIcon.Information);
                return;
            }

            var settings = AddInSettings.Load();
            if (!EnsureSettings(settings))
            {
                return;
            }

            // The notice lasts two seconds and shows the count saved by the last successful run,
            // e.g. "1,234 photos".
            if (CanUseFreshIndex(settings))
            {
                ShowIndexNotice(
                    "Index up to date",
                    string.Format(CultureInfo.InvariantCulture, "{0:N0} photos", settings.LastIndexedPhotoCount),
                    TimeSpan.FromSeconds(2));
                return;
            }

            var workerPath = FindWorkerPath();
            if (workerPath == null)
            {
                ShowWorkerMissing();
                return;
            }

            // Each run gets a new GUID-named file, so a progress file left over from an earlier
            // run is never read as current.
            var progressFolder = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
            Directory.CreateDirectory(progressFolder);
            var progressPath = Path.Combine(progressFolder, "index-progress-" + Guid.NewGuid().ToString("N") + ".txt");

            // Extensions and the exclusion list are normalized exactly as CreateIndexSignature
            // does, so the saved signature describes what the worker actually indexed.
            var arguments = string.Format(
                "--db {0} --photos {1} --extensions {2} --exclude-containing {3} --reindex-only --progress-file {4}",
                QuoteArg(settings.DatabasePath),
                QuoteArg(settings.PhotoFolder),
                QuoteArg(AddInSettings.NormalizeExtensions(settings.PhotoExtensions)),
                QuoteArg(AddInSettings.NormalizeList(settings.PhotoExcludeContains)),
                QuoteArg(progressPath));

            // Reset so that a run which never reports 100% saves zero instead of the previous
            // run's count.
            indexedPhotoCount = 0;
            SetIndexStatus(true, 0, "Starting");
            // Captured on the calling thread so the background task can post its error message
            // back; when it is null, PostMessage shows the message directly.
            var uiContext = SynchronizationContext.Current;
            Task.Run(() => RunIndexProcess(workerPath, arguments, progressPath, uiContext));
        }

        /// <summary>
        /// Swallows only IO and access errors; any other exception reaches the caller, unlike
        /// TryDeleteFile.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// An empty cell's Value2 is null and becomes an empty string; numbers become their default
        /// string form.
        /// </summary>
        private static string GetActiveCellText()
        {
            Excel.Range range = Globals.ThisAddIn.Application.ActiveCell;
            if (range == null)
            {
                return string.Empty;
            }

            object value = range.Value2;
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// A missing or blank photo folder opens the settings tool and returns false, so the
        /// reindex stops before any worker starts.
        /// </summary>
        private static bool EnsureSettings(AddInSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.PhotoFolder) && Directory.Exists(settings.PhotoFolder))
            {
                return true;
            }

            ShowExcelMessage("Choose the photo folder in Settings.", MessageBoxIcon.Information);
            LaunchViewerTool("--settings", "Settings");
            return false;
        }

        /// <summary>
        /// Applies everything ApplySettingsChangesWithoutShortcut does, then the shortcut settings.
        /// </summary>
        private static void ApplySettingsChanges()
        {
            ApplySettingsChangesWithoutShortcut();
            ApplyShortcutSettings();
        }

        /// <summary>
        /// Refreshes runtime state that depends on persisted settings:
        /// index watcher, context menu, license, language, task pane and ribbon.
        /// </summary>
        private static void ApplySettingsChangesWithoutShortcut()
        {
            // Re-arms without assuming clean: an unchanged folder and signature keep the existing
            // watcher and its dirty state, while any change recreates it dirty.
            ArmIndexWatcher(AddInSettings.Load(), false);
            ApplyContextMenuSettings();
            LicenseGate.Invalidate();
            Text.Use(AddInSettings.Load().Language);
            ApplyTaskPaneSettings();
            DalraVelRibbon.RefreshIndexStatus();
            DalraVelRibbon.RefreshHomeGroup();
        }

        /// <summary>
        /// Exceptions are swallowed so a failing shortcut step cannot break the settings apply.
        /// </summary>
        private static void ApplyShortcutSettings()
        {
            try
            {
                Globals.ThisAddIn.ApplyShortcutSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exceptions are swallowed so the later license, language, pane and ribbon steps still
        /// run.
        /// </summary>
        private static void ApplyContextMenuSettings()
        {
            try
            {
                Globals.ThisAddIn.ApplyContextMenuSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exceptions are swallowed so the ribbon refreshes that follow still happen.
        /// </summary>
        private static void ApplyTaskPaneSettings()
        {
            try
            {
                Globals.ThisAddIn.ApplyTaskPaneSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Quotes one argument for Windows command-line parsing: each quote becomes \", and
        /// trailing backslashes are doubled so they don't escape the closing quote. For example,
        /// C:\Photos\ becomes "C:\Photos\\", and null becomes "".
        /// </summary>
        private static string QuoteArg(string value)
        {
            var text = (value ?? string.Empty).Replace("\"", "\\\"");
            var trailingBackslashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text + new string('\\', trailingBackslashes) + "\"";
        }

        /// <summary>
        /// Runs on a thread-pool task. Standard output and the progress file both feed
        /// HandleIndexProgressLine, and standard error is collected for the failure message.
        /// Success saves the last index and clears the running state; any exception sets "Index
        /// error" and posts a warning unless shutting down. The finally block always clears the
        /// process reference and deletes the progress file.
        /// </summary>
        private static void RunIndexProcess(string workerPath, string arguments, string progressPath, SynchronizationContext uiContext)
        {
            var errors = new System.Text.StringBuilder();
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(workerPath, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // Output lines arrive on a thread the Process class supplies, not on this
                    // task's thread.
                    process.OutputDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            HandleIndexProgressLine(e.Data);
                        }
                    };
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            // Locked because error lines are appended on another thread while this
                            // method later reads the builder.
                            lock (errors)
                            {
                                errors.AppendLine(e.Data);
                            }
                        }
                    };

                    if (!process.Start())
                    {
                        throw new InvalidOperationException("The indexing process did not start.");
                    }
                    // Published only after Start succeeds, so Shutdown never tries to kill a
                    // process that never started.
                    lock (IndexProcessLock)
                    {
                        runningIndexProcess = process;
                    }

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // The 250 ms wait sets how often shutdown is checked and the progress file is
                    // re-read.
                    while (!process.WaitForExit(250))
                    {
                        if (isShuttingDown)
                        {
                            TryKillProcess(process);
                            // Returning skips SaveLastIndex and the status reset, but the finally
                            // block still clears the process and deletes the file.
                            return;
                        }
                        ReadLatestProgress(progressPath);
                    }
                    // The wait without a timeout also waits for the last lines of standard error.
                    process.WaitForExit();

                    // This last read catches a 100% line written just before exit, which sets
                    // indexedPhotoCount before it is saved.
                    ReadLatestProgress(progressPath);

                    // The worker's standard-error text becomes the user-facing message; if it is
                    // empty, a generic hint about the photo folder is shown.
                    if (process.ExitCode != 0)
                    {
                        var message = errors.ToString().Trim();
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Check the photo folder in Settings." : message);
                    }
                }

                // Runs after the using block has disposed the process, and only on exit code 0.
                SaveLastIndex(indexedPhotoCount);
                SetIndexStatus(false, 100, string.Empty);
            }
            catch (Exception ex)
            {
                SetIndexStatus(false, 0, "Index error");
                if (!isShuttingDown)
                {
                    PostMessage(uiContext, "Could not rebuild the index: " + ex.Message, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                lock (IndexProcessLock)
                {
                    runningIndexProcess = null;
                }
                TryDeleteFile(progressPath);
            }
        }

        /// <summary>
        /// Errors are swallowed, for example when the worker has the file mid-write; the next 250
        /// ms poll tries again.
        /// </summary>
        private static void ReadLatestProgress(string progressPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(progressPath) || !File.Exists(progressPath))
                {
                    return;
                }

                string latest = ReadLastProgressLine(progressPath);

                if (!string.IsNullOrWhiteSpace(latest))
                {
                    HandleIndexProgressLine(latest);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-reads the whole file on each poll with FileShare.ReadWrite so the worker can keep
        /// writing; returns the last non-blank line, or null for an empty file.
        /// </summary>
        private static string ReadLastProgressLine(string progressPath)
        {
            string latest = null;
            using (var stream = new FileStream(progressPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        latest = line;
                    }
                }
            }
            return latest;
        }

        /// <summary>
        /// Expects "PROGRESS|percent|message" with the prefix in any case. The split is capped at
        /// three parts, so the message may itself contain '|'. For example, "PROGRESS|100|Indexed
        /// 1,234 photos" sets the count to 1234 and ends the running state at 100%.
        /// </summary>
        private static void HandleIndexProgressLine(string line)
        {
            if (!line.StartsWith("PROGRESS|", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var parts = line.Split(new[] { '|' }, 3);
            if (parts.Length < 3)
            {
                return;
            }

            int percent;
            if (!int.TryParse(parts[1], out percent))
            {
                return;
            }

            // Only a line at 100% or more updates the saved count; earlier lines leave it alone.
            if (percent >= 100)
            {
                indexedPhotoCount = ExtractPhotoCount(parts[2]);
            }

            // A line at 100% marks the run finished even before the process exits; values outside
            // 0 to 100 are clamped by SetIndexStatus.
            SetIndexStatus(percent < 100, percent, parts[2]);
        }

        /// <summary>
        /// A running state also clears any notice so it cannot hide live progress; the ribbon
        /// refresh happens outside the lock.
        /// </summary>
        private static void SetIndexStatus(bool running, int percent, string message)
        {
            lock (IndexStatusLock)
            {
                isIndexing = running;
                indexPercent = Math.Max(0, Math.Min(100, percent));
                indexMessage = string.IsNullOrWhiteSpace(message) ? string.Empty : message;
                if (running)
                {
                    ClearIndexNotice();
                }
            }

            if (!isShuttingDown)
            {
                DalraVelRibbon.RefreshIndexStatus();
            }
        }

        /// <summary>
        /// Also clears the running state and sets the percent to 100, because the notice stands in
        /// for a completed index.
        /// </summary>
        private static void ShowIndexNotice(string primary, string secondary, TimeSpan duration)
        {
            lock (IndexStatusLock)
            {
                isIndexing = false;
                indexPercent = 100;
                indexMessage = string.Empty;
                indexNoticePrimary = primary ?? string.Empty;
                indexNoticeSecondary = secondary ?? string.Empty;
                indexNoticeUntilUtc = DateTime.UtcNow.Add(duration);
            }

            if (!isShuttingDown)
            {
                DalraVelRibbon.RefreshIndexStatus();
            }

            // Each notice starts its own timer. An older timer that fires after a newer notice has
            // moved the deadline later finds the deadline still ahead and leaves the newer notice
            // alone.
            Task.Delay(duration).ContinueWith(delegate
            {
                lock (IndexStatusLock)
                {
                    if (DateTime.UtcNow < indexNoticeUntilUtc)
                    {
                        return;
                    }
                    ClearIndexNotice();
                }

                if (!isShuttingDown)
                {
                    DalraVelRibbon.RefreshIndexStatus();
                }
            });
        }

        /// <summary>
        /// Reads notice fields without locking; both callers already hold IndexStatusLock.
        /// </summary>
        private static bool HasActiveIndexNotice()
        {
            return DateTime.UtcNow < indexNoticeUntilUtc
                && (!string.IsNullOrWhiteSpace(indexNoticePrimary) || !string.IsNullOrWhiteSpace(indexNoticeSecondary));
        }

        /// <summary>
        /// Callers hold IndexStatusLock; MinValue makes HasActiveIndexNotice false immediately.
        /// </summary>
        private static void ClearIndexNotice()
        {
            indexNoticeUntilUtc = DateTime.MinValue;
            indexNoticePrimary = string.Empty;
            indexNoticeSecondary = string.Empty;
        }

        /// <summary>
        /// Takes the first run of digits, skipping commas, dots and whitespace once the run has
        /// started, and stops at the first other character. "Indexed 1,234 photos" gives 1234,
        /// "Found 12 of 30" gives 12, and a number too large for int gives 0.
        /// </summary>
        private static int ExtractPhotoCount(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return 0;
            }

            var digits = new System.Text.StringBuilder();
            foreach (var c in message)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                    continue;
                }
                if (c == ',' || c == '.' || char.IsWhiteSpace(c))
                {
                    if (digits.Length > 0)
                    {
                        continue;
                    }
                }
                if (digits.Length > 0)
                {
                    break;
                }
            }

            int count;
            return int.TryParse(digits.ToString(), out count) ? count : 0;
        }

        /// <summary>
        /// Reloads settings fresh before stamping the time, count and signature, then arms the
        /// watcher as clean so later requests can skip while the folder stays unchanged.
        /// </summary>
        private static void SaveLastIndex(int photoCount)
        {
            var settings = AddInSettings.Load();
            settings.LastIndexedAtUtc = DateTime.UtcNow;
            settings.LastIndexedPhotoCount = Math.Max(0, photoCount);
            settings.LastIndexSignature = CreateIndexSignature(settings);
            settings.Save();
            ArmIndexWatcher(settings, true);
        }

        /// <summary>
        /// Forces a rebuild when Ctrl is held, when there is no earlier index, no signature, or no
        /// database file, or when the settings signature changed. Otherwise a clean matching
        /// watcher trusts the index outright. Without one, the index must be between zero and ten
        /// minutes old: five minutes returns true, eleven returns false, and a future timestamp
        /// returns false.
        /// </summary>
        private static bool CanUseFreshIndex(AddInSettings settings)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                return false;
            }

            if (!settings.LastIndexedAtUtc.HasValue)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(settings.LastIndexSignature) ||
                string.IsNullOrWhiteSpace(settings.DatabasePath) ||
                !File.Exists(settings.DatabasePath))
            {
                return false;
            }

            var currentSignature = CreateIndexSignature(settings);
            if (!string.Equals(settings.LastIndexSignature, currentSignature, StringComparison.Ordinal))
            {
                return false;
            }

            if (CanTrustCleanWatcher(currentSignature))
            {
                return true;
            }

            var age = DateTime.UtcNow - settings.LastIndexedAtUtc.Value.ToUniversalTime();
            if (age < TimeSpan.Zero || age > FreshIndexSkipWindow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when a FileSystemWatcher is armed on the photo folder,
        /// nothing in that folder has changed since the last index, and the
        /// armed signature matches the caller's computed settings signature.
        /// </summary>
        private static bool CanTrustCleanWatcher(string signature)
        {
            // All three fields are read under one lock so the dirty flag and signature match the
            // same watcher.
            lock (IndexWatcherLock)
            {
                return indexWatcher != null
                    && !indexWatcherDirty
                    && string.Equals(indexWatcherSignature, signature, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// In MySQL mode, or with a missing folder, any watcher is removed and the state becomes
        /// dirty. For the same folder and signature the watcher is kept, and assumeClean can only
        /// mark it clean, never dirty. Otherwise a new watcher is built, starting dirty unless
        /// assumeClean is set; if creation fails, no watcher remains.
        /// </summary>
        private static void ArmIndexWatcher(AddInSettings settings, bool assumeClean)
        {
            var signature = CreateIndexSignature(settings);
            var folder = NormalizePathForWatcher(settings.PhotoFolder);

            lock (IndexWatcherLock)
            {
                if (settings.UseMySql || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    DisposeIndexWatcherLocked();
                    return;
                }

                if (indexWatcher != null &&
                    string.Equals(indexWatcher.Path, folder, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(indexWatcherSignature, signature, StringComparison.Ordinal))
                {
                    if (assumeClean)
                    {
                        indexWatcherDirty = false;
                    }
                    return;
                }

                DisposeIndexWatcherLocked();
                try
                {
                    // Watches all subfolders and reacts to name, folder-name, size and write-time
                    // changes of any file.
                    indexWatcher = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        Filter = "*.*",
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
                    };
                    indexWatcher.Created += MarkIndexWatcherDirty;
                    indexWatcher.Changed += MarkIndexWatcherDirty;
                    indexWatcher.Deleted += MarkIndexWatcherDirty;
                    indexWatcher.Renamed += MarkIndexWatcherDirty;
                    // An Error event, such as a buffer overflow, means changes may have been lost,
                    // so it marks the state dirty as well.
                    indexWatcher.Error += MarkIndexWatcherFailed;
                    indexWatcher.EnableRaisingEvents = true;
                    indexWatcherSignature = signature;
                    indexWatcherDirty = !assumeClean;
                }
                catch
                {
                    DisposeIndexWatcherLocked();
                }
            }
        }

        private static void MarkIndexWatcherDirty(object sender, FileSystemEventArgs e)
        {
            lock (IndexWatcherLock)
            {
                indexWatcherDirty = true;
            }
        }

        private static void MarkIndexWatcherFailed(object sender, ErrorEventArgs e)
        {
            lock (IndexWatcherLock)
            {
                indexWatcherDirty = true;
            }
        }

        /// <summary>
        /// Trailing separators are trimmed so "C:\Photos\" and "C:\Photos" compare equal to the
        /// watcher's Path; if GetFullPath throws, the trimmed input is used.
        /// </summary>
        private static string NormalizePathForWatcher(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }
            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        private static void DisposeIndexWatcher()
        {
            lock (IndexWatcherLock)
            {
                DisposeIndexWatcherLocked();
            }
        }

        /// <summary>
        /// Callers must hold IndexWatcherLock. Clearing the signature and marking dirty makes
        /// CanTrustCleanWatcher false until the watcher is re-armed.
        /// </summary>
        private static void DisposeIndexWatcherLocked()
        {
            if (indexWatcher != null)
            {
                try
                {
                    indexWatcher.EnableRaisingEvents = false;
                    indexWatcher.Dispose();
                }
                catch
                {
                }
            }

            indexWatcher = null;
            indexWatcherSignature = string.Empty;
            indexWatcherDirty = true;
        }

        /// <summary>
        /// Joins every index-related setting with newlines, hashes the text with SHA-256 and
        /// returns Base64 (44 characters). A change to any listed field makes the saved index count
        /// as stale.
        /// </summary>
        private static string CreateIndexSignature(AddInSettings settings)
        {
            var value = string.Join("\n", new[]
            {
                NormalizePathForSignature(settings.PhotoFolder),
                NormalizePathForSignature(settings.DatabasePath),
                AddInSettings.NormalizeExtensions(settings.PhotoExtensions),
                AddInSettings.NormalizeList(settings.PhotoExcludeContains),
                settings.UseMySql ? "mysql" : "folder",
                settings.NamingMode ?? string.Empty,
                settings.NamingSeparator ?? string.Empty,
                settings.NamingFieldOrder ?? string.Empty,
                settings.NamingPattern ?? string.Empty,
                settings.NamingFrontTokens ?? string.Empty,
                settings.NamingBackTokens ?? string.Empty,
                settings.NamingSeasonPrefixLength.ToString(CultureInfo.InvariantCulture)
            });

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// Upper-casing makes paths that differ only in case produce the same signature.
        /// </summary>
        private static string NormalizePathForSignature(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            }
            catch
            {
                return path.Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Loads settings on every call, so each ribbon query reflects the latest saved index.
        /// </summary>
        private static string FormatLastIndexStatus()
        {
            var settings = AddInSettings.Load();
            if (!settings.LastIndexedAtUtc.HasValue)
            {
                return "Last index: never";
            }

            var local = settings.LastIndexedAtUtc.Value.ToLocalTime();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Last index: {0:dd MMM yyyy HH:mm} - {1:N0} photos",
                local,
                settings.LastIndexedPhotoCount);
        }

        /// <summary>
        /// Returns "Not indexed yet", then "Settings changed", then the update time, in that order
        /// of precedence.
        /// </summary>
        private static string FormatLastIndexPrimaryStatus()
        {
            var settings = AddInSettings.Load();
            if (!settings.LastIndexedAtUtc.HasValue)
            {
                return "Not indexed yet";
            }

            if (SettingsChangedSinceIndex(settings))
            {
                return "Settings changed";
            }

            var local = settings.LastIndexedAtUtc.Value.ToLocalTime();
            return string.Format(CultureInfo.InvariantCulture, "Updated {0:dd MMM HH:mm}", local);
        }

        /// <summary>
        /// Any stale state asks the user to run Reindex; otherwise it shows the saved photo count.
        /// </summary>
        private static string FormatLastIndexSecondaryStatus()
        {
            var settings = AddInSettings.Load();
            if (!settings.LastIndexedAtUtc.HasValue)
            {
                return "Run Reindex";
            }

            if (SettingsChangedSinceIndex(settings))
            {
                return "Run Reindex";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:N0} photos", settings.LastIndexedPhotoCount);
        }

        /// <summary>
        /// In MySQL mode, or with no saved signature, the settings never count as changed.
        /// </summary>
        private static bool SettingsChangedSinceIndex(AddInSettings settings)
        {
            if (settings.UseMySql || string.IsNullOrWhiteSpace(settings.LastIndexSignature))
            {
                return false;
            }
            return !string.Equals(settings.LastIndexSignature, CreateIndexSignature(settings), StringComparison.Ordinal);
        }

        /// <summary>
        /// A message at 100% shows its photo count or "Complete"; a "Found" message shows its
        /// count. "Scanning" and "Saving" messages are cut to 22 characters and all others to 20;
        /// for example, a 30-character scanning message becomes its first 19 characters plus "...".
        /// </summary>
        private static string FormatRunningIndexSecondaryStatus(int percent, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Working";
            }

            if (percent >= 100)
            {
                var count = ExtractPhotoCount(message);
                if (count <= 0)
                {
                    return "Complete";
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:N0} photos", count);
            }

            if (message.StartsWith("Found ", StringComparison.OrdinalIgnoreCase))
            {
                var count = ExtractPhotoCount(message);
                if (count <= 0)
                {
                    return "Found photos";
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:N0} found", count);
            }

            if (message.StartsWith("Scanning ", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("Saving ", StringComparison.OrdinalIgnoreCase))
            {
                return ShortenIndexMessage(message, 22);
            }

            return ShortenIndexMessage(message, 20);
        }

        /// <summary>
        /// The result never exceeds maxLength characters, because the ellipsis takes three of them.
        /// </summary>
        private static string ShortenIndexMessage(string message, int maxLength)
        {
            if (message.Length > maxLength)
            {
                return message.Substring(0, Math.Max(0, maxLength - 3)) + "...";
            }
            return message;
        }

        /// <summary>
        /// Shutdown is checked before posting and again when the posted callback runs, since
        /// shutdown can begin in between.
        /// </summary>
        private static void PostMessage(SynchronizationContext uiContext, string message, MessageBoxIcon icon)
        {
            if (isShuttingDown)
            {
                return;
            }

            if (uiContext != null)
            {
                uiContext.Post(_ =>
                {
                    if (isShuttingDown)
                    {
                        return;
                    }
                    ShowExcelMessage(message, icon);
                }, null);
            }
            else
            {
                ShowExcelMessage(message, icon);
            }
        }

        /// <summary>
        /// Tries to own the dialog with the Excel window; if that fails or returns null, an unowned
        /// box is shown instead.
        /// </summary>
        private static DialogResult ShowExcelMessage(string message, MessageBoxIcon icon)
        {
            try
            {
                var owner = ExcelWindowOwner.FromCurrentApplication();
                if (owner != null)
                {
                    return SkuGalleryMessageBox.Show(owner, message, icon);
                }
            }
            catch
            {
            }

            return SkuGalleryMessageBox.Show(message, icon);
        }

        /// <summary>
        /// Swallows every exception, unlike DeleteQuietly.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception during the kill is swallowed, including one from a process that exits at
        /// the same moment.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
            }
        }

        private static void ShowWorkerMissing()
        {
            ShowExcelMessage("Could not find the SkuGallery background worker. Rebuild and reinstall with the setup .exe.", MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Tries, in order, a worker folder beside the add-in folder, a development build output
        /// path, and a per-user programs folder under LocalApplicationData. The first existing file
        /// wins; if none exists, it returns null.
        /// </summary>
        private static string FindWorkerPath()
        {
            var baseFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var candidates = new[]
            {
                Path.GetFullPath(Path.Combine(baseFolder, @"..\Worker\DalraVel.Worker.exe")),
                Path.GetFullPath(Path.Combine(baseFolder, @"..\..\..\DalraVel.Worker\bin\Release\net48\DalraVel.Worker.exe")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SkuGallery Pro", "Worker", "DalraVel.Worker.exe")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the overload and discards its out value.
        /// </summary>
        public static bool InsertPhotoIntoActiveCell(string photoPath, double heightPoints)
        {
            return InsertPhotoIntoActiveCell(photoPath, heightPoints, out _);
        }
    }
}
