using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using DalraVel.Core;
using DalraVel.Viewer;

namespace DalraVel.ExcelAddIn
{
    internal static partial class AddInActions
    {
        /// <summary>
        /// Opens the photo window for the SKU; with no SKU the window asks for one.
        /// </summary>
        private static void LaunchViewer(string sku)
        {
            OpenDesktopWindow(new[] { sku ?? string.Empty, "--db", AddInSettings.Load().DatabasePath }, "Photos", LicenseGate.Invalidate);
        }

        /// <summary>
        /// Opens the settings, licence or about window.
        /// </summary>
        internal static void LaunchViewerTool(string argument, string name)
        {
            OpenDesktopWindow(new[] { argument }, name, ClosedAction(argument));
        }

        /// <summary>
        /// Closing the settings window applies what it saved; the licence may have changed in the
        /// licence or about window (or the photo window's licence check), so the gate reads it again.
        /// </summary>
        internal static Action ClosedAction(string argument) =>
            argument == "--settings" ? ApplySettingsChanges : LicenseGate.Invalidate;

        /// <summary>
        /// The dialogs run in this process on their own thread, owned by Excel's window. What they
        /// report back is posted to Excel's thread; a dialog that cannot open ends in a message.
        /// </summary>
        private static void OpenDesktopWindow(string[] arguments, string name, Action closed)
        {
            var uiContext = SynchronizationContext.Current;
            try
            {
                var owner = ExcelWindowOwner.FromCurrentApplication();
                var options = ViewerOptions.Parse(arguments.Concat(new[]
                {
                    "--owner",
                    owner == null ? "0" : owner.Handle.ToInt64().ToString(CultureInfo.InvariantCulture)
                }).ToArray());
                OpenDesktopWindow(options, closed == null ? null : (Action)(() => Post(uiContext, closed)),
                    message => PostMessage(uiContext, "Could not open " + name + ": " + message, MessageBoxIcon.Warning));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Could not open " + name, ex);
                ShowExcelMessage("Could not open " + name + ": " + ex.Message, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Kept apart so that a dialog library that cannot load (no WPF) fails inside the caller's
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenDesktopWindow(ViewerOptions options, Action closed, Action<string> failed)
        {
            DesktopWindows.Open(options, closed, failed);
        }

        private static void Post(SynchronizationContext uiContext, Action action)
        {
            if (isShuttingDown)
            {
                return;
            }
            if (uiContext == null)
            {
                action();
                return;
            }
            uiContext.Post(_ =>
            {
                if (!isShuttingDown)
                {
                    action();
                }
            }, null);
        }

        internal static void OpenUserGuide()
        {
            var path = UserGuide.FindPath();
            if (path == null)
            {
                ShowExcelMessage("The user guide is not installed.", MessageBoxIcon.Information);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowExcelMessage("Cannot open the user guide. " + ex.Message, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Excel embeds a picture at its file's full size, so a photo taller than the insert needs
        /// (heightPoints at PixelsPerPoint) is scaled down into a JPEG copy in the temp folder. A
        /// photo no taller than that is returned as it is.
        /// </summary>
        private static string CreateResampledCopy(string photoPath, double heightPoints)
        {
            int targetHeight = (int)Math.Ceiling(heightPoints * PixelsPerPoint);
            using (var source = Image.FromFile(photoPath))
            {
                if (targetHeight <= 0 || source.Height <= targetHeight)
                {
                    return photoPath;
                }
                int targetWidth = Math.Max(1, (int)Math.Round(source.Width * (double)targetHeight / source.Height));
                var folder = Path.Combine(Path.GetTempPath(), "SkuGalleryPro");
                Directory.CreateDirectory(folder);
                var copyPath = Path.Combine(folder, "insert-" + Guid.NewGuid().ToString("N") + ".jpg");
                using (var copy = new Bitmap(targetWidth, targetHeight))
                {
                    using (var graphics = Graphics.FromImage(copy))
                    {
                        // A JPEG has no transparency: transparent parts become white, not black.
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
                    }
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
                        copy.Save(copyPath, jpeg, parameters);
                    }
                }
                return copyPath;
            }
        }
    }
}
