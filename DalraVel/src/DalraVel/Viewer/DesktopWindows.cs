/*
 * Runs every desktop dialog on one shared background STA thread with its own WPF dispatcher, which
 * the first call to Open creates under Gate. Open posts its work to that dispatcher. The work
 * reuses a window already stored under the same mode and owner handle, or builds a new one. For a
 * photo window with an unusable licence, a blocking licence dialog runs first. The windows map is
 * only touched on the dispatcher thread, so Gate guards just the dispatcher creation and the
 * stopping flag. Shutdown closes all tracked windows and ends the dispatcher loop, and after it
 * Open does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalraVel.Viewer;

public static class DesktopWindows
{
    /// <summary>
    /// Open and Shutdown may run on any thread, so dispatcher creation and the stopping flag are
    /// changed only under this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Window> windows = [];
    private static Dispatcher? dispatcher;
    private static volatile bool stopping;

    public static void Open(ViewerOptions options, Action closed, Action<string> failed)
    {
        Action action = () =>
        {
            try
            {
                if (stopping) return;
                DalraVel.Core.Text.Use(SkuGallerySettings.Load().Language);
                var mode = options.SettingsMode ? "settings"
                    : options.AboutMode ? "about"
                    : options.LicenseMode ? "license"
                    : "photo";
                // One window per mode per owner: settings for owner handle 0 gives "settings:0",
                // and a second request with that key reuses the open window.
                string key = mode + ":" + options.OwnerWindowHandle;
                if (windows.TryGetValue(key, out var existing))
                {
                    // Only the photo window takes the new options; other kinds are just brought to
                    // the front.
                    if (existing is PhotoViewerWindow photoWindow) photoWindow.ApplyCommand(options);
                    existing.Activate();
                    return;
                }
                if (mode == "photo")
                {
                    var licenseManager = new DalraVel.Core.LicenseManager(SkuGallerySettings.SettingsDirectory);
                    if (!licenseManager.GetState().IsUsable)
                    {
                        string licenseKey = "license:" + options.OwnerWindowHandle;
                        if (windows.TryGetValue(licenseKey, out var existingLicense))
                        {
                            existingLicense.Activate();
                            return;
                        }
                        var licenseWindow = new LicenseWindow();
                        if (options.OwnerWindowHandle != 0) new WindowInteropHelper(licenseWindow).Owner = new IntPtr(options.OwnerWindowHandle);
                        windows.Add(licenseKey, licenseWindow);
                        // ShowDialog blocks this dispatcher in a nested loop, and the entry under
                        // licenseKey lets a repeated Open activate this dialog rather than stack
                        // another.
                        try { licenseWindow.ShowDialog(); }
                        finally { windows.Remove(licenseKey); }
                        if (stopping) return;
                        // The licence may have changed: closing is reported. If it is still not
                        // usable, no photo window opens.
                        closed?.Invoke();
                        if (!licenseManager.GetState().IsUsable) return;
                    }
                }
                var dialog = (Window)(mode == "settings" ? new SettingsWindow()
                    : mode == "about" ? new AboutWindow(closed)
                    : mode == "license" ? new LicenseWindow()
                    : new PhotoViewerWindow(options));
                if (options.OwnerWindowHandle != 0) new WindowInteropHelper(dialog).Owner = new IntPtr(options.OwnerWindowHandle);
                windows.Add(key, dialog);
                // Removing the entry lets the next Open for this key build a fresh window; the
                // closed callback is skipped once Shutdown has begun.
                dialog.Closed += (_, _) =>
                {
                    windows.Remove(key);
                    if (!stopping) closed?.Invoke();
                };
                dialog.Show();
            }
            catch (System.Exception ex)
            {
                DalraVel.Core.DiagnosticLog.Error("Cannot open desktop dialog", ex);
                failed(ex.Message);
            }
        };
        Dispatcher current;
        lock (Gate)
        {
            if (stopping) return;
            if (dispatcher is null)
            {
                // The caller waits on this event until the new thread has set dispatcher, so
                // current is never read before it exists.
                using var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    dispatcher.UnhandledException += (_, e) =>
                    {
                        DalraVel.Core.DiagnosticLog.Error("Desktop dialog error: " + e.Exception.StackTrace, e.Exception);
                        e.Handled = true;
                        if (!stopping) failed(e.Exception.Message);
                    };
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "SkuGallery dialogs" };
                // WPF windows and their dispatcher need a single-threaded apartment thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            current = dispatcher!;
        }
        current.BeginInvoke(action);
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            if (stopping) return;
            stopping = true;
            // With no dispatcher, no dialog was ever opened, so there is nothing to close.
            if (dispatcher is null || dispatcher.HasShutdownStarted) return;
            dispatcher.BeginInvoke(() =>
            {
                // The values are copied first because each Close raises Closed, whose handler
                // removes its entry from windows during the loop.
                foreach (var window in new List<Window>(windows.Values)) window.Close();
                windows.Clear();
                // Background priority lets work already queued, such as pending Closed handling,
                // run before the loop stops.
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            });
        }
    }
}
