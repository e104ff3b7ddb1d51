using System;
using System.Diagnostics;
using System.Globalization;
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
                OpenDesktopWindow(options, closed == null ? null : () => Post(uiContext, closed),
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
    }
}
