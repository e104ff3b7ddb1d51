/*
 * Hosts the WPF photo pane inside a WinForms control and drives photo lookups for the active
 * cell's value. RequestLookup trims the value and waits out a 300 ms debounce. Refresh then runs
 * PhotoLookupService on the thread pool with a fresh cancellation token, and Publish hands the
 * result back to the UI thread only if that value is still the one asked for. _pendingValue,
 * _currentValue and the pane's State together decide when a request is skipped or a late result
 * dropped. Lookups, opens and inserts first pass EnforceLicense, and after PrepareForExcelShutdown
 * or Dispose they all stop.
 */
using DalraVel.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace DalraVel.ExcelAddIn
{
    internal sealed class PhotoPaneHost : UserControl
    {
        /// <summary>
        /// Quiet time after the last RequestLookup before its lookup runs; each new value stops and
        /// restarts the debounce timer.
        /// </summary>
        private const int DebounceMilliseconds = 300;

        private readonly PhotoPaneControl _pane = new PhotoPaneControl();
        private readonly System.Windows.Forms.Integration.ElementHost _elementHost;
        private readonly System.Windows.Forms.Timer _debounce = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _sizeTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _licenseTimer = new System.Windows.Forms.Timer();
        private readonly object _gate = new object();
        /// <summary>
        /// Token source of the lookup now running, or null; it is only read or replaced under
        /// _gate, and each new request cancels and disposes the one before.
        /// </summary>
        private CancellationTokenSource _inFlight;
        /// <summary>
        /// Once set, lookups, publishing, license checks and SizeSettled are all turned off;
        /// _resourcesDisposed separately keeps Dispose from releasing resources twice.
        /// </summary>
        private bool _disposedHost;
        private bool _resourcesDisposed;
        /// <summary>
        /// _pendingValue is the last trimmed value asked for, _currentValue the one whose lookup
        /// was started; Publish applies a result only while both still equal its value.
        /// </summary>
        private string _pendingValue = string.Empty;
        private string _currentValue = string.Empty;
        /// <summary>
        /// Last license message applied, so an unchanged message is not pushed to the pane again on
        /// every timer tick.
        /// </summary>
        private string _licenseMessage = string.Empty;

        /// <summary>
        /// Fires shortly after the panel finishes its last resize (debounced), so
        /// callers can refit anything bounded by the panel's height - for one,
        /// the photo list - to its new size.
        /// </summary>
        internal event EventHandler SizeSettled;

        public PhotoPaneHost()
        {
            Size = new System.Drawing.Size(380, 240);
            MinimumSize = new System.Drawing.Size(240, 150);
            Dock = DockStyle.Fill;
            BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            // Repaints the whole control on every resize instead of only the newly exposed area.
            SetStyle(ControlStyles.ResizeRedraw, true);

            _elementHost = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                BackColorTransparent = false
            };
            // Keep the host opaque, stop it from mapping its background onto the
            // WPF panel, and render the panel in software once it has loaded.
            _pane.Loaded += delegate { UseSoftwareRendering(); };
            _elementHost.PropertyMap.Remove("BackColor");
            _elementHost.PropertyMap.Remove("BackgroundImage");
            _elementHost.PropertyMap.Remove("BackgroundImageLayout");
            _elementHost.Child = _pane;
            Controls.Add(_elementHost);

            _sizeTimer.Interval = 350;
            _sizeTimer.Tick += delegate
            {
                _sizeTimer.Stop();
                // SizeSettled is not raised once the host is shut down or disposed.
                if (!_disposedHost) { if (SizeSettled != null) SizeSettled(this, EventArgs.Empty); }
            };

            _debounce.Interval = DebounceMilliseconds;
            _debounce.Tick += OnDebounceElapsed;

            _licenseTimer.Interval = 15000;
            // The license is only rechecked while the pane is visible; a failed check stops
            // pending work and shows the message.
            _licenseTimer.Tick += delegate { if (Visible) EnforceLicense(); };
            _licenseTimer.Start();

            _pane.OpenOriginalRequested += OnPaneOpenOriginalRequested;
            _pane.SearchRequested += OnPaneSearchRequested;
            _pane.InsertRequested += OnPaneInsertRequested;
        }

        private void UseSoftwareRendering()
        {
            try
            {
                // The HwndSource exists only after the pane has loaded, hence the call from
                // Loaded; the setting affects just this window's render target, and any failure is
                // logged rather than thrown.
                HwndSource source = PresentationSource.FromVisual(_pane) as HwndSource;
                if (source != null && source.CompositionTarget != null)
                {
                    source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Could not set the panel's render mode", ex);
            }
        }

        /// <summary>
        /// Restart a short timer on every resize; SizeSettled fires once the
        /// resize has been quiet for a moment, rather than spamming the pane mid-drag.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (_disposedHost || _sizeTimer == null) return;
            _sizeTimer.Stop();
            _sizeTimer.Start();
        }

        public void ApplyPaneLayout(bool horizontal) => _pane.ApplyPaneLayout(horizontal);
        /// <summary>
        /// Only the thumbnail setting is passed on to the pane.
        /// </summary>
        public void ApplyDisplaySettings(AddInSettings settings) => _pane.ApplyThumbnailSetting(settings.PaneShowThumbnails);
        public void FocusSearch() => _pane.FocusSearch();

        /// <summary>
        /// Called when the active cell's value changes.
        /// Reuses the existing result if the user simply returns to the same
        /// active cell; otherwise waits briefly in case navigation continues.
        /// </summary>
        public void RequestLookup(string value)
        {
            if (_disposedHost || !EnforceLicense()) return;
            string requested = (value ?? string.Empty).Trim();
            // Skip a repeat of the pending value while it is debouncing, being searched, or
            // already showing its photos; for example, reselecting a cell whose value A has photos
            // on screen does nothing, while a different value cancels and restarts.
            if (string.Equals(requested, _pendingValue, StringComparison.Ordinal) &&
                (_debounce.Enabled || _pane.State == PhotoPaneState.Searching ||
                 (requested == _currentValue && _pane.State == PhotoPaneState.Photos)))
                return;

            _pendingValue = requested;
            _debounce.Stop();
            // The running lookup is cancelled now, not when the debounce fires, so the pane stops
            // waiting on a value the user has left.
            CancelInFlight();
            // An empty or whitespace value clears the pane at once, with no debounce.
            if (requested.Length == 0)
            {
                CancelInFlight();
                _currentValue = string.Empty;
                _pane.ShowSearchTerm(string.Empty);
                _pane.Apply(PhotoLookupResult.Empty(string.Empty, string.Empty));
                return;
            }

            // The term and searching state show immediately; only the lookup itself waits for the
            // debounce.
            _pane.ShowSearchTerm(requested);
            _pane.ShowSearching();
            _debounce.Start();
        }

        private void OnDebounceElapsed(object sender, EventArgs e)
        {
            _debounce.Stop();
            // Uses the latest pending value; force false lets Refresh skip a value whose photos
            // are already shown.
            Refresh(_pendingValue, force: false);
        }

        private void OnPaneSearchRequested(object sender, PhotoPaneSearchEventArgs e)
        {
            _debounce.Stop();
            _pendingValue = e.Sku;
            // force true means a search started from the pane is never skipped, with or without
            // ShowAll.
            Refresh(e.Sku, force: true, showAll: e.ShowAll);
        }

        private void OnPaneOpenOriginalRequested(object sender, EventArgs e)
        {
            if (!EnforceLicense()) return;
            PhotoRecord photo = _pane.CurrentPhoto;
            if (photo == null) return;
            // A missing file gets its own message before the shell is asked to open it;
            // UseShellExecute opens the file with its associated program.
            if (!System.IO.File.Exists(photo.FullPath))
            {
                SkuGalleryMessageBox.Show("The photo file no longer exists:" + Environment.NewLine +
                                          Environment.NewLine + photo.FullPath,
                                          MessageBoxIcon.Warning);
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(photo.FullPath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                SkuGalleryMessageBox.Show("Cannot open the photo. " + ex.Message, MessageBoxIcon.Warning);
            }
        }

        private void OnPaneInsertRequested(object sender, PhotoPaneInsertEventArgs e)
        {
            if (!EnforceLicense()) return;
            // Settings are loaded on each insert so the current size setting applies, then
            // converted to points for the insert call.
            double points = PhotoInsertSizes.ToPoints(
                PhotoInsertSizes.Parse(AddInSettings.Load().PhotoInsertSize));
            string error;
            bool ok = AddInActions.InsertPhotoIntoActiveCell(e.PhotoPath, points, out error);
            // On failure the pane shows the error text returned by the insert call.
            _pane.ShowInsertFeedback(ok ? DalraVel.Core.Text.Get("panel.insert.success") : error, ok);
        }

        private void Refresh(string value, bool force, bool showAll = false)
        {
            if (_disposedHost || !EnforceLicense()) return;
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                _currentValue = string.Empty;
                _pane.Apply(PhotoLookupResult.Empty(string.Empty, string.Empty));
                return;
            }
            // Without force, a value whose photos are already on screen is not looked up again.
            if (!force && string.Equals(trimmed, _currentValue, StringComparison.Ordinal) && _pane.State == PhotoPaneState.Photos)
                return;

            _currentValue = trimmed;
            CancellationToken token = StartNewRequest();
            AddInSettings settings = AddInSettings.Load();
            // Matching _pendingValue here lets Publish accept this result even when the request
            // came from a pane search.
            _pendingValue = trimmed;
            _pane.ShowSearching();

            // The continuation runs on the thread pool without a token, so Publish also sees
            // canceled and faulted tasks and makes its own checks.
            Task.Factory.StartNew(() => PhotoLookupService.Run(trimmed, settings, token, showAll), token)
                .ContinueWith(completed => Publish(completed, trimmed, token),
                              CancellationToken.None,
                              TaskContinuationOptions.None,
                              TaskScheduler.Default);
        }

        private void Publish(Task<PhotoLookupResult> completed, string value, CancellationToken token)
        {
            if (token.IsCancellationRequested || completed.IsCanceled) return;
            PhotoLookupResult result;
            if (completed.IsFaulted)
            {
                // A failed lookup becomes an empty result carrying the innermost exception's
                // message.
                string message = completed.Exception != null
                    ? completed.Exception.GetBaseException().Message : "Unknown error.";
                result = PhotoLookupResult.Empty(value, message);
            }
            else result = completed.Result;

            RunOnUiThread(delegate
            {
                // Drop stale results. If the lookup for A finishes after the user has moved to B,
                // _pendingValue is B, so A's photos are never shown.
                if (token.IsCancellationRequested || _disposedHost ||
                    !string.Equals(_pendingValue, value, StringComparison.Ordinal) ||
                    !string.Equals(_currentValue, value, StringComparison.Ordinal))
                    return;
                // The license is checked again at publish time, on the UI thread.
                if (EnforceLicense()) _pane.Apply(result);
            });
        }

        private bool EnforceLicense()
        {
            if (_disposedHost) return false;
            string message = LicenseGate.Check();
            if (message.Length == 0) { _licenseMessage = string.Empty; return true; }
            _debounce.Stop();
            CancelInFlight();
            // Reapply only when the message changed or the pane has left the Empty state, so the
            // 15-second tick does not redraw the same message.
            if (_licenseMessage != message || _pane.State != PhotoPaneState.Empty)
                _pane.Apply(PhotoLookupResult.Empty(_currentValue, message));
            _licenseMessage = message;
            return false;
        }

        private void RunOnUiThread(Action action)
        {
            // With no handle BeginInvoke cannot marshal; the catches cover the handle going away
            // between this check and the call.
            if (_disposedHost || IsDisposed || !IsHandleCreated) return;
            try
            {
                // From a worker thread the action is queued and not awaited.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private CancellationToken StartNewRequest()
        {
            lock (_gate)
            {
                if (_inFlight != null)
                {
                    _inFlight.Cancel();
                    _inFlight.Dispose();
                }
                _inFlight = new CancellationTokenSource();
                return _inFlight.Token;
            }
        }

        private void CancelInFlight()
        {
            lock (_gate)
            {
                if (_inFlight == null) return;
                _inFlight.Cancel();
                _inFlight.Dispose();
                _inFlight = null;
            }
        }

        /// <summary>
        /// Stop all timers and pending work and detach the WPF content before
        /// Excel destroys the pane window.
        /// </summary>
        public void PrepareForExcelShutdown()
        {
            // A second call returns at once; setting the flag first makes every later lookup,
            // publish and license check a no-op.
            if (_disposedHost) return;
            _disposedHost = true;
            _licenseTimer.Stop();
            _sizeTimer.Stop();
            _debounce.Stop();
            CancelInFlight();
            _pane.PrepareForExcelShutdown();
            _elementHost.Child = null;
            _elementHost.Visible = false;
        }

        public void PauseWhileHidden()
        {
            if (_disposedHost) return;
            _debounce.Stop();
            CancelInFlight();
            // Clearing both values means the next RequestLookup, even for the same value, is not
            // skipped and starts a fresh search.
            _pendingValue = string.Empty;
            _currentValue = string.Empty;
            _pane.PauseLoading();
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls release resources once; clearing SizeSettled
            // drops all subscribers.
            if (disposing && !_resourcesDisposed)
            {
                _resourcesDisposed = true;
                _licenseTimer.Stop();
                _licenseTimer.Dispose();
                _sizeTimer.Stop();
                _sizeTimer.Dispose();
                SizeSettled = null;
                _disposedHost = true;
                _debounce.Stop();
                _debounce.Dispose();
                CancelInFlight();
                _pane.Dispose();
                _elementHost.Child = null;
                Controls.Clear();
                _elementHost.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
