using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalraVel.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace DalraVel.ExcelAddIn
{
    internal static partial class AddInActions
    {
        /// <summary>
        /// Checks the SKUs in the selected cells: the worker writes the report in the background,
        /// its progress shows on the ribbon, and the report's cells go into a new worksheet.
        /// </summary>
        public static void CreatePhotoReport()
        {
            if (isShuttingDown)
            {
                return;
            }

            if (IsReporting)
            {
                ShowExcelMessage("A photo report is already running in the background.", MessageBoxIcon.Information);
                return;
            }

            var skus = GetSelectedSkus();
            if (skus.Count == 0)
            {
                ShowExcelMessage("Select the cells with the SKUs to check.", MessageBoxIcon.Information);
                return;
            }

            var workerPath = FindWorkerPath();
            if (workerPath == null)
            {
                ShowWorkerMissing();
                return;
            }

            // One name for the run's three files: the SKU list, the report and the progress.
            var folder = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
            Directory.CreateDirectory(folder);
            var run = Guid.NewGuid().ToString("N");
            var files = new[]
            {
                Path.Combine(folder, "report-skus-" + run + ".txt"),
                Path.Combine(folder, "report-" + run + ".tsv"),
                Path.Combine(folder, "report-progress-" + run + ".txt")
            };
            File.WriteAllLines(files[0], skus);

            var arguments = string.Format(
                "--db {0} --sku-list {1} --report-tsv {2} --progress-file {3}",
                QuoteArg(AddInSettings.Load().DatabasePath),
                QuoteArg(files[0]),
                QuoteArg(files[1]),
                QuoteArg(files[2]));

            SetReportStatus(true, 0, "Starting");
            var uiContext = SynchronizationContext.Current;
            Task.Run(() => RunReportProcess(workerPath, arguments, files, uiContext));
        }

        /// <summary>
        /// The texts of the selected cells that are not blank. Only the part of the sheet in use is
        /// read, so a whole selected column costs no more than its filled cells; repeats are left
        /// for the worker to drop.
        /// </summary>
        private static List<string> GetSelectedSkus()
        {
            var skus = new List<string>();
            var application = Globals.ThisAddIn.Application;
            var selection = application.Selection as Excel.Range;
            var used = selection == null ? null : application.Intersect(selection, selection.Worksheet.UsedRange);
            if (used == null)
            {
                return skus;
            }
            foreach (Excel.Range cell in used.Cells)
            {
                var text = (Convert.ToString(cell.Value2, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (text.Length > 0)
                {
                    skus.Add(text);
                }
            }
            return skus;
        }

        private static void RunReportProcess(string workerPath, string arguments, string[] files, SynchronizationContext uiContext)
        {
            var errors = new StringBuilder();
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
                    // Progress is read from the file; standard output is only drained, so the
                    // worker never waits on a full pipe.
                    process.OutputDataReceived += delegate { };
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            lock (errors)
                            {
                                errors.AppendLine(e.Data);
                            }
                        }
                    };

                    if (!process.Start())
                    {
                        throw new InvalidOperationException("The report process did not start.");
                    }
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    while (!process.WaitForExit(250))
                    {
                        if (isShuttingDown)
                        {
                            TryKillProcess(process);
                            return;
                        }
                        ReadReportProgress(files[2]);
                    }
                    // The wait without a timeout also waits for the last lines of standard error.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        string message;
                        lock (errors)
                        {
                            message = errors.ToString().Trim();
                        }
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "The worker stopped with an error." : message);
                    }
                }

                var report = PhotoAvailabilityReport.Parse(File.ReadAllLines(files[1]));
                // The ribbon shows the report running until its sheet is written on Excel's thread.
                Post(uiContext, () =>
                {
                    try
                    {
                        WriteReportSheet(report);
                        SetReportStatus(false, 100, string.Empty);
                        ShowExcelMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "Photo report: {0:N0} SKUs checked, {1:N0} without photos, {2:N0} failed.",
                            report.Total,
                            report.Missing,
                            report.Errors), MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        SetReportStatus(false, 0, string.Empty);
                        ShowExcelMessage("Could not write the photo report: " + ex.Message, MessageBoxIcon.Warning);
                    }
                });
            }
            catch (Exception ex)
            {
                SetReportStatus(false, 0, string.Empty);
                PostMessage(uiContext, "Could not create the photo report: " + ex.Message, MessageBoxIcon.Warning);
            }
            finally
            {
                foreach (var file in files)
                {
                    TryDeleteFile(file);
                }
            }
        }

        private static void ReadReportProgress(string progressPath)
        {
            try
            {
                string latest = ReadLastProgressLine(progressPath);

                // PROGRESS|percent|message, as for the index; held below 100 until the sheet is
                // written.
                var parts = latest == null ? null : latest.Split(new[] { '|' }, 3);
                int percent;
                if (parts != null && parts.Length == 3 && parts[0] == "PROGRESS" && int.TryParse(parts[1], out percent))
                {
                    SetReportStatus(true, Math.Min(99, percent), parts[2]);
                }
            }
            catch (IOException)
            {
                // The worker has not made the file yet.
            }
        }

        private static void SetReportStatus(bool running, int percent, string message)
        {
            lock (ReportStatusLock)
            {
                isReporting = running;
                reportPercent = Math.Max(0, Math.Min(100, percent));
                reportMessage = message ?? string.Empty;
            }

            if (!isShuttingDown)
            {
                DalraVelRibbon.RefreshIndexStatus();
            }
        }

        /// <summary>
        /// A new worksheet takes the report's cells from A1: the header row, then a row for each
        /// SKU.
        /// </summary>
        private static void WriteReportSheet(PhotoAvailabilityReport report)
        {
            var application = Globals.ThisAddIn.Application;
            var workbook = application.ActiveWorkbook ?? application.Workbooks.Add();
            var sheet = (Excel.Worksheet)workbook.Worksheets.Add();
            var rows = report.Cells.GetLength(0);
            var columns = report.Cells.GetLength(1);
            sheet.get_Range(sheet.Cells[1, 1], sheet.Cells[rows, columns]).Value2 = report.Cells;
        }
    }
}
