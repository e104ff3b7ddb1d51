/*
 * Builds the About dialog entirely in code, then fills in the licence line from the licence
 * manager. The licence text, the update text and the update button are fields because they change
 * after the window is built: RefreshLicense rewrites the licence line and CheckForUpdates rewrites
 * the update row. Links and the guide open through OpenShell, which logs and warns rather than
 * throwing. When a licence window opened from here closes, the caller's callback runs first and
 * then the licence line is read again. That way both the caller and this window see the new state.
 */
namespace DalraVel.Viewer
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;

    using DalraVel.Core;

    /// <summary>
    /// Product, version and licence at a glance, with the ways out: licence management, the user
    /// guide, the web site, a diagnostics file for support and the update check.
    /// </summary>
    public sealed class AboutWindow : Window
    {
        /// <summary>
        /// Shared by every instance; Brush freezes each one, so none can be changed and WPF may use
        /// them on any thread.
        /// </summary>
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush("#C9D3DF");
        private static readonly Brush AccentBrush = Brush("#6B2A8F");
        private static readonly Brush OkBrush = Brush("#1B7F4B");
        private static readonly Brush ErrorBrush = Brush("#B3261E");
        private static readonly Brush PanelBrush = Brush("#F4F6F9");
        private static readonly Brush FooterBrush = Brush("#F7F8FA");

        private readonly Version _version = typeof(AboutWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
        private readonly TextBlock _licenseText = new TextBlock();
        private readonly TextBlock _updateText = new TextBlock();
        /// <summary>
        /// A field initializer, so the button exists before the constructor body runs. BuildLayout
        /// wires its Click, and CheckForUpdates can disable and re-enable it.
        /// </summary>
        private readonly Button _updateButton = CreateButton(Text.Get("update.check"), false);
        private readonly Action? _licenseClosed;

        /// <param name="licenseClosed">Told when the licence window opened from here closes.</param>
        public AboutWindow(Action? licenseClosed = null)
        {
            // The layout is built before RefreshLicense, which writes into the licence TextBlock
            // already placed in the details grid.
            _licenseClosed = licenseClosed;
            BuildLayout();
            RefreshLicense();
        }

        private string VersionText => _version.ToString(3);

        private void BuildLayout()
        {
            Title = Text.Get("about.title");
            Width = 500;
            // The width is fixed and the height follows the content, so a long wrapped licence
            // message or update line makes the window taller.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DialogChrome.Apply(this);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = PhotoViewerWindow.LoadAppIcon();

            var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 16) };
            panel.Children.Add(new TextBlock { Text = ProductInfo.Name, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = AccentBrush });
            panel.Children.Add(new TextBlock { Text = Text.Get("about.byline"), Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 14) });

            var details = new Grid();
            // Labels take a fixed 110-pixel column and values take the rest, wrapping inside it.
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _licenseText.TextWrapping = TextWrapping.Wrap;
            _licenseText.FontWeight = FontWeights.SemiBold;
            // A read-only TextBox rather than a TextBlock, so the machine identifier can be
            // selected and copied. With no border, background or padding it looks like the other
            // values.
            var machine = new TextBox
            {
                Text = HardwareId.Format(HardwareId.Current),
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
            };
            // The row numbers must follow the call order: each AddDetail call appends one row
            // definition, so the fourth call adds the fourth row, index 3.
            AddDetail(details, 0, Text.Get("about.product"), new TextBlock { Text = Text.Get("about.product.value"), TextWrapping = TextWrapping.Wrap });
            AddDetail(details, 1, Text.Get("about.version"), new TextBlock { Text = VersionText });
            AddDetail(details, 2, Text.Get("about.license"), _licenseText);
            AddDetail(details, 3, Text.Get("about.machine"), machine);
            panel.Children.Add(new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Child = details,
            });

            var manage = CreateButton(Text.Get("about.manage"), false);
            manage.HorizontalAlignment = HorizontalAlignment.Left;
            manage.Margin = new Thickness(0, 10, 0, 14);
            manage.Click += (_, _) => ManageLicense();
            panel.Children.Add(manage);

            var guide = CreateButton(Text.Get("about.guide"), true);
            guide.ToolTip = Text.Get("about.guide.tip");
            guide.Click += (_, _) => OpenGuide();
            var guideRow = new StackPanel { Orientation = Orientation.Horizontal };
            guideRow.Children.Add(guide);
            guideRow.Children.Add(new TextBlock { Text = Text.Get("about.guide.hint"), Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            panel.Children.Add(guideRow);

            _updateButton.ToolTip = Text.Get("update.check.tip");
            _updateButton.Click += CheckForUpdates;
            _updateText.VerticalAlignment = VerticalAlignment.Center;
            _updateText.Margin = new Thickness(10, 0, 0, 0);
            _updateText.TextWrapping = TextWrapping.Wrap;
            // The button takes the DockPanel's default left dock, and the text, as the last child,
            // fills the remaining width and wraps there.
            var updateRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            updateRow.Children.Add(_updateButton);
            updateRow.Children.Add(_updateText);
            panel.Children.Add(updateRow);

            var site = new Hyperlink(new Run(Text.Get("about.site"))) { Foreground = AccentBrush, ToolTip = Text.Get("about.site.tip") };
            site.Click += (_, _) => OpenShell(ProductInfo.CompanyUrl, Text.Get("about.site.tip"));
            panel.Children.Add(new TextBlock(site) { Margin = new Thickness(0, 16, 0, 2) });
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, Text.Get("about.copyright"), DateTime.Now.Year),
                Foreground = MutedBrush,
                FontSize = 11,
            });

            // LastChildFill is off so the OK button stays against the right edge instead of
            // stretching; the diagnostics button stays at the left.
            var footer = new DockPanel { LastChildFill = false };
            var diagnostics = CreateButton(Text.Get("about.diagnostics"), false);
            diagnostics.ToolTip = Text.Get("about.diagnostics.tip");
            diagnostics.Click += (_, _) => SaveDiagnostics();
            footer.Children.Add(diagnostics);
            var ok = CreateButton(Text.Get("about.ok"), true);
            // Default and cancel at once, so both Enter and Escape close the window.
            ok.IsDefault = true;
            ok.IsCancel = true;
            ok.Click += (_, _) => Close();
            DockPanel.SetDock(ok, Dock.Right);
            footer.Children.Add(ok);

            var root = new DockPanel();
            var footerBorder = new Border
            {
                Background = FooterBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 22, 12),
                Child = footer,
            };
            // The footer is added before the panel so that the panel, as the last child, fills the
            // space above it.
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            root.Children.Add(footerBorder);
            root.Children.Add(panel);
            Content = root;
        }

        private static void AddDetail(Grid grid, int row, string label, FrameworkElement value)
        {
            // Each call appends an Auto-height row, and the value's margin and vertical alignment
            // are overwritten here. The label stays in column 0 by default.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { Text = label, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center };
            value.Margin = new Thickness(0, 4, 0, 4);
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(name, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(name);
            grid.Children.Add(value);
        }

        private void RefreshLicense()
        {
            // The state is read fresh on every call, so a change made in the licence window shows
            // up on the next refresh.
            LicenseState state = new LicenseManager(SkuGallerySettings.SettingsDirectory).GetState();
            // As in the licence window: a licence names its customer, every other state shows the
            // manager's message.
            _licenseText.Text = state.Status == LicenseStatus.Licensed
                ? (string.IsNullOrWhiteSpace(state.Customer) ? "Licensed." : "Licensed to " + state.Customer + ".")
                : state.Message;
            // The colour follows IsUsable, not Status, so a state that is not Licensed but still
            // usable shows in the OK colour.
            _licenseText.Foreground = state.IsUsable ? OkBrush : ErrorBrush;
        }

        /// <summary>
        /// The licence window is modal to this one; the status line is read again when it closes.
        /// </summary>
        private void ManageLicense()
        {
            // ShowDialog blocks until the licence window closes; only then do the callback and the
            // refresh run, in that order.
            new LicenseWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            _licenseClosed?.Invoke();
            RefreshLicense();
        }

        private void OpenGuide()
        {
            string? path = UserGuide.FindPath();
            // No guide path means there is nothing to open, so a warning with recovery text is
            // shown instead of calling OpenShell.
            if (path == null)
            {
                SkuGalleryDialog.ShowWarning(this, Title, Text.Get("about.guide.error"), Text.Get("about.guide.recovery"));
                return;
            }
            OpenShell(path, Text.Get("about.guide.error"));
        }

        /// <summary>
        /// Writes a line that names the build and the system into the diagnostic log, then saves a
        /// copy of the log where the person chooses.
        /// </summary>
        private void SaveDiagnostics()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "SkuGallery-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".log",
                Filter = "Log (*.log)|*.log|All files (*.*)|*.*",
                DefaultExt = ".log",
            };
            // ShowDialog returns a nullable bool; cancelling or closing the dialog returns before
            // anything is written to the log.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // The line is written before the copy so the saved file includes it. The copy
                // overwrites an existing file, and a failure in either step shows the exception
                // message in a warning.
                DiagnosticLog.Write(LogLevel.Info, $"Diagnostics saved: {ProductInfo.Name} {VersionText}, {Environment.OSVersion}, CLR {Environment.Version}, {(Environment.Is64BitProcess ? "64" : "32")}-bit.");
                File.Copy(DiagnosticLog.FilePath, dialog.FileName, true);
            }
            catch (Exception ex)
            {
                SkuGalleryDialog.ShowWarning(this, Title, Text.Get("about.diagnostics").TrimEnd('.'), ex.Message);
            }
        }

        /// <summary>
        /// async void because it is a click handler; RunAsync reports every failure as its Failed
        /// outcome rather than throwing.
        /// </summary>
        private async void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the check is awaited, so a second click cannot start
            // another one. It is re-enabled whatever the outcome.
            _updateButton.IsEnabled = false;
            _updateText.Foreground = MutedBrush;
            _updateText.Text = Text.Get("update.checking");
            UpdateCheckResult result = await UpdateCheck.RunAsync(_version);
            _updateButton.IsEnabled = true;
            string title = Text.Get("update.dialog.title");
            switch (result.Status)
            {
                case UpdateCheckStatus.UpdateAvailable:
                    _updateText.Foreground = AccentBrush;
                    // Setting Text replaces the TextBlock's inlines, so the download link is
                    // appended afterwards and follows the message. The confirm dialog then offers
                    // the same download.
                    _updateText.Text = string.Format(CultureInfo.CurrentCulture, Text.Get("update.available"), result.LatestVersion) + " ";
                    var download = new Hyperlink(new Run(Text.Get("update.download"))) { Foreground = AccentBrush };
                    download.Click += (_, _) => OpenShell(result.DownloadUrl, Text.Get("update.download"));
                    _updateText.Inlines.Add(download);
                    if (SkuGalleryDialog.Confirm(this, title, Text.Get("update.dialog.available"),
                            string.Format(CultureInfo.CurrentCulture, Text.Get("update.dialog.body"), VersionText, result.LatestVersion),
                            Text.Get("update.download"), Text.Get("button.cancel"), null))
                    {
                        OpenShell(result.DownloadUrl, Text.Get("update.download"));
                    }
                    break;
                case UpdateCheckStatus.UpToDate:
                    _updateText.Foreground = OkBrush;
                    _updateText.Text = Text.Get("update.current");
                    SkuGalleryDialog.ShowInfo(this, title, Text.Get("update.dialog.current"),
                        string.Format(CultureInfo.CurrentCulture, Text.Get("update.dialog.current.body"), VersionText));
                    break;
                // Every other status, including a failed check, lands here.
                default:
                    _updateText.Foreground = ErrorBrush;
                    _updateText.Text = Text.Get("update.failed");
                    SkuGalleryDialog.ShowWarning(this, title, Text.Get("update.dialog.failed"), Text.Get("update.dialog.failed.body"));
                    break;
            }
        }

        /// <summary>
        /// Hands a file or web address to the system, which opens it in its default program.
        /// </summary>
        private void OpenShell(string target, string failureHeading)
        {
            try
            {
                // UseShellExecute lets a file path or a web address open in its associated
                // program. Start may return no process, so the handle is disposed only when one
                // comes back.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Cannot open " + target, ex);
                SkuGalleryDialog.ShowWarning(this, Title, failureHeading, ex.Message);
            }
        }

        private static Button CreateButton(string text, bool primary)
        {
            // Every button in this window goes through here, so all pass the same 96 to
            // DialogButton.Create.
            return DialogButton.Create(text, primary, 96);
        }

        private static SolidColorBrush Brush(string hex)
        {
            // ConvertFromString returns an object, hence the cast to Color. Freezing makes the
            // brush read-only and shareable across the static fields.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
