/*
 * Shows the photos found for one SKU, one at a time, in a window of its own. Search reads the
 * settings and runs the lookup on a worker thread, against either the MySQL source or the local
 * index database. It hands the outcome to SetResult, which resets paging and writes the limit
 * line; ShowPhoto then loads the chosen file off the window's thread and fills the detail lines.
 * Two counters, _searchVersion and _imageVersion, let a slower, older search or image load see
 * that a newer one has started and drop its outcome. Window place, size and keep-on-top are read
 * from the saved settings on construction and written back on closing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalraVel.Core;

namespace DalraVel.Viewer
{
    /// <summary>
    /// The separate photo window for one SKU. Each search reads the settings afresh, so sort,
    /// season, limit and source changes made in Settings apply to the next search.
    /// </summary>
    public sealed class PhotoViewerWindow : Window
    {
        /// <summary>
        /// Each brush is frozen by the Brush helper at the end of the class. ErrorBrush colours
        /// only the headings of failure messages, PanelBrush the photo area and FooterBrush the
        /// button strip.
        /// </summary>
        private static readonly Brush InkBrush = Brush("#1F2933");
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush("#C9D3DF");
        private static readonly Brush AccentBrush = Brush("#6B2A8F");
        private static readonly Brush ErrorBrush = Brush("#B3261E");
        private static readonly Brush PanelBrush = Brush("#F4F6F9");
        private static readonly Brush FooterBrush = Brush("#F7F8FA");

        /// <summary>
        /// Replaced by ApplyCommand. Only Sku and DatabasePath are read from it here.
        /// </summary>
        private ViewerOptions _options;
        private readonly TextBox _searchBox = new TextBox();
        private readonly TextBlock _countText = new TextBlock();
        private readonly TextBlock _limitText = new TextBlock();
        private readonly Image _image = new Image();
        private readonly StackPanel _message = new StackPanel();
        private readonly TextBlock _messageHeading = new TextBlock();
        private readonly TextBlock _messageBody = new TextBlock();
        private readonly TextBlock _metaText = new TextBlock();
        private readonly TextBlock _fileText = new TextBlock();
        /// <summary>
        /// Field initialisers run before the constructor body, so these buttons exist when
        /// BuildLayout attaches their Click handlers.
        /// </summary>
        private readonly Button _previousButton = CreateButton(Text.Get("panel.previous"), false);
        private readonly Button _nextButton = CreateButton(Text.Get("panel.next"), false);
        private readonly Button _openButton = CreateButton(Text.Get("panel.open"), true);
        private readonly ToggleButton _keepOnTopButton = new ToggleButton();

        /// <summary>
        /// The trimmed SKU of the latest search. It is compared without regard to case to decide
        /// whether _showAll carries over.
        /// </summary>
        private string _sku = string.Empty;
        /// <summary>
        /// Starts as Empty rather than null, so paging, UpdateButtons and OpenOriginal can always
        /// read Photos.Count.
        /// </summary>
        private PhotoSearchResult _result = PhotoSearchResult.Empty;
        /// <summary>
        /// Position in _result.Photos of the photo on screen. SetResult puts it back to 0.
        /// </summary>
        private int _index;
        /// <summary>
        /// "Show all" lifts the limit for the SKU on screen only; a new SKU starts limited again.
        /// </summary>
        private bool _showAll;
        /// <summary>
        /// Each search and each image load increments its counter and keeps the number it got.
        /// After the await, a mismatch means a newer request started, and the old outcome is
        /// dropped. Example: a search for A takes version 1, then B takes 2; when A finishes, 1 !=
        /// 2, so the window keeps showing B.
        /// </summary>
        private int _searchVersion;
        private int _imageVersion;

        public PhotoViewerWindow(ViewerOptions options)
        {
            _options = options;
            // BuildLayout runs first, because it sets the default size and centring that saved
            // bounds override. It also attaches the pin's Checked handler, which ApplySavedBounds
            // triggers by setting IsChecked.
            BuildLayout();
            ApplySavedBounds(SkuGallerySettings.Load());
            // Waiting for Loaded makes the first search, including focusing the box for an empty
            // SKU, happen once the window is shown.
            Loaded += (_, _) => Search(_options.Sku);
        }

        /// <summary>
        /// A repeated request for the same owner shows its SKU in this window.
        /// </summary>
        public void ApplyCommand(ViewerOptions options)
        {
            _options = options;
            // A minimised window is brought back to normal so the new result is visible. This code
            // does not activate the window or bring it to the front.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Search(options.Sku);
        }

        /// <summary>
        /// foto.ico beside the program; null (the system icon) when it is missing or unreadable.
        /// </summary>
        public static ImageSource? LoadAppIcon()
        {
            try
            {
                // BaseDirectory is the program's own folder, so the icon is found whatever the
                // working directory.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "foto.ico");
                // OnLoad reads the whole icon into memory, so the file is not kept open.
                return File.Exists(path) ? BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void BuildLayout()
        {
            Title = ProductInfo.Name;
            Width = 760;
            Height = 680;
            MinWidth = 420;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DialogChrome.Apply(this);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = LoadAppIcon();

            var root = new DockPanel();

            // Search bar: the box, its button and the keep-on-top pin.
            var searchBar = new DockPanel { Margin = new Thickness(16, 14, 16, 8) };
            _keepOnTopButton.Content = "\uE718";
            _keepOnTopButton.FontFamily = new FontFamily("Segoe MDL2 Assets");
            _keepOnTopButton.Width = 30;
            _keepOnTopButton.Height = 30;
            _keepOnTopButton.Margin = new Thickness(8, 0, 0, 0);
            _keepOnTopButton.ToolTip = "Keep on top";
            // Topmost follows the toggle in both directions. The window can change only through
            // the toggle, so the saved keep-on-top read in OnClosing matches the pin.
            _keepOnTopButton.Checked += (_, _) => Topmost = true;
            _keepOnTopButton.Unchecked += (_, _) => Topmost = false;
            // DockPanel docks children outward from the edge in the order they are added. The pin
            // takes the far right, the run button sits to its left, and the search box, added last
            // and not docked, fills the rest.
            DockPanel.SetDock(_keepOnTopButton, Dock.Right);
            searchBar.Children.Add(_keepOnTopButton);
            var run = CreateButton(Text.Get("panel.search.run"), true);
            run.Margin = new Thickness(8, 0, 0, 0);
            run.Click += (_, _) => Search(_searchBox.Text);
            DockPanel.SetDock(run, Dock.Right);
            searchBar.Children.Add(run);
            _searchBox.Height = 30;
            _searchBox.Padding = new Thickness(6, 0, 6, 0);
            _searchBox.VerticalContentAlignment = VerticalAlignment.Center;
            _searchBox.FontSize = 13;
            _searchBox.ToolTip = Text.Get("panel.search");
            _searchBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                // Marking Enter handled stops it from reaching other handlers after the search
                // starts.
                e.Handled = true;
                Search(_searchBox.Text);
            };
            searchBar.Children.Add(_searchBox);
            // The root uses the same rule: search bar and status lines at the top, footer then
            // details at the bottom, and the photo stage, added last, fills the middle.
            DockPanel.SetDock(searchBar, Dock.Top);
            root.Children.Add(searchBar);

            // Count and limit lines.
            var status = new StackPanel { Margin = new Thickness(16, 0, 16, 8) };
            _countText.FontWeight = FontWeights.SemiBold;
            _countText.Foreground = InkBrush;
            status.Children.Add(_countText);
            _limitText.Foreground = MutedBrush;
            _limitText.FontSize = 11.5;
            _limitText.TextWrapping = TextWrapping.Wrap;
            _limitText.Margin = new Thickness(0, 2, 0, 0);
            status.Children.Add(_limitText);
            DockPanel.SetDock(status, Dock.Top);
            root.Children.Add(status);

            // Footer: previous, next, open.
            var footer = new DockPanel { LastChildFill = false };
            // ShowPhoto ignores an index outside the result, so these handlers need no bounds
            // check of their own.
            _previousButton.Click += (_, _) => ShowPhoto(_index - 1);
            _nextButton.Click += (_, _) => ShowPhoto(_index + 1);
            _nextButton.Margin = new Thickness(8, 0, 0, 0);
            footer.Children.Add(_previousButton);
            footer.Children.Add(_nextButton);
            _openButton.Click += (_, _) => OpenOriginal();
            DockPanel.SetDock(_openButton, Dock.Right);
            footer.Children.Add(_openButton);
            var footerBorder = new Border
            {
                Background = FooterBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 10, 16, 10),
                Child = footer,
            };
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            root.Children.Add(footerBorder);

            // Details of the photo on screen.
            var meta = new StackPanel { Margin = new Thickness(16, 8, 16, 10) };
            _metaText.Foreground = InkBrush;
            _metaText.TextWrapping = TextWrapping.Wrap;
            meta.Children.Add(_metaText);
            _fileText.Foreground = MutedBrush;
            _fileText.FontSize = 11;
            // Long paths are cut with an ellipsis. ShowPhoto sets the tooltip to the whole path.
            _fileText.TextTrimming = TextTrimming.CharacterEllipsis;
            meta.Children.Add(_fileText);
            DockPanel.SetDock(meta, Dock.Bottom);
            root.Children.Add(meta);

            // The photo, or a message in its place.
            _image.Stretch = Stretch.Uniform;
            _image.Margin = new Thickness(8);
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            // ClickCount 2 makes only a double click open the file; a single click does nothing.
            _image.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) OpenOriginal(); };
            _messageHeading.FontSize = 15;
            _messageHeading.FontWeight = FontWeights.SemiBold;
            _messageHeading.Foreground = InkBrush;
            _messageHeading.TextAlignment = TextAlignment.Center;
            _messageHeading.TextWrapping = TextWrapping.Wrap;
            _messageBody.Foreground = MutedBrush;
            _messageBody.TextAlignment = TextAlignment.Center;
            _messageBody.TextWrapping = TextWrapping.Wrap;
            _messageBody.Margin = new Thickness(0, 6, 0, 0);
            _message.VerticalAlignment = VerticalAlignment.Center;
            _message.HorizontalAlignment = HorizontalAlignment.Center;
            _message.MaxWidth = 380;
            _message.Children.Add(_messageHeading);
            _message.Children.Add(_messageBody);
            // The image and the message share the one Grid cell and overlap. ShowMessage clears
            // the image and ShowPhoto collapses the message, so normally only one of them shows.
            var stage = new Grid();
            stage.Children.Add(_image);
            stage.Children.Add(_message);
            root.Children.Add(new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(16, 0, 16, 0),
                Child = stage,
            });

            Content = root;
            // Arrow keys page through the photos unless the search box has the keyboard.
            PreviewKeyDown += (_, e) =>
            {
                // PreviewKeyDown reaches the window before the focused control. Without this
                // check, Left and Right in the search box would page photos instead of moving the
                // caret.
                if (_searchBox.IsKeyboardFocusWithin) return;
                if (e.Key == Key.Left) { ShowPhoto(_index - 1); e.Handled = true; }
                else if (e.Key == Key.Right) { ShowPhoto(_index + 1); e.Handled = true; }
            };
        }

        /// <summary>
        /// Opens at the saved place and size when restoring is on and all four values are saved
        /// and still fall on a screen; otherwise centred at the default size.
        /// </summary>
        private void ApplySavedBounds(SkuGallerySettings settings)
        {
            // Keep-on-top is restored even when position restoring is off.
            Topmost = settings.ViewerKeepOnTop;
            _keepOnTopButton.IsChecked = settings.ViewerKeepOnTop;
            // Each `is not double` pattern both tests a nullable value and binds it. A single
            // missing value leaves the default centred size.
            if (!settings.ViewerRestorePosition
                || settings.ViewerLeft is not double left || settings.ViewerTop is not double top
                || settings.ViewerWidth is not double width || settings.ViewerHeight is not double height)
            {
                return;
            }
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // The saved rectangle is tested against the box around all monitors, with a size of at
            // least 1 so a zero size still counts. Example: screens spanning 0,0 to 1920,1080 and
            // a saved Left of 2500 do not intersect, so the window opens centred.
            if (!screen.IntersectsWith(new Rect(left, top, Math.Max(1, width), Math.Max(1, height)))) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
            // A saved size below the minimum is raised to 420 by 360.
            Width = Math.Max(MinWidth, width);
            Height = Math.Max(MinHeight, height);
        }

        /// <summary>
        /// Saves keep-on-top, and the place and size when restoring is on, into the settings as
        /// they are now on disk, so changes made in Settings meanwhile are kept.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // The base call raises Closing for other handlers first. If one of them cancelled,
            // nothing is saved.
            base.OnClosing(e);
            if (e.Cancel) return;
            try
            {
                var settings = SkuGallerySettings.Load();
                settings.ViewerKeepOnTop = Topmost;
                // While maximised or minimised, Left, Top and the actual size describe that state,
                // so RestoreBounds supplies the normal-state rectangle instead.
                Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
                // An empty rectangle leaves the bounds already saved untouched.
                if (settings.ViewerRestorePosition && !bounds.IsEmpty)
                {
                    settings.ViewerLeft = bounds.Left;
                    settings.ViewerTop = bounds.Top;
                    settings.ViewerWidth = bounds.Width;
                    settings.ViewerHeight = bounds.Height;
                }
                settings.Save();
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a settings error never keeps the window from
                // closing.
                DiagnosticLog.Error("Cannot save the photo window settings", ex);
            }
        }

        /// <summary>
        /// Runs the search off the window's thread; only the newest search is shown.
        /// </summary>
        private async void Search(string? sku)
        {
            // A null SKU is treated as an empty one.
            string wanted = (sku ?? string.Empty).Trim();
            // The comparison ignores case, so AB12 after ab12 keeps Show all, while any other SKU
            // turns it off.
            if (!string.Equals(wanted, _sku, StringComparison.OrdinalIgnoreCase)) _showAll = false;
            _sku = wanted;
            _searchBox.Text = wanted;
            Title = wanted.Length == 0 ? ProductInfo.Name : ProductInfo.Name + " - " + wanted;
            // The version is taken before the empty check, so clearing the box also makes any
            // running search drop its result.
            int version = ++_searchVersion;
            if (wanted.Length == 0)
            {
                // An empty SKU asks for one.
                SetResult(PhotoSearchResult.Empty, null, false);
                ShowMessage(Text.Get("panel.ready"), Text.Get("panel.ready.hint"), false);
                _countText.Text = string.Empty;
                _searchBox.Focus();
                return;
            }

            var settings = SkuGallerySettings.Load();
            var search = settings.ToSearchOptions();
            // The saved limit is kept before Show all replaces it with NoLimit, so SetResult can
            // still compare the match count against it.
            int settingsLimit = search.Limit;
            if (_showAll) search.Limit = PhotoSearchOptions.NoLimit;
            // Copied into a local before the worker starts, so the search uses the path in force
            // when it began, even if ApplyCommand swaps _options meanwhile.
            string databasePath = _options.DatabasePath;
            PhotoSearchResult result;
            try
            {
                // The source runs on a thread-pool thread. The await resumes on the window's
                // thread, so the code after it may touch controls.
                result = await Task.Run(() => settings.UseMySql
                    ? new MySqlPhotoSource(settings.ToMySqlOptions()).Search(wanted, search, settings.ToNamingRule())
                    : new PhotoIndexDatabase(databasePath).Search(wanted, search));
            }
            catch (Exception ex)
            {
                // A search that has already been superseded is neither logged nor shown.
                if (version != _searchVersion) return;
                DiagnosticLog.Error("Photo window search failed for " + wanted, ex);
                SetResult(PhotoSearchResult.Empty, null, false);
                _countText.Text = string.Empty;
                ShowMessage(Text.Get("search.error.title"), Text.Get(settings.UseMySql ? "search.error.mysql" : "search.error.index"), true);
                return;
            }
            if (version != _searchVersion) return;
            // A limit of 0 or less passes null, so the all-shown line cannot appear. Example:
            // limit 20 with Show all and 35 matches shows all 35, and the limit line offers the
            // way back to 20.
            SetResult(result, settingsLimit > 0 ? settingsLimit : null, search.LatestSeasonOnly);
            if (result.Photos.Count == 0)
            {
                _countText.Text = Text.Get("panel.nophotos.count");
                ShowMessage(Text.Get("panel.nophotos"), string.Format(CultureInfo.CurrentCulture, Text.Get("panel.nophotos.for"), wanted), false);
                return;
            }
            // ShowPhoto also collapses any earlier message.
            ShowPhoto(0);
        }

        /// <summary>
        /// Keeps the result and writes the limit line: how many of the matches are shown, with
        /// "Show all" when the limit cut some, the way back once all are shown, and the latest
        /// season filter when it is on.
        /// </summary>
        private void SetResult(PhotoSearchResult result, int? limit, bool latestSeasonOnly)
        {
            _result = result;
            // The index, image and detail lines are cleared here, so nothing from the previous
            // result stays on screen.
            _index = 0;
            _limitText.Inlines.Clear();
            _limitText.ToolTip = null;
            if (result.IsTruncated)
            {
                var summary = new Hyperlink(new Run(string.Format(CultureInfo.CurrentCulture, Text.Get("panel.limit.summary"), result.Photos.Count, result.TotalMatches)))
                {
                    Foreground = MutedBrush,
                    ToolTip = Text.Get("panel.limit.click"),
                    TextDecorations = null,
                };
                summary.Click += (_, _) => OpenSettings();
                _limitText.Inlines.Add(summary);
                _limitText.Inlines.Add(new Run(" "));
                var showAll = new Hyperlink(new Run(Text.Get("panel.showall"))) { Foreground = AccentBrush, ToolTip = Text.Get("panel.filters.kept") };
                // The same SKU is searched again, and Search then asks for NoLimit because
                // _showAll is set.
                showAll.Click += (_, _) => { _showAll = true; Search(_sku); };
                _limitText.Inlines.Add(showAll);
            }
            else if (_showAll && limit is int cap && result.TotalMatches > cap)
            {
                _limitText.Inlines.Add(new Run(string.Format(CultureInfo.CurrentCulture, Text.Get("panel.limit.all"), cap, result.TotalMatches) + " "));
                var back = new Hyperlink(new Run(string.Format(CultureInfo.CurrentCulture, Text.Get("panel.limit.return"), cap))) { Foreground = AccentBrush };
                back.Click += (_, _) => { _showAll = false; Search(_sku); };
                _limitText.Inlines.Add(back);
                _limitText.ToolTip = Text.Get("panel.limit.local");
            }
            if (result.Photos.Count > 0 && latestSeasonOnly)
            {
                // The separator is added only when a limit line is already there.
                if (_limitText.Inlines.Count > 0) _limitText.Inlines.Add(new Run("  ·  "));
                _limitText.Inlines.Add(new Run(Text.Get("panel.filter.latest")));
            }
            // With no inlines the line collapses, leaving no empty row.
            _limitText.Visibility = _limitText.Inlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _image.Source = null;
            _metaText.Text = string.Empty;
            _fileText.Text = string.Empty;
            UpdateButtons();
        }

        /// <summary>
        /// Shows photo number index (from 0) with its details; an index outside the result does
        /// nothing. The file is read off the window's thread into memory, so it is not held open.
        /// </summary>
        private async void ShowPhoto(int index)
        {
            if (index < 0 || index >= _result.Photos.Count) return;
            _index = index;
            PhotoRecord photo = _result.Photos[index];
            // Positions are shown counting from 1. A truncated result also gives the total number
            // of matches.
            _countText.Text = _result.IsTruncated
                ? string.Format(CultureInfo.CurrentCulture, Text.Get("panel.count.total"), index + 1, _result.Photos.Count, _result.TotalMatches)
                : string.Format(CultureInfo.CurrentCulture, Text.Get("panel.count"), index + 1, _result.Photos.Count);
            _metaText.Text = Describe(photo);
            _fileText.Text = photo.FullPath;
            _fileText.ToolTip = photo.FullPath;
            UpdateButtons();
            // The message is hidden before the load, and a failed load brings it back. The
            // previous image stays on screen until the new one is ready.
            _message.Visibility = Visibility.Collapsed;

            // Example: pressing Right twice quickly starts loads 1 and 2. If load 1 finishes last,
            // 1 != 2 and it is dropped.
            int version = ++_imageVersion;
            ImageSource? image;
            try
            {
                image = await Task.Run(() => LoadImage(photo.FullPath));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Cannot read photo " + photo.FullPath, ex);
                image = null;
            }
            if (version != _imageVersion) return;
            _image.Source = image;
            if (image == null) ShowMessage(Text.Get("panel.nothing"), Text.Get("panel.photo.unreadable"), true);
        }

        private static string Describe(PhotoRecord photo)
        {
            // Only non-blank codes are listed, and a front or back label is added for those kinds.
            // When there is nothing to show, the result is an empty string.
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(photo.ModelCode)) parts.Add(Text.Get("panel.meta.model") + ": " + photo.ModelCode);
            if (!string.IsNullOrWhiteSpace(photo.ColorCode)) parts.Add(Text.Get("panel.meta.colour") + ": " + photo.ColorCode);
            if (!string.IsNullOrWhiteSpace(photo.SeasonPrefix)) parts.Add(Text.Get("panel.meta.season") + ": " + photo.SeasonPrefix);
            if (photo.Kind == PhotoKind.Front) parts.Add(Text.Get("panel.meta.front"));
            else if (photo.Kind == PhotoKind.Back) parts.Add(Text.Get("panel.meta.back"));
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Decoded at most 1920 pixels wide, which is all the window can show, and frozen so the
        /// window's thread can use it. The first read takes only the size from the header.
        /// </summary>
        private static ImageSource LoadImage(string path)
        {
            // Sharing read and write lets another program keep the file open, even for writing,
            // while it is read here.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // DelayCreation reads the header without decoding any pixels.
            int width = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).PixelWidth;
            // Rewinds the stream, because the header read moved its position.
            stream.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes everything during EndInit, so the stream can be disposed when the
            // method returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Narrower images decode at their own width. With only the width set, the height
            // scales with it: a 4000 by 3000 photo decodes at 1920 by 1440.
            image.DecodePixelWidth = Math.Min(width, 1920);
            image.StreamSource = stream;
            image.EndInit();
            // Freezing lets a bitmap built on the pool thread be used by the window's thread.
            image.Freeze();
            return image;
        }

        private void ShowMessage(string heading, string body, bool error)
        {
            _image.Source = null;
            _messageHeading.Text = heading;
            _messageHeading.Foreground = error ? ErrorBrush : InkBrush;
            _messageBody.Text = body;
            // An empty body collapses, leaving the heading alone.
            _messageBody.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
            _message.Visibility = Visibility.Visible;
        }

        private void UpdateButtons()
        {
            // With an empty result the index is 0, so all three buttons are disabled.
            _previousButton.IsEnabled = _index > 0;
            _nextButton.IsEnabled = _index + 1 < _result.Photos.Count;
            _openButton.IsEnabled = _result.Photos.Count > 0;
        }

        private void OpenOriginal()
        {
            if (_index < 0 || _index >= _result.Photos.Count) return;
            string path = _result.Photos[_index].FullPath;
            try
            {
                // Shell execute opens the file in its associated program. The null check covers
                // Start returning no new process, and Dispose releases only the handle, not the
                // program.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("Cannot open photo " + path, ex);
                SkuGalleryDialog.ShowWarning(this, ProductInfo.Name, Text.Get("panel.open"), Text.Get("panel.photo.unreadable"));
            }
        }

        /// <summary>
        /// The limit lives in Settings; the search runs again with what was saved there.
        /// </summary>
        private void OpenSettings()
        {
            // ShowDialog blocks until Settings closes. _showAll is kept, so Show all stays on for
            // this SKU.
            new SettingsWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            Search(_sku);
        }

        private static Button CreateButton(string text, bool primary)
        {
            // Every button in this window has a minimum width of 88.
            return DialogButton.Create(text, primary, 88);
        }

        private static SolidColorBrush Brush(string hex)
        {
            // ColorConverter throws on text it cannot parse, so a bad string fails the class's
            // static initialisation.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
