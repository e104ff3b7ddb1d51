/*
 * Builds a fixed-size settings dialog that edits one SkuGallerySettings instance, loaded when the
 * window is created and written to storage by this window only after OK passes the naming-rule
 * check. The layout is a left navigation list and a content area. Its four pages are built on
 * first visit and then cached, while the editable controls are fields created up front, so their
 * values survive page switches. Text-change and selection handlers keep the naming preview and the
 * per-part role pickers in step with the separator, word lists, sample name and position boxes.
 * Reset saves a fresh default settings object instead of the edited one. The OK, Cancel and Reset
 * buttons close through a guard that calls Close at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using Microsoft.Win32;
using DalraVel.Core;

namespace DalraVel.Viewer
{
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// The XAML style strings further down repeat several of these colour values as literal
        /// text instead of reading these constants, so a palette change has to be made in both
        /// places.
        /// </summary>
        private const string AccentHex = "#6B2A8F";
        private const string AccentHoverHex = "#582174";
        private const string AccentPressedHex = "#471A5E";
        private const string LineHex = "#C9D3DF";
        private const string InkHex = "#1F2933";
        private const string ScrollTrackHex = "#F1F3F6";
        private const string ScrollThumbHex = "#CDD3DB";
        private const string ScrollThumbDragHex = "#8B95A3";
        private const string ScrollArrowHex = "#6B7684";
        private const string ScrollArrowHoverHex = "#DDE1E7";
        private const string ScrollThumbHoverHex = "#AEB6C1";
        private const string AccentTintHex = "#F2EAF7";
        private const string AccentSelectedHex = "#E6D9EF";
        /// <summary>
        /// Width of the label column. CreateFormGrid, BuildFieldRow, CreateHint and the option and
        /// preview margins all use it, so inputs on every page line up under one left edge.
        /// </summary>
        private const double LabelWidth = 112d;
        private const double TextFieldWidth = 300d;

        /// <summary>
        /// Built once when the class is first used and frozen by Brush, so the same brush instances
        /// are shared by all controls of every window instance.
        /// </summary>
        private static readonly Brush WindowBrush = Brush("#FFFFFF");
        private static readonly Brush InkBrush = Brush(InkHex);
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush(LineHex);
        private static readonly Brush AccentBrush = Brush(AccentHex);
        private static readonly Brush AccentHoverBrush = Brush(AccentHoverHex);
        private static readonly Brush OkBrush = Brush("#1B7F4B");
        private static readonly Brush ErrorBrush = Brush("#B3261E");
        private static readonly Brush FooterBrush = Brush("#F7F8FA");
        private static readonly Brush NavBrush = Brush("#FAFBFC");
        private static readonly Brush InfoBrush = Brush("#2B7CD3");
        private static readonly Brush ScrollTrackBrush = Brush(ScrollTrackHex);
        private static readonly Brush ScrollThumbBrush = Brush("#C3CAD4");
        private static readonly Brush ScrollThumbHoverBrush = Brush("#A6AFBC");
        /// <summary>
        /// The order of this array is the order of the language combo items, so the combo's
        /// selected index maps straight back to an AppLanguage when saving.
        /// </summary>
        private static readonly AppLanguage[] LanguageOrder = {
            AppLanguage.Automatic, AppLanguage.English, AppLanguage.Italian, AppLanguage.Romanian
        };

        /// <summary>
        /// These strings serve three roles at once: the suffix of each combo item's text key, the
        /// value stored in PhotoInsertPosition, and the index mapping for the insert-position
        /// combo. Reordering them changes all three together.
        /// </summary>
        private static readonly string[] InsertPositions = { "Active", "Right", "Left", "Above" };

        /// <summary>
        /// Created only when the photos page is built, so RebuildPartsRow, which can run before
        /// that, checks it for null.
        /// </summary>
        private TextBlock _partsHint;
        /// <summary>
        /// Set while PartRoleChanged rewrites the position boxes and the other role combos. The
        /// SelectionChanged events raised by those writes see the flag and return at once instead
        /// of re-entering.
        /// </summary>
        private bool _syncingParts;
        private TextBlock _folderHint;
        /// <summary>
        /// Created with the catalog page. UpdateSourceVisibility checks it for null in case it runs
        /// before that page exists.
        /// </summary>
        private TextBlock _mySqlHint;

        /// <summary>
        /// The single settings object this dialog edits. It is loaded in the constructor, handed to
        /// MySqlSettingsWindow, updated from the controls on OK and then saved.
        /// </summary>
        private readonly SkuGallerySettings _settings;
        /// <summary>
        /// Becomes true once a close has started, either from CloseOnce or from an OnClosing that
        /// was not cancelled.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Editable controls are fields created with the window rather than inside the page
        /// builders. ConfigureControls can therefore fill them before any page exists, and their
        /// values persist while pages are swapped.
        /// </summary>
        private readonly TextBox _photoFolderBox = new TextBox();
        private readonly TextBox _extensionsBox = new TextBox();
        private readonly TextBox _excludeContainsBox = new TextBox();
        private readonly ComboBox _sourceBox = new ComboBox();
        private readonly Button _mySqlButton = CreateButton("MySQL settings...", false);
        private readonly CheckBox _restorePositionBox = new CheckBox();
        private readonly CheckBox _showContextMenuBox = new CheckBox();
        private readonly CheckBox _showOnHomeTabBox = new CheckBox();
        private readonly TextBox _homeTabButtonBox = new TextBox();
        private readonly CheckBox _enableF4Box = new CheckBox();
        private readonly ComboBox _namingKindBox = new ComboBox();
        private readonly TextBox _seasonPosBox = new TextBox();
        private readonly TextBox _skuPosBox = new TextBox();
        private readonly TextBox _colorPosBox = new TextBox();
        /// <summary>
        /// _positionRows holds the part pickers and their hint and is visible only in manual naming
        /// mode. _partsRow is cleared and refilled by RebuildPartsRow.
        /// </summary>
        private readonly StackPanel _positionRows = new StackPanel();
        private readonly StackPanel _partsRow = new StackPanel();
        private readonly TextBox _separatorBox = new TextBox();
        private readonly TextBox _frontTokensBox = new TextBox();
        private readonly TextBox _backTokensBox = new TextBox();
        private readonly TextBox _sampleBox = new TextBox();
        private readonly TextBlock _previewText = new TextBlock();
        private readonly TextBox _seasonFilterBox = new TextBox();
        private readonly ComboBox _sortOrderBox = new ComboBox();
        private readonly TextBox _photoLimitBox = new TextBox();
        /// <summary>
        /// Wraps the folder, extensions and exclude rows so UpdateSourceVisibility can hide them as
        /// one block.
        /// </summary>
        private readonly StackPanel _folderRows = new StackPanel();

        /// <summary>
        /// Items are the page titles from Pages, and the selected index is used directly as the
        /// page index.
        /// </summary>
        private readonly ListBox _navigation = new ListBox();
        private readonly TextBlock _sectionTitle = new TextBlock();
        private readonly TextBlock _sectionSubtitle = new TextBlock();
        private readonly Border _pageHost = new Border();
        /// <summary>
        /// Cache of built pages keyed by navigation index. Each page contains the shared field
        /// controls, and a WPF element can have only one logical parent. A page must therefore be
        /// built once and reused, not rebuilt on every visit.
        /// </summary>
        private readonly Dictionary<int, UIElement> _pages = new Dictionary<int, UIElement>();

        private readonly CheckBox _useTaskPaneBox = new CheckBox();
        private readonly CheckBox _paneThumbnailsBox = new CheckBox();
        private readonly ComboBox _insertPositionBox = new ComboBox();

        private readonly ComboBox _paneDockBox = new ComboBox();
        private readonly ComboBox _paneTriggerBox = new ComboBox();
        private readonly ComboBox _languageBox = new ComboBox();
        private readonly TextBox _paneWidthBox = new TextBox();
        private readonly TextBox _paneHeightBox = new TextBox();
        /// <summary>
        /// Groups the pane options that SetPaneOptionsEnabled disables and dims as one unit.
        /// </summary>
        private readonly StackPanel _paneOptions = new StackPanel();

        /// <summary>
        /// Settings are loaded before BuildLayout because ConfigureControls reads _settings to fill
        /// every control.
        /// </summary>
        public SettingsWindow()
        {
            _settings = SkuGallerySettings.Load();
            BuildLayout();
        }

        /// <summary>
        /// Titles are fetched through Text.Get when the class is first used, so they follow the
        /// language active at that moment. The number of entries sets how many navigation items
        /// exist and the index range ShowSection accepts. The order must match the cases in
        /// BuildSection.
        /// </summary>
        private static readonly (string Title, string Subtitle)[] Pages =
        {
            (Text.Get("settings.page.catalog"), Text.Get("settings.page.catalog.subtitle")),
            (Text.Get("settings.page.photos"), Text.Get("settings.page.photos.subtitle")),
            (Text.Get("settings.page.panel"), Text.Get("settings.page.panel.subtitle")),
            (Text.Get("settings.page.window"), Text.Get("settings.page.window.subtitle"))
        };

        /// <summary>
        /// The order of steps matters. ConfigureControls fills the field controls before
        /// ConfigureNavigation selects the first page and so places some of them in the tree.
        /// ApplyCurrentSettings runs last, after the catalog page and its hint exist.
        /// </summary>
        private void BuildLayout()
        {
            Title = Text.Get("settings.title");
            Width = 700d;
            Height = 680d;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DialogChrome.Apply(this);
            Background = WindowBrush;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = PhotoViewerWindow.LoadAppIcon();

            // Implicit styles keyed by type. Every ScrollBar, CheckBox, ComboBox and ComboBoxItem
            // under this window that has no explicit style picks these up, including the role
            // combos that RebuildPartsRow creates later.
            Resources[typeof(ScrollBar)] = CreateScrollBarStyle();
            Resources[typeof(CheckBox)] = CreateCheckBoxStyle();
            Resources[typeof(ComboBox)] = CreateComboBoxStyle();
            Resources[typeof(ComboBoxItem)] = CreateComboBoxItemStyle();

            ConfigureControls();

            var root = new Grid();
            // Row 0 takes the remaining height for navigation and pages; row 1 sizes to the
            // footer.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var body = new Grid();
            // Fixed 132-unit navigation column; the pages get the rest of the width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            var navigationBorder = new Border
            {
                Background = NavBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(12, 16, 10, 16)
            };
            navigationBorder.Child = _navigation;
            Grid.SetColumn(navigationBorder, 0);
            body.Children.Add(navigationBorder);

            var contentGrid = new Grid();
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(contentGrid, 1);
            body.Children.Add(contentGrid);

            var header = new StackPanel { Margin = new Thickness(22, 18, 22, 8) };
            _sectionTitle.FontSize = 16;
            _sectionTitle.FontWeight = FontWeights.SemiBold;
            _sectionTitle.Foreground = InkBrush;
            _sectionSubtitle.Foreground = MutedBrush;
            _sectionSubtitle.FontSize = 11.5;
            _sectionSubtitle.Margin = new Thickness(0, 3, 0, 0);
            _sectionSubtitle.TextWrapping = TextWrapping.Wrap;
            header.Children.Add(_sectionTitle);
            header.Children.Add(_sectionSubtitle);
            Grid.SetRow(header, 0);
            contentGrid.Children.Add(header);

            // Only the page area scrolls. Horizontal scrolling is disabled, so pages are measured
            // against the visible width instead of growing sideways, and the viewer itself is not
            // a tab stop.
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(22, 4, 18, 18),
                Focusable = false,
                Content = _pageHost
            };
            Grid.SetRow(scroller, 1);
            contentGrid.Children.Add(scroller);

            // Setting the first navigation item here builds and shows the catalog page at once. As
            // a result, _folderRows and _mySqlHint exist before ApplyCurrentSettings runs at the
            // end of this method.
            ConfigureNavigation();

            var footerBorder = new Border
            {
                Background = FooterBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 22, 12)
            };
            var footerGrid = new Grid();
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Reset asks for confirmation, then overwrites the stored settings with defaults and
            // closes. It keeps none of the edits made in this dialog.
            var reset = CreateButton(Text.Get("button.reset"), false);
            reset.Click += ResetDefaults;
            reset.ToolTip = Text.Get("button.reset.tooltip");
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(reset, 0);
            footerGrid.Children.Add(reset);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault and IsCancel tie the Enter and Escape keys to the OK and Cancel buttons.
            // Both handlers close through CloseOnce.
            var ok = CreateButton(Text.Get("button.ok"), true);
            ok.Click += SaveSettings;
            ok.Margin = new Thickness(0, 0, 8, 0);
            ok.IsDefault = true;
            actions.Children.Add(ok);
            var close = CreateButton(Text.Get("button.cancel"), false);
            close.Click += delegate { CloseOnce(); };
            close.IsCancel = true;
            actions.Children.Add(close);
            Grid.SetColumn(actions, 1);
            footerGrid.Children.Add(actions);
            footerBorder.Child = footerGrid;
            Grid.SetRow(footerBorder, 1);
            root.Children.Add(footerBorder);

            Content = root;
            ApplyCurrentSettings();
        }

        /// <summary>
        /// Reapplies the state that depends on several controls at once: which source rows are
        /// visible, whether the part pickers show, and the preview text. It only sets visibility
        /// and text, so running it again with unchanged inputs gives the same result;
        /// OnContentRendered calls it a second time.
        /// </summary>
        private void ApplyCurrentSettings()
        {
            UpdateSourceVisibility();
            UpdateNamingKindVisibility();
            UpdatePreview();
        }

        /// <summary>
        /// Fills every field control from _settings. Each value is written before any Checked,
        /// TextChanged or SelectionChanged handler is attached to that control, so loading triggers
        /// no preview or enable/disable updates. The home-tab field therefore gets its initial
        /// enabled state directly here, and the pane options get theirs when their page is built.
        /// </summary>
        private void ConfigureControls()
        {
            ConfigureTextBox(_photoFolderBox, _settings.PhotoFolder);
            // Extensions and the exclude list are shown through the same Normalize helpers that
            // SaveSettings applies to the edited text.
            ConfigureTextBox(_extensionsBox, SkuGallerySettings.NormalizeExtensions(_settings.PhotoExtensions));
            ConfigureTextBox(_excludeContainsBox, SkuGallerySettings.NormalizeList(_settings.PhotoExcludeContains));
            _sourceBox.Items.Add(Text.Get("settings.catalog.source.folder"));
            _sourceBox.Items.Add(Text.Get("settings.catalog.source.mysql"));
            // Source combo: index 0 is the folder source and index 1 the database source.
            // UpdateSourceVisibility and SaveSettings both rely on index 1 meaning UseMySql.
            _sourceBox.SelectedIndex = _settings.UseMySql ? 1 : 0;
            _sourceBox.FontSize = 12;
            _sourceBox.Height = 24;
            _sourceBox.Width = 200;
            _sourceBox.HorizontalAlignment = HorizontalAlignment.Left;
            _sourceBox.Margin = new Thickness(0, 3, 0, 3);
            _sourceBox.VerticalContentAlignment = VerticalAlignment.Center;
            // A source change only toggles visibility; the choice reaches the settings object only
            // on OK.
            _sourceBox.SelectionChanged += delegate { UpdateSourceVisibility(); };
            _mySqlButton.Margin = new Thickness(12, 0, 0, 0);
            _mySqlButton.MinWidth = 130;
            _mySqlButton.Click += OpenMySqlSettings;
            foreach (var language in LanguageOrder) _languageBox.Items.Add(Text.NameOf(language));
            // A stored language missing from LanguageOrder gives IndexOf -1, which Math.Max turns
            // into 0, the Automatic entry.
            _languageBox.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageOrder, _settings.Language));
            ConfigureComboBox(_languageBox, 170);
            ConfigureCheckBox(_useTaskPaneBox, Text.Get("settings.panel.use"), _settings.UseTaskPane);
            // These handlers toggle the pane options only on later changes. BuildPaneSection
            // applies the initial state.
            _useTaskPaneBox.Checked += delegate { SetPaneOptionsEnabled(true); };
            _useTaskPaneBox.Unchecked += delegate { SetPaneOptionsEnabled(false); };
            ConfigureCheckBox(_paneThumbnailsBox, Text.Get("settings.panel.thumbnails"), _settings.PaneShowThumbnails);
            foreach (var dock in SkuGallerySettings.PaneDocks) _paneDockBox.Items.Add(dock);
            // An unknown stored dock or trigger value falls back to the first entry of its array
            // in the same way.
            _paneDockBox.SelectedIndex = Math.Max(0, Array.IndexOf(SkuGallerySettings.PaneDocks, _settings.PaneDock));
            ConfigureComboBox(_paneDockBox, 140);
            // The three trigger items are added in a fixed order, while SaveSettings maps the
            // selected index through SkuGallerySettings.PaneTriggers. The two orders must agree
            // for the choice to round-trip.
            _paneTriggerBox.Items.Add(Text.Get("settings.panel.trigger.cell"));
            _paneTriggerBox.Items.Add(Text.Get("settings.panel.trigger.row"));
            _paneTriggerBox.Items.Add(Text.Get("settings.panel.trigger.manual"));
            _paneTriggerBox.SelectedIndex = Math.Max(0, Array.IndexOf(SkuGallerySettings.PaneTriggers, _settings.PaneLookupTrigger));
            ConfigureComboBox(_paneTriggerBox, 140);
            _insertPositionBox.Items.Clear();
            foreach (var position in InsertPositions) _insertPositionBox.Items.Add(Text.Get("settings.insert." + position));
            // This index is not clamped like the combos above. If the parsed value is not one of
            // InsertPositions, IndexOf gives -1 and nothing is selected; SaveSettings then stores
            // Right.
            _insertPositionBox.SelectedIndex = Array.IndexOf(InsertPositions, PhotoInsertPositions.Parse(_settings.PhotoInsertPosition));
            ConfigureComboBox(_insertPositionBox, 280);
            ConfigureTextBox(_paneWidthBox, _settings.PaneWidth.ToString(CultureInfo.InvariantCulture));
            _paneWidthBox.Width = 64;
            _paneWidthBox.HorizontalAlignment = HorizontalAlignment.Left;
            ConfigureTextBox(_paneHeightBox, _settings.PaneHeight.ToString(CultureInfo.InvariantCulture));
            _paneHeightBox.Width = 64;
            _paneHeightBox.HorizontalAlignment = HorizontalAlignment.Left;
            ConfigureCheckBox(_restorePositionBox, Text.Get("settings.window.restore"), _settings.ViewerRestorePosition);
            ConfigureCheckBox(_showContextMenuBox, Text.Get("settings.window.contextmenu"), _settings.ShowContextMenuItem);
            ConfigureCheckBox(_showOnHomeTabBox, Text.Get("settings.window.hometab"), _settings.ShowSearchOnHomeTab);
            ConfigureTextBox(_homeTabButtonBox, _settings.HomeTabButtonLabel);
            // The loop covers the single home-tab label box. MaxLength comes from
            // SkuGallerySettings so typing stops at the stored limit, and the box starts enabled
            // only when the home-tab option was saved as on.
            foreach (var homeTabField in new[] { _homeTabButtonBox })
            {
                homeTabField.MaxLength = SkuGallerySettings.MaxHomeTabLabelLength;
                homeTabField.Width = 180;
                homeTabField.HorizontalAlignment = HorizontalAlignment.Left;
                homeTabField.IsEnabled = _settings.ShowSearchOnHomeTab;
            }
            _showOnHomeTabBox.Checked += delegate { SetHomeTabFieldsEnabled(true); };
            _showOnHomeTabBox.Unchecked += delegate { SetHomeTabFieldsEnabled(false); };
            ConfigureCheckBox(_enableF4Box, Text.Get("settings.window.f4"), _settings.EnableF4Shortcut);
            _enableF4Box.ToolTip = Text.Get("settings.window.f4.hint");
            // The rule from the stored settings seeds the naming controls. A positions mode shows
            // as Manual (index 1) and any other mode as Auto (index 0); BuildRuleFromInputs maps
            // the index back to the mode strings.
            var rule = _settings.ToNamingRule();
            _namingKindBox.Items.Add(Text.Get("settings.photos.names.auto"));
            _namingKindBox.Items.Add(Text.Get("settings.photos.names.manual"));
            _namingKindBox.SelectedIndex = NamingRule.UsesPositions(rule.Mode) ? 1 : 0;
            _namingKindBox.FontSize = 12;
            _namingKindBox.Height = 24;
            _namingKindBox.Width = 200;
            _namingKindBox.HorizontalAlignment = HorizontalAlignment.Left;
            _namingKindBox.Margin = new Thickness(0, 3, 0, 3);
            _namingKindBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Visibility is updated before the preview, so RebuildPartsRow already sees the new
            // index when UpdateNamingKindVisibility calls it.
            _namingKindBox.SelectionChanged += delegate { UpdateNamingKindVisibility(); UpdatePreview(); };
            ConfigurePositionBox(_seasonPosBox, rule.SeasonPosition);
            ConfigurePositionBox(_skuPosBox, rule.SkuPosition);
            ConfigurePositionBox(_colorPosBox, rule.ColorPosition);
            ConfigureTextBox(_separatorBox, rule.Separator);
            // One-character separator. RebuildPartsRow and BuildRuleFromInputs both read an empty
            // box as an underscore.
            _separatorBox.MaxLength = 1;
            _separatorBox.Width = 40;
            _separatorBox.MinWidth = 40;
            _separatorBox.HorizontalAlignment = HorizontalAlignment.Left;
            ConfigureTextBox(_frontTokensBox, rule.FrontTokens);
            ConfigureTextBox(_backTokensBox, rule.BackTokens);
            // Default sample name for the preview. It is not loaded from or saved to the settings.
            ConfigureTextBox(_sampleBox, "SS27_GILET31W_104_back.jpg");
            _sampleBox.FontFamily = new FontFamily("Consolas");
            ConfigureTextBox(_seasonFilterBox, _settings.SeasonFilter);
            _seasonFilterBox.Width = 110;
            _seasonFilterBox.MinWidth = 110;
            _seasonFilterBox.HorizontalAlignment = HorizontalAlignment.Left;
            _sortOrderBox.Items.Add(Text.Get("settings.photos.sort.newest"));
            _sortOrderBox.Items.Add(Text.Get("settings.photos.sort.oldest"));
            _sortOrderBox.Items.Add(Text.Get("settings.photos.sort.name"));
            // Sort order combo index: 0 newest first, 1 oldest first, 2 by name. Any other stored
            // value shows as newest first, and SaveSettings applies the same mapping in reverse.
            _sortOrderBox.SelectedIndex = _settings.PhotoSortOrder == PhotoSortOrder.OldestFirst ? 1 : (_settings.PhotoSortOrder == PhotoSortOrder.ByName ? 2 : 0);
            _sortOrderBox.FontSize = 12;
            _sortOrderBox.Height = 24;
            _sortOrderBox.Width = 200;
            _sortOrderBox.HorizontalAlignment = HorizontalAlignment.Left;
            _sortOrderBox.Margin = new Thickness(0, 3, 0, 3);
            _sortOrderBox.VerticalContentAlignment = VerticalAlignment.Center;
            // A stored limit of zero or below shows as an empty box. SaveSettings turns an empty
            // or non-numeric box into PhotoSearchOptions.NoLimit. MaxLength caps typed input at
            // four characters.
            ConfigureTextBox(_photoLimitBox, _settings.PhotoLimit <= 0 ? string.Empty : _settings.PhotoLimit.ToString(CultureInfo.InvariantCulture));
            _photoLimitBox.MaxLength = 4;
            _photoLimitBox.Width = 60;
            _photoLimitBox.MinWidth = 60;
            _photoLimitBox.HorizontalAlignment = HorizontalAlignment.Left;
            foreach (var wordBox in new[] { _frontTokensBox, _backTokensBox, _sampleBox }) { wordBox.Width = TextFieldWidth; wordBox.HorizontalAlignment = HorizontalAlignment.Left; }
            // All seven naming inputs refresh the preview, but only the sample, separator and word
            // boxes rebuild the part pickers. The three position boxes do not, because
            // PartRoleChanged writes them, and a rebuild from there would replace the combos while
            // one of them is still raising SelectionChanged. Handlers run in the order they were
            // added, so the preview updates before the rebuild.
            foreach (var previewWatched in new[] { _separatorBox, _frontTokensBox, _backTokensBox, _sampleBox, _seasonPosBox, _skuPosBox, _colorPosBox })
                previewWatched.TextChanged += delegate { UpdatePreview(); };
            _sampleBox.TextChanged += delegate { RebuildPartsRow(); };
            _separatorBox.TextChanged += delegate { RebuildPartsRow(); };
            _frontTokensBox.TextChanged += delegate { RebuildPartsRow(); };
            _backTokensBox.TextChanged += delegate { RebuildPartsRow(); };
            _previewText.FontFamily = new FontFamily("Consolas");
            _previewText.FontSize = 11;
            _previewText.TextWrapping = TextWrapping.Wrap;
            // A left margin equal to LabelWidth puts the preview under the input column.
            _previewText.Margin = new Thickness(LabelWidth, 6, 0, 0);
        }

        /// <summary>
        /// Catalog page with language, source choice, and the folder rows and their hint. The
        /// folder block and the database hint are fields, so UpdateSourceVisibility can toggle them
        /// after this page exists.
        /// </summary>
        private StackPanel BuildCatalogSection()
        {
            var panel = new StackPanel
            {
                Children =
                {
                    CreateSectionTitle(Text.Get("settings.page.catalog")),
                    BuildFieldRow(Text.Get("settings.language"), _languageBox)
                }
            };

            var sourceRow = new StackPanel { Orientation = Orientation.Horizontal };
            sourceRow.Children.Add(_sourceBox);
            sourceRow.Children.Add(_mySqlButton);
            sourceRow.Children.Add(CreateInfoIcon(Text.Get("settings.catalog.source.info")));
            // A one-row form grid keeps the source row's label in the same LabelWidth column as
            // the folder rows below.
            var sourceGrid = CreateFormGrid(1);
            AddControlRow(sourceGrid, 0, Text.Get("settings.catalog.source"), sourceRow);
            panel.Children.Add(sourceGrid);

            var folderGrid = CreateFormGrid(3);
            // Only the folder row gets a browse button. A null handler makes AddInputRow let the
            // text box span the button column.
            AddInputRow(folderGrid, 0, Text.Get("settings.catalog.folder.label"), _photoFolderBox, BrowsePhotoFolder);
            AddInputRow(folderGrid, 1, Text.Get("settings.catalog.extensions.label"), _extensionsBox, null);
            AddControlRow(folderGrid, 2, Text.Get("settings.catalog.exclude"), TextBoxWithInfo(_excludeContainsBox, Text.Get("settings.catalog.exclude.info")));
            _folderRows.Children.Add(folderGrid);
            _folderHint = CreateHint(Text.Get("settings.catalog.folder.hint"));
            _folderRows.Children.Add(_folderHint);
            panel.Children.Add(_folderRows);
            _mySqlHint = CreateHint(Text.Get("settings.catalog.mysql.hint"));
            // Starts collapsed; UpdateSourceVisibility shows it when the database source is
            // selected.
            _mySqlHint.Visibility = Visibility.Collapsed;
            panel.Children.Add(_mySqlHint);
            return panel;
        }

        /// <summary>
        /// Photos page with the naming kind and separator, the per-part role pickers, filter, sort
        /// and limit, the word lists, and a sample name with the live preview. _partsRow may
        /// already hold columns before this page is first shown, because RebuildPartsRow fills it
        /// whenever Manual is selected.
        /// </summary>
        private StackPanel BuildPhotosSection()
        {
            var panel = new StackPanel
            {
                Children =
                {
                    CreateSectionTitle(Text.Get("settings.photos.heading"))
                }
            };

            var kindRow = new StackPanel { Orientation = Orientation.Horizontal };
            kindRow.Children.Add(_namingKindBox);
            kindRow.Children.Add(new TextBlock { Text = Text.Get("settings.photos.separator"), Foreground = InkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) });
            kindRow.Children.Add(_separatorBox);
            kindRow.Children.Add(CreateInfoIcon(Text.Get("settings.photos.names.info")));
            var kindGrid = CreateFormGrid(1);
            AddControlRow(kindGrid, 0, Text.Get("settings.photos.names"), kindRow);
            panel.Children.Add(kindGrid);

            // _partsRow sits inside a second horizontal panel, so the info icon stays after the
            // last part column however many columns RebuildPartsRow adds.
            _partsRow.Orientation = Orientation.Horizontal;
            var partsCell = new StackPanel { Orientation = Orientation.Horizontal };
            partsCell.Children.Add(_partsRow);
            partsCell.Children.Add(CreateInfoIcon(Text.Get("settings.photos.parts.info")));
            var partsGrid = CreateFormGrid(1);
            AddControlRow(partsGrid, 0, "Positions", partsCell);
            _positionRows.Children.Add(partsGrid);
            // Assigned only here. Until the photos page is built, RebuildPartsRow skips its hint
            // updates through the null checks.
            _partsHint = CreateHint(Text.Get("settings.photos.parts.hint"));
            _partsHint.Margin = new Thickness(LabelWidth, 2, 0, 0);
            _positionRows.Children.Add(_partsHint);
            panel.Children.Add(_positionRows);

            // Five auto-height rows, filled as rows 0 to 4 by the calls below. Grid places a child
            // with a row index past the last defined row into the last row, so the row count must
            // cover every index used.
            var wordsGrid = CreateFormGrid(5);
            AddControlRow(wordsGrid, 0, "Season", WithInfo(_seasonFilterBox, Text.Get("settings.photos.seasonfilter.info")));
            AddControlRow(wordsGrid, 1, Text.Get("settings.photos.show"), WithInfo(_sortOrderBox, Text.Get("settings.photos.sort.info")));
            AddControlRow(wordsGrid, 2, "Limit", WithInfo(_photoLimitBox, Text.Get("settings.photos.limit.info")));
            AddInputRow(wordsGrid, 3, Text.Get("settings.photos.front"), _frontTokensBox, null);
            AddInputRow(wordsGrid, 4, Text.Get("settings.photos.back"), _backTokensBox, null);
            panel.Children.Add(wordsGrid);
            var hintTokens = CreateHint(Text.Get("settings.photos.words.hint"));
            // The hint width is capped at the word boxes' width, so its wrapped lines sit under
            // those boxes.
            hintTokens.MaxWidth = TextFieldWidth;
            hintTokens.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(hintTokens);

            var checkGrid = CreateFormGrid(1);
            AddInputRow(checkGrid, 0, Text.Get("settings.photos.test"), _sampleBox, null);
            checkGrid.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(checkGrid);
            panel.Children.Add(_previewText);
            return panel;
        }

        /// <summary>
        /// StackPanel form: the input keeps its own width and the icon follows directly after it.
        /// </summary>
        private static StackPanel WithInfo(FrameworkElement input, string tooltip)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    input,
                    CreateInfoIcon(tooltip)
                }
            };
        }

        /// <summary>
        /// Grid form: column 0 stretches so the text box fills the row, while the icon keeps its
        /// natural size at the right.
        /// </summary>
        private static Grid TextBoxWithInfo(TextBox input, string tooltip)
        {
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            Grid.SetColumn(input, 0);
            grid.Children.Add(input);
            var icon = CreateInfoIcon(tooltip);
            Grid.SetColumn(icon, 1);
            grid.Children.Add(icon);
            return grid;
        }

        /// <summary>
        /// Draws a 15 by 15 circle with a centred i. Its tooltip wraps at 320 units, opens after
        /// 200 ms and stays up to 30 seconds, longer than the WPF default, so long help text can be
        /// read.
        /// </summary>
        private static FrameworkElement CreateInfoIcon(string tooltip)
        {
            var border = new Border
            {
                Width = 15,
                Height = 15,
                CornerRadius = new CornerRadius(7.5),
                BorderBrush = InfoBrush,
                BorderThickness = new Thickness(1.2),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Help,
                SnapsToDevicePixels = true
            };
            border.Child = new TextBlock
            {
                Text = "i",
                Foreground = InfoBrush,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            };
            border.ToolTip = new ToolTip
            {
                Content = new TextBlock { Text = tooltip, TextWrapping = TextWrapping.Wrap, MaxWidth = 320, FontSize = 12 },
                Background = Brushes.White,
                BorderBrush = LineBrush,
                Padding = new Thickness(9, 7, 9, 7)
            };
            ToolTipService.SetInitialShowDelay(border, 200);
            ToolTipService.SetShowDuration(border, 30000);
            return border;
        }

        /// <summary>
        /// Index 1 (database) shows the settings button and its hint and hides the folder block;
        /// index 0 does the reverse. The hint may not exist yet if this runs before the catalog
        /// page is built.
        /// </summary>
        private void UpdateSourceVisibility()
        {
            var mySql = _sourceBox.SelectedIndex == 1;
            _mySqlButton.Visibility = mySql ? Visibility.Visible : Visibility.Collapsed;
            _folderRows.Visibility = mySql ? Visibility.Collapsed : Visibility.Visible;
            if (_mySqlHint != null) _mySqlHint.Visibility = mySql ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens a modal dialog owned by this window and given the same settings instance that OK
        /// later saves. Its result is not checked here.
        /// </summary>
        private void OpenMySqlSettings(object sender, RoutedEventArgs e)
        {
            var dialog = new MySqlSettingsWindow(_settings) { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Manual mode (index 1) shows the pickers and refreshes them from the current inputs. Auto
        /// only hides them and leaves the existing columns in place.
        /// </summary>
        private void UpdateNamingKindVisibility()
        {
            _positionRows.Visibility = _namingKindBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (_namingKindBox.SelectedIndex == 1) RebuildPartsRow();
        }

        /// <summary>
        /// Rebuilds one column per filename part, and does nothing in Auto mode. The sample's
        /// extension is dropped and the stem is split on the separator. Parts that the rule
        /// classifies as anything other than PhotoKind.Other get no column. Positions are 1-based
        /// over all split parts, so a skipped part still uses up its number. Example: with stem
        /// A_B_C and B classified as a kind, the columns show A as 1 and C as 3.
        /// </summary>
        private void RebuildPartsRow()
        {
            if (_namingKindBox.SelectedIndex != 1) return;
            _partsRow.Children.Clear();
            var separator = _separatorBox.Text.Length > 0 ? _separatorBox.Text : "_";
            var stem = Path.GetFileNameWithoutExtension(_sampleBox.Text.Trim());
            // Splitting is requested with StringSplitOptions.None, so empty parts between adjacent
            // separators are asked for. An empty part that reaches CreatePartColumn is shown as a
            // dash.
            var parts = stem.Length == 0 ? Array.Empty<string>() : DesktopCompatibility.Split(stem, separator, StringSplitOptions.None);
            // An empty stem, from an empty sample or a bare extension, gives no parts. A prompt
            // replaces the columns and the hint is hidden.
            if (parts.Length == 0)
            {
                _partsRow.Children.Add(new TextBlock
                {
                    Text = Text.Get("settings.preview.enter"),
                    Foreground = MutedBrush,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                });
                if (_partsHint != null) _partsHint.Visibility = Visibility.Collapsed;
                return;
            }
            if (_partsHint != null) _partsHint.Visibility = Visibility.Visible;
            var seasonPos = ReadPosition(_seasonPosBox);
            var skuPos = ReadPosition(_skuPosBox);
            var colorPos = ReadPosition(_colorPosBox);
            // The rule is rebuilt from the current inputs, so classification uses the word lists
            // as typed now, not the saved ones.
            var rule = BuildRuleFromInputs();
            var shown = 0;
            for (var index = 0; index < parts.Length; index++)
            {
                var position = index + 1;
                var text = parts[index];
                if (rule.ClassifyKind(text) != PhotoKind.Other)
                {
                    continue;
                }
                var role = PartRole.Ignore;
                // If one position was typed into more than one box, SKU wins over Season and
                // Season over Colour. RefreshPartSelections uses the same order, so both stay
                // consistent.
                if (position == skuPos)
                {
                    role = PartRole.Sku;
                }
                else if (position == seasonPos)
                {
                    role = PartRole.Season;
                }
                else if (position == colorPos)
                {
                    role = PartRole.Colour;
                }
                _partsRow.Children.Add(CreatePartColumn(text, position, role));
                shown++;
            }
            // Parts exist but every one was classified as a kind, so nothing can be assigned; a
            // message stands in for the columns.
            if (shown == 0)
            {
                _partsRow.Children.Add(new TextBlock
                {
                    Text = Text.Get("settings.preview.allwords"),
                    Foreground = MutedBrush,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                });
            }
        }

        /// <summary>
        /// Each column is the part's text above a role combo. The combo's Tag stores the 1-based
        /// position that PartRoleChanged and RefreshPartSelections read back. Its items follow
        /// PartRole order, so the enum value doubles as the selected index. Parts longer than 96
        /// units are trimmed with an ellipsis.
        /// </summary>
        private FrameworkElement CreatePartColumn(string text, int position, PartRole role)
        {
            var column = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            column.Children.Add(new TextBlock
            {
                Text = text.Length == 0 ? "-" : text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = text.Length == 0 ? MutedBrush : InkBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3),
                MaxWidth = 96,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var combo = new ComboBox
            {
                Height = 24,
                MinWidth = 82,
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = position
            };
            combo.Items.Add("Ignore");
            combo.Items.Add("Season");
            combo.Items.Add("SKU");
            combo.Items.Add("Colour");
            // The selection is set before the handler is attached, so building a column never runs
            // PartRoleChanged.
            combo.SelectedIndex = (int)role;
            combo.SelectionChanged += PartRoleChanged;
            column.Children.Add(combo);
            return column;
        }

        /// <summary>
        /// Writes the chosen role back into the position boxes. The part's position is first
        /// removed from all three boxes, so one position never belongs to two roles. It is then
        /// written into the box for the new role, which replaces that role's old position. Example:
        /// SKU is at 1 and the part at 2 is set to SKU. No box held 2, so the SKU box becomes 2,
        /// and the refresh shows part 1 as Ignore. Choosing Ignore only clears.
        /// </summary>
        private void PartRoleChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised while roles are being synchronised, and any sender that is not
            // a role combo with an int Tag.
            if (_syncingParts || !(sender is ComboBox combo) || !(combo.Tag is int position)) return;
            var role = (PartRole)combo.SelectedIndex;
            // The flag is set before the box writes, because RefreshPartSelections then changes
            // other combos' selections and their events would otherwise re-enter here. The finally
            // block clears it even if a write throws.
            _syncingParts = true;
            try
            {
                ClearPositionIf(_seasonPosBox, position);
                ClearPositionIf(_skuPosBox, position);
                ClearPositionIf(_colorPosBox, position);
                var target = role == PartRole.Season ? _seasonPosBox : role == PartRole.Sku ? _skuPosBox : role == PartRole.Colour ? _colorPosBox : null;
                if (target != null) target.Text = position.ToString(CultureInfo.InvariantCulture);
                RefreshPartSelections();
            }
            finally
            {
                _syncingParts = false;
            }
            // The box writes above already refreshed the preview through TextChanged. This call
            // also covers the case where no box text changed, such as choosing Ignore for a part
            // that held no role.
            UpdatePreview();
        }

        /// <summary>
        /// Clears the box only when it reads as this exact position; a box holding a different
        /// number is left as typed.
        /// </summary>
        private static void ClearPositionIf(TextBox box, int position)
        {
            if (ReadPosition(box) == position) box.Text = string.Empty;
        }

        /// <summary>
        /// Re-derives every role combo's selection from the three position boxes. It walks the
        /// column panels built by CreatePartColumn and finds the combos by their int Tag. Each
        /// SelectedIndex change raises SelectionChanged, so this runs only while _syncingParts is
        /// set.
        /// </summary>
        private void RefreshPartSelections()
        {
            var seasonPos = ReadPosition(_seasonPosBox);
            var skuPos = ReadPosition(_skuPosBox);
            var colorPos = ReadPosition(_colorPosBox);
            foreach (var child in _partsRow.Children)
            {
                if (child is StackPanel column)
                {
                    foreach (var candidate in column.Children)
                    {
                        if (candidate is ComboBox combo && combo.Tag is int position)
                        {
                            var selection = PartRole.Ignore;
                            if (position == skuPos) selection = PartRole.Sku;
                            else if (position == seasonPos) selection = PartRole.Season;
                            else if (position == colorPos) selection = PartRole.Colour;
                            combo.SelectedIndex = (int)selection;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Zero or negative positions show as an empty box, which ReadPosition reads back as no
        /// position.
        /// </summary>
        private static void ConfigurePositionBox(TextBox box, int value)
        {
            box.Text = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Anything that is not a positive integer after trimming, including empty text, reads as
        /// NamingRule.NoPosition.
        /// </summary>
        private static int ReadPosition(TextBox box)
        {
            return int.TryParse(box.Text.Trim(), out var value) && value > 0 ? value : NamingRule.NoPosition;
        }

        /// <summary>
        /// Viewer page with the options indented by LabelWidth, the home-tab label field, the F4
        /// option, and a button that resets the stored viewer position.
        /// </summary>
        private StackPanel BuildViewerSection()
        {
            var panel = new StackPanel();
            panel.Children.Add(CreateSectionTitle(Text.Get("settings.window.heading")));
            var viewerOptions = new StackPanel { Margin = new Thickness(LabelWidth, 0, 0, 0) };
            _restorePositionBox.Margin = new Thickness(0, 0, 0, 7);
            _showContextMenuBox.Margin = new Thickness(0, 0, 0, 7);
            viewerOptions.Children.Add(_restorePositionBox);
            viewerOptions.Children.Add(_showContextMenuBox);
            _showOnHomeTabBox.Margin = new Thickness(0, 0, 0, 0);
            viewerOptions.Children.Add(_showOnHomeTabBox);
            // The hint joins three localized fragments around two fixed words, so translations
            // supply only the text around those words.
            var homeTabHint = CreateHint(Text.Get("settings.window.hometab.hint.before") + "Caldebex" + Text.Get("settings.window.hometab.hint.middle") + "Photos" + Text.Get("settings.window.hometab.hint.after"));
            homeTabHint.Margin = new Thickness(0, 4, 0, 8);
            viewerOptions.Children.Add(homeTabHint);
            var homeTabLabels = BuildHomeTabNameRow("Button name", _homeTabButtonBox);
            homeTabLabels.Margin = new Thickness(18, 0, 0, 12);
            viewerOptions.Children.Add(homeTabLabels);
            _enableF4Box.Margin = new Thickness(0, 0, 0, 14);
            viewerOptions.Children.Add(_enableF4Box);
            var reset = CreateButton(Text.Get("settings.window.resetposition"), false);
            reset.Width = 150;
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            // Acts at once on the shared settings instance rather than on OK. It also unticks the
            // restore box, so a later OK does not store that option as ticked.
            reset.Click += delegate
            {
                _settings.ResetViewerPosition();
                _restorePositionBox.IsChecked = false;
            };
            viewerOptions.Children.Add(reset);
            panel.Children.Add(viewerOptions);
            return panel;
        }

        /// <summary>
        /// Validation comes first, so an invalid rule shows its error in red and the sample is not
        /// parsed. An empty sample shows a muted prompt. Otherwise the name is parsed and each
        /// field is shown, with a dash for empty ones. The line turns red with an extra note when
        /// no SKU was found, and green otherwise. Exceptions from parsing are shown as their
        /// message instead of escaping the text handler.
        /// </summary>
        private void UpdatePreview()
        {
            var rule = BuildRuleFromInputs();
            if (!rule.Validate(out var error))
            {
                _previewText.Text = error;
                _previewText.Foreground = ErrorBrush;
                return;
            }

            var name = _sampleBox.Text.Trim();
            if (name.Length == 0)
            {
                _previewText.Text = Text.Get("settings.preview.prompt");
                _previewText.Foreground = MutedBrush;
                return;
            }

            try
            {
                // Parse receives a full path built under the temp folder from the sample name;
                // only the name part comes from the input.
                var record = rule.Parse(Path.Combine(Path.GetTempPath(), name));
                _previewText.Text = "season: " + Display(record.SeasonPrefix) + "    SKU: " + Display(record.ModelCode)
                                   + "    " + string.Format("colour: {0}    photo: {1}", Display(record.ColorCode), record.Kind);
                _previewText.Foreground = record.ModelCode == null ? ErrorBrush : OkBrush;
                if (record.ModelCode == null) _previewText.Text += Text.Get("settings.preview.nosku");
            }
            catch (Exception ex)
            {
                _previewText.Text = ex.Message;
                _previewText.Foreground = ErrorBrush;
            }
        }

        /// <summary>
        /// Builds a rule from the unsaved inputs. Pattern and SeasonPrefixLength have no controls
        /// here and come from the loaded settings. In Auto mode HasSeason and HasColor are always
        /// true. In Manual mode each is true only when its box reads as a position above zero.
        /// </summary>
        private NamingRule BuildRuleFromInputs()
        {
            return new NamingRule
            {
                Mode = _namingKindBox.SelectedIndex == 1 ? "positions" : "fields",
                Separator = _separatorBox.Text.Length > 0 ? _separatorBox.Text : "_",
                Pattern = _settings.NamingPattern,
                FrontTokens = _frontTokensBox.Text,
                BackTokens = _backTokensBox.Text,
                SeasonPrefixLength = _settings.NamingSeasonPrefixLength,
                HasSeason = ReadPosition(_seasonPosBox) > 0 || _namingKindBox.SelectedIndex == 0,
                HasColor = ReadPosition(_colorPosBox) > 0 || _namingKindBox.SelectedIndex == 0,
                SeasonPosition = ReadPosition(_seasonPosBox),
                SkuPosition = ReadPosition(_skuPosBox),
                ColorPosition = ReadPosition(_colorPosBox)
            };
        }

        /// <summary>
        /// Copies the simple fields into _settings first. These in-memory changes stay on the
        /// instance if validation below fails, and the next OK copies them again from the controls.
        /// </summary>
        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            _settings.PhotoFolder = _photoFolderBox.Text.Trim();
            _settings.PhotoExtensions = SkuGallerySettings.NormalizeExtensions(_extensionsBox.Text);
            _settings.PhotoExcludeContains = SkuGallerySettings.NormalizeList(_excludeContainsBox.Text);
            // A combo with no selection falls back to a fixed value: Right for insert position and
            // dock, Manual for trigger, English for language. Each index reads the same array that
            // filled or matched that combo.
            _settings.PhotoInsertPosition = _insertPositionBox.SelectedIndex >= 0 ? InsertPositions[_insertPositionBox.SelectedIndex] : "Right";
            _settings.UseMySql = _sourceBox.SelectedIndex == 1;
            _settings.ViewerRestorePosition = _restorePositionBox.IsChecked == true;
            _settings.ShowContextMenuItem = _showContextMenuBox.IsChecked == true;
            _settings.ShowSearchOnHomeTab = _showOnHomeTabBox.IsChecked == true;
            _settings.HomeTabButtonLabel = SkuGallerySettings.NormalizeHomeTabLabel(_homeTabButtonBox.Text);
            _settings.EnableF4Shortcut = _enableF4Box.IsChecked == true;
            _settings.Language = _languageBox.SelectedIndex >= 0 ? LanguageOrder[_languageBox.SelectedIndex] : AppLanguage.English;
            _settings.UseTaskPane = _useTaskPaneBox.IsChecked == true;
            _settings.PaneShowThumbnails = _paneThumbnailsBox.IsChecked == true;
            _settings.PaneDock = _paneDockBox.SelectedIndex >= 0 ? SkuGallerySettings.PaneDocks[_paneDockBox.SelectedIndex] : "Right";
            _settings.PaneLookupTrigger = _paneTriggerBox.SelectedIndex >= 0 ? SkuGallerySettings.PaneTriggers[_paneTriggerBox.SelectedIndex] : "Manual";
            // The naming rule is checked before pane size, sort order, season filter, limit and
            // rule are applied and before Save. On failure nothing is written to disk and the
            // dialog stays open, with the sizes it opened with kept for the next attempt.
            var rule = BuildRuleFromInputs();
            if (!rule.Validate(out var error))
            {
                SkuGalleryDialog.ShowWarning(this, Text.Get("settings.naming.title"), Text.Get("settings.naming.check"), error);
                return;
            }
            // A fresh load lets ResolvePaneSize keep a pane size stored since this dialog opened,
            // when the box still shows the opened value. 380 and 260 are the fallbacks for
            // unreadable width and height input.
            var latest = SkuGallerySettings.Load();
            _settings.PaneWidth = ResolvePaneSize(_paneWidthBox.Text, _settings.PaneWidth, latest.PaneWidth, 380);
            _settings.PaneHeight = ResolvePaneSize(_paneHeightBox.Text, _settings.PaneHeight, latest.PaneHeight, 260);
            _settings.PhotoSortOrder = _sortOrderBox.SelectedIndex == 1 ? PhotoSortOrder.OldestFirst
                : _sortOrderBox.SelectedIndex == 2 ? PhotoSortOrder.ByName : PhotoSortOrder.NewestFirst;
            _settings.SeasonFilter = _seasonFilterBox.Text.Trim();
            // An unreadable limit, including an empty box, becomes NoLimit; a number goes through
            // NormalizeLimit.
            _settings.PhotoLimit = int.TryParse(_photoLimitBox.Text.Trim(), out var limitValue)
                ? PhotoSearchOptions.NormalizeLimit(limitValue) : PhotoSearchOptions.NoLimit;
            // The rule is applied last, then the whole instance is saved once and the window
            // closes through the guard.
            _settings.ApplyNamingRule(rule);
            _settings.Save();
            CloseOnce();
        }

        /// <summary>
        /// Chooses the pane size to store. Text that parses with the invariant culture, as
        /// ConfigureControls formatted it, is normalised; unreadable text becomes the fallback. A
        /// result that differs from the value shown at opening wins. Otherwise the latest stored
        /// value, normalised, is kept. Example: opened at 400, stored as 500 in the meantime, box
        /// still 400. If 400 normalises to 400, the result is 500 normalised. If the box is changed
        /// to 450, 450 normalised is returned.
        /// </summary>
        internal static int ResolvePaneSize(string input, int opened, int latest, int fallback)
        {
            var requested = int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? SkuGallerySettings.NormalizePaneSize(parsed, fallback) : fallback;
            if (requested != opened) return requested;
            return SkuGallerySettings.NormalizePaneSize(latest, fallback);
        }

        /// <summary>
        /// On confirmation, a new SkuGallerySettings with its constructor's values is saved over
        /// the stored settings and the dialog closes. The edited _settings instance is dropped
        /// without being saved here.
        /// </summary>
        private void ResetDefaults(object sender, RoutedEventArgs e)
        {
            if (!SkuGalleryDialog.Confirm(this, Text.Get("settings.reset.title"), Text.Get("settings.reset.question"), Text.Get("settings.reset.body"),
                    Text.Get("settings.reset.confirm"), "Cancel", Text.Get("settings.reset.licence")))
            {
                return;
            }
            new SkuGallerySettings().Save();
            CloseOnce();
        }

        /// <summary>
        /// Runs ApplyCurrentSettings again once the window content has first been rendered, after
        /// the layout built in the constructor.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            ApplyCurrentSettings();
        }

        /// <summary>
        /// Once the close is not cancelled, the flag is set so that a later CloseOnce call does not
        /// call Close a second time on a closing window.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Cancel is read after the base call, which raises the Closing event, so the flag is
            // set only when no handler kept the window open.
            if (!e.Cancel)
            {
                _isClosing = true;
            }
        }

        /// <summary>
        /// The dialog starts in the typed folder when it exists, otherwise with an empty
        /// InitialDirectory. Only a confirmed choice replaces the box text, after which the preview
        /// is refreshed.
        /// </summary>
        private void BrowsePhotoFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = Text.Get("settings.catalog.folder.choose"),
                InitialDirectory = Directory.Exists(_photoFolderBox.Text) ? _photoFolderBox.Text : string.Empty
            };
            if (dialog.ShowDialog(this) == true)
            {
                _photoFolderBox.Text = dialog.FolderName;
                UpdatePreview();
            }
        }

        /// <summary>
        /// Guard shared by OK, Cancel and Reset. The flag is set before Close, so a second call, or
        /// one made while a close is already under way, does nothing.
        /// </summary>
        private void CloseOnce()
        {
            if (_isClosing) return;
            _isClosing = true;
            Close();
        }

        /// <summary>
        /// Three columns: the fixed label column, a stretching input column, and an auto column
        /// used only by browse buttons. Rows size to their content.
        /// </summary>
        private static Grid CreateFormGrid(int rows)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var row = 0; row < rows; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            return grid;
        }

        /// <summary>
        /// The item style lives in the list's own resources, so it replaces the ListBoxItem
        /// template for navigation only. The selection handler is attached before SelectedIndex is
        /// set to 0, so that assignment shows the first page at once.
        /// </summary>
        private void ConfigureNavigation()
        {
            _navigation.BorderThickness = new Thickness(0);
            _navigation.Background = Brushes.Transparent;
            _navigation.FocusVisualStyle = null;
            _navigation.Resources[typeof(ListBoxItem)] = CreateNavigationItemStyle();
            _navigation.SelectionChanged += delegate { ShowSection(_navigation.SelectedIndex); };
            foreach (var page in Pages)
            {
                _navigation.Items.Add(page.Title);
            }
            _navigation.SelectedIndex = 0;
        }

        /// <summary>
        /// Out-of-range indexes, including -1 when nothing is selected, leave the current page as
        /// it is. Otherwise the header is updated and the page is taken from the cache, or built on
        /// first visit.
        /// </summary>
        private void ShowSection(int index)
        {
            if (index < 0 || index >= Pages.Length) return;
            _sectionTitle.Text = Pages[index].Title;
            _sectionSubtitle.Text = Pages[index].Subtitle;
            if (!_pages.TryGetValue(index, out var section))
            {
                section = BuildSection(index);
                _pages[index] = section;
            }
            _pageHost.Child = section;
        }

        /// <summary>
        /// Case numbers follow the order of Pages. Any index past 2 builds the viewer page, and
        /// ShowSection passes only 0 to 3.
        /// </summary>
        private UIElement BuildSection(int index)
        {
            switch (index)
            {
                case 0:
                    return BuildCatalogSection();
                case 1:
                    return BuildPhotosSection();
                case 2:
                    return BuildPaneSection();
                default:
                    return BuildViewerSection();
            }
        }

        /// <summary>
        /// Template built in code: a rounded Border named Border, holding a grid with a 3-unit bar
        /// named Accent and the content. The triggers address these names, so both names must stay
        /// as they are. Accent's -9 left margin cancels the border's 9-unit left padding, which
        /// puts the bar at the item's left edge.
        /// </summary>
        private static Style CreateNavigationItemStyle()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Border";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(9, 6, 8, 6));
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));

            var accent = new FrameworkElementFactory(typeof(Border));
            accent.Name = "Accent";
            accent.SetValue(FrameworkElement.WidthProperty, 3.0);
            accent.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            accent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            accent.SetValue(FrameworkElement.MarginProperty, new Thickness(-9, 0, 0, 0));
            accent.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            accent.SetValue(Border.BackgroundProperty, Brushes.Transparent);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(accent);
            grid.AppendChild(content);
            border.AppendChild(grid);

            var template = new ControlTemplate(typeof(ListBoxItem));
            template.VisualTree = border;
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Brush(AccentTintHex), "Border"));
            template.Triggers.Add(hover);
            // When selected, the accent bar is filled and the text takes the accent brush and
            // semibold weight; hover alone only tints the background.
            var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Border.BackgroundProperty, Brush(AccentTintHex), "Border"));
            selected.Setters.Add(new Setter(Border.BackgroundProperty, AccentBrush, "Accent"));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, AccentBrush));
            selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            template.Triggers.Add(selected);

            // Foreground and font weight are set through style setters, which rank below template
            // triggers, so the selected trigger can override them.
            return new Style(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(Control.TemplateProperty, template),
                    new Setter(Control.ForegroundProperty, InkBrush),
                    new Setter(Control.FontSizeProperty, 12.0),
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.PaddingProperty, new Thickness(0)),
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null)
                }
            };
        }

        /// <summary>
        /// Pane page. The enabled state is applied once here from the saved value, since the
        /// checkbox's Checked and Unchecked handlers only react to later changes. The
        /// insert-position row sits outside _paneOptions, so it stays enabled when the pane is off.
        /// </summary>
        private StackPanel BuildPaneSection()
        {
            var panel = new StackPanel();
            _useTaskPaneBox.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(_useTaskPaneBox);
            panel.Children.Add(CreateHint(Text.Get("settings.panel.use.hint")));

            _paneOptions.Margin = new Thickness(0, 14, 0, 0);
            _paneOptions.Children.Add(BuildFieldRow(Text.Get("settings.panel.dock"), _paneDockBox));
            _paneOptions.Children.Add(BuildFieldRow(Text.Get("settings.panel.width"), _paneWidthBox, Text.Get("settings.panel.width.unit")));
            _paneOptions.Children.Add(BuildFieldRow(Text.Get("settings.panel.height"), _paneHeightBox, Text.Get("settings.panel.height.unit")));
            _paneOptions.Children.Add(BuildFieldRow(Text.Get("settings.panel.trigger"), _paneTriggerBox));
            _paneOptions.Children.Add(CreateHint(Text.Get("settings.panel.trigger.hint")));
            var metaOptions = new StackPanel { Margin = new Thickness(LabelWidth, 12, 0, 0) };
            metaOptions.Children.Add(_paneThumbnailsBox);
            _paneOptions.Children.Add(metaOptions);
            panel.Children.Add(_paneOptions);

            panel.Children.Add(BuildFieldRow(Text.Get("settings.insert.position"), _insertPositionBox));
            panel.Children.Add(CreateHint(Text.Get("settings.insert.hint")));

            SetPaneOptionsEnabled(_settings.UseTaskPane);
            return panel;
        }

        /// <summary>
        /// Horizontal row made of a LabelWidth caption, the field, and an optional muted note such
        /// as a unit; a null note adds nothing.
        /// </summary>
        private StackPanel BuildFieldRow(string caption, FrameworkElement field, string note = null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
            row.Children.Add(new TextBlock { Text = caption, Width = LabelWidth, Foreground = InkBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(field);
            if (note != null)
            {
                row.Children.Add(new TextBlock { Text = note, Foreground = MutedBrush, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
            }
            return row;
        }

        /// <summary>
        /// Disabling the panel disables every control inside it through WPF's inherited IsEnabled,
        /// and the opacity is dimmed to match.
        /// </summary>
        private void SetPaneOptionsEnabled(bool enabled)
        {
            _paneOptions.IsEnabled = enabled;
            _paneOptions.Opacity = enabled ? 1d : 0.5d;
        }

        private static TextBlock CreateSectionTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = InkBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// A row indented by LabelWidth with its own narrower 82-unit caption, used for the
        /// home-tab label under the viewer options.
        /// </summary>
        private StackPanel BuildHomeTabNameRow(string caption, TextBox field)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(LabelWidth, 2, 0, 0),
                Children =
                {
                    new TextBlock { Text = caption, Width = 82, Foreground = InkBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                    field
                }
            };
        }

        /// <summary>
        /// Called from the home-tab checkbox events; the initial state comes from
        /// ConfigureControls.
        /// </summary>
        private void SetHomeTabFieldsEnabled(bool enabled)
        {
            _homeTabButtonBox.IsEnabled = enabled;
        }

        /// <summary>
        /// Muted wrapping text indented by LabelWidth. Callers that need other spacing overwrite
        /// Margin afterwards.
        /// </summary>
        private static TextBlock CreateHint(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(LabelWidth, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Places a label and a text box in one form-grid row. Without a browse handler the box
        /// spans columns 1 and 2. With one, the box keeps column 1 and a narrow button in column 2
        /// runs the handler.
        /// </summary>
        private static void AddInputRow(Grid grid, int row, string labelText, TextBox textBox, RoutedEventHandler browseHandler)
        {
            AddLabel(grid, row, labelText);
            Grid.SetColumn(textBox, 1);
            Grid.SetRow(textBox, row);
            Grid.SetColumnSpan(textBox, browseHandler == null ? 2 : 1);
            grid.Children.Add(textBox);

            if (browseHandler == null) return;

            var browse = CreateButton("...", false);
            browse.Width = 32;
            browse.MinWidth = 32;
            browse.Margin = new Thickness(6, 3, 0, 3);
            browse.Click += browseHandler;
            Grid.SetColumn(browse, 2);
            Grid.SetRow(browse, row);
            grid.Children.Add(browse);
        }

        /// <summary>
        /// Unlike AddInputRow, this overwrites the control's Margin and VerticalAlignment and
        /// always spans both input columns.
        /// </summary>
        private static void AddControlRow(Grid grid, int row, string labelText, FrameworkElement control)
        {
            AddLabel(grid, row, labelText);
            control.VerticalAlignment = VerticalAlignment.Center;
            control.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetColumn(control, 1);
            Grid.SetRow(control, row);
            Grid.SetColumnSpan(control, 2);
            grid.Children.Add(control);
        }

        private static void AddLabel(Grid grid, int row, string labelText)
        {
            var label = new TextBlock
            {
                Text = labelText,
                Foreground = InkBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(label, 0);
            Grid.SetRow(label, row);
            grid.Children.Add(label);
        }

        /// <summary>
        /// Shared sizing for the combos placed with BuildFieldRow; the source, naming and sort
        /// combos set the same values inline.
        /// </summary>
        private static void ConfigureComboBox(ComboBox box, double width)
        {
            box.FontSize = 12;
            box.Height = 24;
            box.Width = width;
            box.HorizontalAlignment = HorizontalAlignment.Left;
            box.Margin = new Thickness(0, 3, 0, 3);
            box.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// A null value becomes empty text, so callers can pass unset settings directly.
        /// </summary>
        private static void ConfigureTextBox(TextBox textBox, string value)
        {
            textBox.Text = value ?? string.Empty;
            textBox.FontSize = 12;
            textBox.Foreground = InkBrush;
            textBox.Background = Brushes.White;
            textBox.BorderBrush = LineBrush;
            textBox.BorderThickness = new Thickness(1);
            textBox.Padding = new Thickness(5, 1, 5, 1);
            textBox.Margin = new Thickness(0, 3, 0, 3);
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            textBox.Height = 24;
        }

        private static void ConfigureCheckBox(CheckBox checkBox, string text, bool isChecked)
        {
            checkBox.Content = text;
            checkBox.IsChecked = isChecked;
            checkBox.VerticalAlignment = VerticalAlignment.Center;
        }

        private static Button CreateButton(string text, bool primary)
        {
            return DialogButton.Create(text, primary, 96);
        }

        /// <summary>
        /// Parsed from XAML text each time it is called. ScrollBar looks for the name PART_Track to
        /// hook up thumb dragging. The page buttons inside the track are invisible but still take
        /// clicks on the track. The track is reversed so the minimum sits at the top, as a vertical
        /// bar needs.
        /// </summary>
        private static Style CreateScrollBarStyle()
        {
            const string template = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ScrollBar"">
  <Setter Property=""Width"" Value=""14""/>
  <Setter Property=""Background"" Value=""#F1F3F6""/>
  <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ScrollBar"">
        <Grid Background=""{TemplateBinding Background}"">
          <Grid.RowDefinitions>
            <RowDefinition Height=""14""/>
            <RowDefinition Height=""*""/>
            <RowDefinition Height=""14""/>
          </Grid.RowDefinitions>

          <RepeatButton Grid.Row=""0"" Command=""ScrollBar.LineUpCommand"" Focusable=""False"">
            <RepeatButton.Template>
              <ControlTemplate TargetType=""RepeatButton"">
                <Border x:Name=""Up"" Background=""Transparent"">
                  <Path Data=""M 0,3.5 L 3.5,0 L 7,3.5 Z""
                        Fill=""#6B7684""
                        HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property=""IsMouseOver"" Value=""True"">
                    <Setter TargetName=""Up"" Property=""Background"" Value=""#DDE1E7""/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </RepeatButton.Template>
          </RepeatButton>

          <Track x:Name=""PART_Track"" Grid.Row=""1"" IsDirectionReversed=""True"">
            <Track.Thumb>
              <Thumb>
                <Thumb.Template>
                  <ControlTemplate TargetType=""Thumb"">
                    <Border x:Name=""ThumbBorder""
                            Background=""#CDD3DB""
                            CornerRadius=""2""
                            Margin=""3,0,3,0""
                            SnapsToDevicePixels=""True""/>
                    <ControlTemplate.Triggers>
                      <Trigger Property=""IsMouseOver"" Value=""True"">
                        <Setter TargetName=""ThumbBorder"" Property=""Background"" Value=""#AEB6C1""/>
                      </Trigger>
                      <Trigger Property=""IsDragging"" Value=""True"">
                        <Setter TargetName=""ThumbBorder"" Property=""Background"" Value=""#8B95A3""/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
            <Track.IncreaseRepeatButton>
              <RepeatButton Command=""ScrollBar.PageDownCommand"" Opacity=""0"" Focusable=""False""/>
            </Track.IncreaseRepeatButton>
            <Track.DecreaseRepeatButton>
              <RepeatButton Command=""ScrollBar.PageUpCommand"" Opacity=""0"" Focusable=""False""/>
            </Track.DecreaseRepeatButton>
          </Track>

          <RepeatButton Grid.Row=""2"" Command=""ScrollBar.LineDownCommand"" Focusable=""False"">
            <RepeatButton.Template>
              <ControlTemplate TargetType=""RepeatButton"">
                <Border x:Name=""Down"" Background=""Transparent"">
                  <Path Data=""M 0,0 L 3.5,3.5 L 7,0 Z""
                        Fill=""#6B7684""
                        HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property=""IsMouseOver"" Value=""True"">
                    <Setter TargetName=""Down"" Property=""Background"" Value=""#DDE1E7""/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </RepeatButton.Template>
          </RepeatButton>
        </Grid>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            return (Style)XamlReader.Parse(template);
        }

        /// <summary>
        /// The toggle's IsChecked is bound two-way to IsDropDownOpen, so pressing the box opens the
        /// popup and closing the popup unchecks the toggle. The selected-item presenter is not
        /// hit-testable, so clicks pass through to the toggle. PART_Popup is the name ComboBox
        /// expects for its drop-down, which is at least as wide as the box.
        /// </summary>
        private static Style CreateComboBoxStyle()
        {
            const string template = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBox"">
  <Setter Property=""Foreground"" Value=""#1F2933""/>
  <Setter Property=""FontSize"" Value=""12""/>
  <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
  <Setter Property=""FocusVisualStyle"" Value=""{x:Null}""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ComboBox"">
        <Grid>
          <ToggleButton x:Name=""Toggle""
                        Focusable=""False""
                        ClickMode=""Press""
                        IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
            <ToggleButton.Template>
              <ControlTemplate TargetType=""ToggleButton"">
                <Border x:Name=""Bd""
                        Background=""White""
                        BorderBrush=""#C9D3DF""
                        BorderThickness=""1""
                        CornerRadius=""2""
                        SnapsToDevicePixels=""True"">
                  <Path x:Name=""Arrow""
                        HorizontalAlignment=""Right""
                        VerticalAlignment=""Center""
                        Margin=""0,0,9,0""
                        Data=""M 0,0 L 4,4 L 8,0""
                        Stroke=""#6B7684""
                        StrokeThickness=""1.3""
                        StrokeStartLineCap=""Round""
                        StrokeEndLineCap=""Round""
                        StrokeLineJoin=""Round""/>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property=""IsMouseOver"" Value=""True"">
                    <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#6B2A8F""/>
                    <Setter TargetName=""Arrow"" Property=""Stroke"" Value=""#6B2A8F""/>
                  </Trigger>
                  <Trigger Property=""IsChecked"" Value=""True"">
                    <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#6B2A8F""/>
                    <Setter TargetName=""Arrow"" Property=""Stroke"" Value=""#6B2A8F""/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </ToggleButton.Template>
          </ToggleButton>

          <ContentPresenter x:Name=""Selected""
                            Margin=""9,0,26,0""
                            VerticalAlignment=""Center""
                            HorizontalAlignment=""Left""
                            IsHitTestVisible=""False""
                            Content=""{TemplateBinding SelectionBoxItem}""
                            ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""/>

          <Popup x:Name=""PART_Popup""
                 AllowsTransparency=""True""
                 Placement=""Bottom""
                 Focusable=""False""
                 PopupAnimation=""None""
                 IsOpen=""{TemplateBinding IsDropDownOpen}"">
            <Border Background=""White""
                    BorderBrush=""#C9D3DF""
                    BorderThickness=""1""
                    CornerRadius=""2""
                    Margin=""0,2,0,0""
                    MinWidth=""{TemplateBinding ActualWidth}""
                    MaxHeight=""{TemplateBinding MaxDropDownHeight}""
                    SnapsToDevicePixels=""True"">
              <ScrollViewer>
                <ItemsPresenter KeyboardNavigation.DirectionalNavigation=""Contained""/>
              </ScrollViewer>
            </Border>
          </Popup>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsEnabled"" Value=""False"">
            <Setter Property=""Opacity"" Value=""0.5""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            return (Style)XamlReader.Parse(template);
        }

        /// <summary>
        /// Hover and selected backgrounds come from triggers. IsSelected is listed last, so it wins
        /// when the pointer is over the selected item.
        /// </summary>
        private static Style CreateComboBoxItemStyle()
        {
            const string template = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBoxItem"">
  <Setter Property=""Foreground"" Value=""#1F2933""/>
  <Setter Property=""FontSize"" Value=""12""/>
  <Setter Property=""Padding"" Value=""9,5,9,5""/>
  <Setter Property=""FocusVisualStyle"" Value=""{x:Null}""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ComboBoxItem"">
        <Border x:Name=""Bd""
                Background=""Transparent""
                Padding=""{TemplateBinding Padding}""
                SnapsToDevicePixels=""True"">
          <ContentPresenter VerticalAlignment=""Center""/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background"" Value=""#F2EAF7""/>
          </Trigger>
          <Trigger Property=""IsSelected"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background"" Value=""#E6D9EF""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            return (Style)XamlReader.Parse(template);
        }

        /// <summary>
        /// A custom box with a tick path that stays collapsed until the box is checked.
        /// RecognizesAccessKey lets an underscore in the caption mark an access key.
        /// </summary>
        private static Style CreateCheckBoxStyle()
        {
            const string template = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""CheckBox"">
  <Setter Property=""Foreground"" Value=""#1F2933""/>
  <Setter Property=""FontSize"" Value=""12""/>
  <Setter Property=""FocusVisualStyle"" Value=""{x:Null}""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""CheckBox"">
        <StackPanel Orientation=""Horizontal"" Background=""Transparent"" Cursor=""Hand"">
          <Border x:Name=""Box"" Width=""13"" Height=""13""
                  Background=""White"" BorderBrush=""#A8B0BA"" BorderThickness=""1""
                  CornerRadius=""2"" VerticalAlignment=""Center"" SnapsToDevicePixels=""True"">
            <Path x:Name=""Tick""
                  Data=""M 2.5,6 L 4.8,8.4 L 9.3,3.4""
                  Stroke=""White"" StrokeThickness=""1.4""
                  StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round"" StrokeLineJoin=""Round""
                  Visibility=""Collapsed""/>
          </Border>
          <ContentPresenter Margin=""6,0,0,0"" VerticalAlignment=""Center"" RecognizesAccessKey=""True""/>
        </StackPanel>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsChecked"" Value=""True"">
            <Setter TargetName=""Box"" Property=""Background"" Value=""#6B2A8F""/>
            <Setter TargetName=""Box"" Property=""BorderBrush"" Value=""#6B2A8F""/>
            <Setter TargetName=""Tick"" Property=""Visibility"" Value=""Visible""/>
          </Trigger>
          <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""Box"" Property=""BorderBrush"" Value=""#6B2A8F""/>
          </Trigger>
          <Trigger Property=""IsEnabled"" Value=""False"">
            <Setter Property=""Opacity"" Value=""0.5""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            return (Style)XamlReader.Parse(template);
        }

        /// <summary>
        /// Null and empty values both show as a dash in the preview.
        /// </summary>
        private static string Display(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value;
        }

        /// <summary>
        /// Parses a hex colour string into a frozen brush; a frozen brush cannot change and can be
        /// shared across controls and threads. A malformed string throws, and because the static
        /// fields call this, the class would then fail to initialise.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The order is fixed: the values are used directly as indexes of the four items in each
        /// role combo (Ignore, Season, SKU, Colour).
        /// </summary>
        private enum PartRole
        {
            Ignore,
            Season,
            Sku,
            Colour
        }
    }
}
