/*
 * A modal WPF dialog, built entirely in code, that edits the photo-database connection fields of a
 * shared SkuGallerySettings object. The constructor fills every control from the settings' current
 * values. Changing the database type or the Windows sign-in box runs UpdateProvider, which enables
 * or disables fields for that database type. Test connection and Save both turn the controls into
 * a MySqlPhotoSourceOptions through ReadOptions and probe it. Only Save, and only after a
 * successful probe, copies the values back into the settings, sets Saved and closes; Cancel closes
 * without touching the settings, so callers should check Saved.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalraVel.Core;

namespace DalraVel.Viewer
{
    internal sealed class MySqlSettingsWindow : Window
    {
        private const string AccentHex = "#6B2A8F";
        private const string AccentHoverHex = "#582174";
        private const string AccentPressedHex = "#471A5E";
        private const string LineHex = "#C9D3DF";
        private const string InkHex = "#1F2933";
        /// <summary>
        /// Fixed width of the label column in every form grid made by CreateFormGrid; the field
        /// column takes the remaining width.
        /// </summary>
        private const double LabelWidth = 96;
        private const double FieldWidth = 224;

        /// <summary>
        /// Each brush comes from Brush(), which freezes it, so these static instances are read-only
        /// and can be shared by every window and thread.
        /// </summary>
        private static readonly Brush InkBrush = Brush(InkHex);
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush(LineHex);
        private static readonly Brush OkBrush = Brush("#1B7F4B");
        private static readonly Brush ErrorBrush = Brush("#B3261E");
        private static readonly Brush FooterBrush = Brush("#F7F8FA");

        /// <summary>
        /// The caller's settings object, kept by reference. It is written only in Save after a
        /// successful probe, so cancelling or a failed test leaves it exactly as passed in.
        /// </summary>
        private readonly SkuGallerySettings _settings;
        /// <summary>
        /// Items are display-name strings; SelectedProvider parses the selected string back into a
        /// PhotoDatabaseProvider.
        /// </summary>
        private readonly ComboBox _providerBox = new ComboBox();
        private readonly TextBox _schemaBox = new TextBox();
        private readonly CheckBox _windowsAuthBox = new CheckBox { Content = "Use Windows authentication" };
        private readonly CheckBox _trustCertificateBox = new CheckBox { Content = "Trust this server's certificate" };
        private readonly TextBox _serverBox = new TextBox();
        private readonly TextBox _portBox = new TextBox();
        private readonly TextBox _databaseBox = new TextBox();
        private readonly TextBox _userBox = new TextBox();
        private readonly PasswordBox _passwordBox = new PasswordBox();
        private readonly TextBox _tableBox = new TextBox();
        private readonly TextBox _pathColumnBox = new TextBox();
        private readonly TextBox _skuColumnBox = new TextBox();
        private readonly TextBlock _statusText = new TextBlock();

        /// <summary>
        /// BuildLayout reads from settings straight away, so a null settings object fails here.
        /// </summary>
        public MySqlSettingsWindow(SkuGallerySettings settings)
        {
            _settings = settings;
            BuildLayout();
        }

        /// <summary>
        /// Stays false unless Save succeeds, which lets the caller tell a save apart from Cancel or
        /// the close button.
        /// </summary>
        public bool Saved { get; private set; }

        private void BuildLayout()
        {
            Title = "SkuGallery - Database photo source";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            // The window sizes to its content but may not grow taller than the work area minus 32,
            // with a floor of 300; e.g. a 1040-pixel work area gives MaxHeight 1008, while a
            // 280-pixel one still gives 300. Content past that height scrolls.
            double minHeight = 300;
            Rect workArea = SystemParameters.WorkArea;
            MaxHeight = Math.Max(minHeight, workArea.Height - 32);
            MinWidth = 420;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DialogChrome.Apply(this);
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = PhotoViewerWindow.LoadAppIcon();

            foreach (string name in new[] { "MySQL", "SQL Server", "PostgreSQL" })
            {
                _providerBox.Items.Add(name);
            }
            // Sends the stored provider text through Parse and then Name, so the selection becomes
            // one of the three display names above; this works only while Name returns exactly
            // those strings.
            _providerBox.SelectedItem = PhotoDatabaseConnections.Name(PhotoDatabaseConnections.Parse(_settings.PhotoDatabaseProvider));
            _providerBox.Margin = new Thickness(0, 3, 0, 3);
            _providerBox.Height = 26;
            ConfigureTextBox(_schemaBox, _settings.PhotoDatabaseSchema);
            _windowsAuthBox.IsChecked = _settings.PhotoDatabaseWindowsAuth;
            _trustCertificateBox.IsChecked = _settings.PhotoDatabaseTrustCertificate;
            _trustCertificateBox.ToolTip = "Only for a server you trust: encrypts traffic but skips certificate identity checks.";
            // Both events are handled because toggling either way changes whether User and
            // Password are enabled.
            _windowsAuthBox.Checked += (_, _) => UpdateProvider();
            _windowsAuthBox.Unchecked += (_, _) => UpdateProvider();

            ConfigureTextBox(_serverBox, _settings.MySqlServer);
            // The port is shown as invariant-culture digits, the same formatting used when a
            // default port is filled in later.
            ConfigureTextBox(_portBox, _settings.MySqlPort.ToString(CultureInfo.InvariantCulture));
            _portBox.Width = 70;
            _portBox.MinWidth = 70;
            _portBox.HorizontalAlignment = HorizontalAlignment.Left;
            ConfigureTextBox(_databaseBox, _settings.MySqlDatabase);
            ConfigureTextBox(_userBox, _settings.MySqlUser);
            ConfigureTextBox(_tableBox, _settings.MySqlTable);
            ConfigureTextBox(_pathColumnBox, _settings.MySqlPathColumn);
            ConfigureTextBox(_skuColumnBox, _settings.MySqlSkuColumn);
            // A null stored password shows as an empty box.
            _passwordBox.Password = _settings.MySqlPassword ?? string.Empty;
            _passwordBox.FontSize = 12;
            _passwordBox.BorderBrush = LineBrush;
            _passwordBox.BorderThickness = new Thickness(1);
            _passwordBox.Padding = new Thickness(5, 1, 5, 1);
            _passwordBox.Margin = new Thickness(0, 3, 0, 3);
            _passwordBox.VerticalContentAlignment = VerticalAlignment.Center;
            _passwordBox.Height = 24;

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel body = new StackPanel { Margin = new Thickness(18, 16, 18, 12) };
            body.Children.Add(new TextBlock
            {
                Text = "Connection",
                Foreground = InkBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // The row count passed here must cover the row indexes 0 to 7 used below; WPF places
            // any larger index in the last row.
            Grid connectionGrid = CreateFormGrid(8);
            AddControlRow(connectionGrid, 0, "Database type", _providerBox);
            AddInputRow(connectionGrid, 1, "Server", _serverBox);
            AddControlRow(connectionGrid, 2, "Port", _portBox);
            AddInputRow(connectionGrid, 3, "Database", _databaseBox);
            AddInputRow(connectionGrid, 4, "User", _userBox);
            AddControlRow(connectionGrid, 5, "Password", _passwordBox);
            AddControlRow(connectionGrid, 6, "Sign in", _windowsAuthBox);
            AddControlRow(connectionGrid, 7, "TLS", _trustCertificateBox);
            body.Children.Add(connectionGrid);
            _providerBox.SelectionChanged += (_, _) =>
            {
                PhotoDatabaseProvider selected = SelectedProvider;
                // The port is replaced only when it is not a number or is still one of the three
                // well-known default ports. Switching from MySQL with 3306 to SQL Server puts in
                // whatever DefaultPort returns, while a custom port such as 3307 is kept.
                if (!int.TryParse(_portBox.Text, out int port) || port == 3306 || port == 1433 || port == 5432)
                {
                    _portBox.Text = PhotoDatabaseConnections.DefaultPort(selected).ToString(CultureInfo.InvariantCulture);
                }
                // The same rule applies to the schema: an empty, dbo or public value follows the
                // new provider's default, and a custom schema name is kept.
                if (string.IsNullOrWhiteSpace(_schemaBox.Text) || _schemaBox.Text == "dbo" || _schemaBox.Text == "public")
                {
                    _schemaBox.Text = PhotoDatabaseConnections.DefaultSchema(selected);
                }
                // Clearing the trust flag on every switch means the certificate opt-in never
                // carries over from one database type to another.
                _trustCertificateBox.IsChecked = false;
                UpdateProvider();
            };
            UpdateProvider();

            body.Children.Add(new Border
            {
                Height = 1,
                Background = LineBrush,
                Margin = new Thickness(0, 16, 0, 14)
            });
            body.Children.Add(new TextBlock
            {
                Text = "Your table",
                Foreground = InkBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });

            Grid tableGrid = CreateFormGrid(4);
            AddInputRow(tableGrid, 0, "Schema", _schemaBox);
            AddInputRow(tableGrid, 1, "Table / view", _tableBox);
            AddInputRow(tableGrid, 2, "Path column", _pathColumnBox);
            AddInputRow(tableGrid, 3, "SKU column", _skuColumnBox);
            body.Children.Add(tableGrid);
            // A static help panel with a sample row; nothing in it is bound to the input fields.
            body.Children.Add(BuildTableExample());

            _statusText.FontSize = 11;
            _statusText.Foreground = MutedBrush;
            _statusText.TextWrapping = TextWrapping.Wrap;
            _statusText.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(_statusText);

            // The scroller sits in the star-sized row and the footer in the auto row, so the
            // buttons stay visible when MaxHeight cuts the content short.
            ScrollViewer scroller = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroller, 0);
            root.Children.Add(scroller);

            Border footer = new Border
            {
                Background = FooterBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(18, 10, 18, 10)
            };
            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Test connection only probes and reports the result; it never writes to the settings.
            Button test = CreateButton("Test connection", false);
            test.Click += TestConnection;
            test.Margin = new Thickness(0, 0, 8, 0);
            test.MinWidth = 104;
            buttonPanel.Children.Add(test);

            Button save = CreateButton("Save", true);
            save.Click += Save;
            save.Margin = new Thickness(0, 0, 8, 0);
            // IsDefault lets Enter trigger Save, and IsCancel below lets Esc trigger Cancel.
            save.IsDefault = true;
            buttonPanel.Children.Add(save);

            Button cancel = CreateButton("Cancel", false);
            cancel.Click += (_, _) => Close();
            cancel.IsCancel = true;
            buttonPanel.Children.Add(cancel);

            footer.Child = buttonPanel;
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
            Content = root;
        }

        private static Border BuildTableExample()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Example database row",
                FontWeight = FontWeights.SemiBold,
                Foreground = InkBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 7)
            });

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddExampleCell(grid, 0, 0, "SKU", true);
            AddExampleCell(grid, 0, 1, "Photo path", true);
            AddExampleCell(grid, 1, 0, "GILET31W", false);
            // In the C# literal each doubled backslash is one backslash, so the cell shows a
            // network share path that starts with two backslashes.
            AddExampleCell(grid, 1, 1, "\\\\server\\photos\\SS27_GILET31W_104_front.jpg", false);
            panel.Children.Add(grid);
            panel.Children.Add(new TextBlock
            {
                Text = "One row per photo. Repeat the SKU for additional images.",
                Foreground = MutedBrush,
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0)
            });

            StackPanel notes = new StackPanel { Margin = new Thickness(15, 5, 0, 0) };
            foreach (string note in new[]
            {
                "SKU code: select the column containing GILET31W.",
                "File name: a column containing SS27_GILET31W_104_front.jpg also works. Your photo naming rules extract the SKU.",
                "No SKU column: leave the field above empty. The SKU is extracted from the photo path's file name.",
                "Photo path: use the full local or network path, readable from this computer. Column names are yours to choose; SkuGallery only reads the table."
            })
            {
                notes.Children.Add(new TextBlock { Text = note, Foreground = MutedBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            }
            // Collapsed by default; the four notes above become visible only when the user opens
            // it.
            panel.Children.Add(new Expander
            {
                Header = "How matching works",
                Foreground = Brush(AccentHex),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                IsExpanded = false,
                Content = notes
            });

            return new Border
            {
                Background = FooterBrush,
                BorderBrush = Brush("#E5E8EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 12, 0, 0),
                Child = panel
            };
        }

        /// <summary>
        /// Adds one text cell to the example grid. Column 0 gets an 8-pixel right margin to
        /// separate it from the path column, and heading cells get a 4-pixel bottom gap above the
        /// data row.
        /// </summary>
        private static void AddExampleCell(Grid grid, int row, int column, string text, bool heading)
        {
            TextBlock cell = new TextBlock
            {
                Text = text,
                Foreground = heading ? MutedBrush : InkBrush,
                FontSize = 10.5,
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, column == 0 ? 8 : 0, heading ? 4 : 0)
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Builds options from the current controls and probes them synchronously on the UI thread,
        /// so the window does not respond until Probe returns. The probe's message is shown in
        /// green on success and red on failure.
        /// </summary>
        private void TestConnection(object sender, RoutedEventArgs e)
        {
            MySqlProbeResult result = new MySqlPhotoSource(ReadOptions()).Probe();
            _statusText.Text = result.Message;
            _statusText.Foreground = result.Success ? OkBrush : ErrorBrush;
        }

        /// <summary>
        /// Saving follows a fixed order: required fields are checked, then the connection is
        /// probed, and only after both succeed are the settings written and the window closed.
        /// </summary>
        private void Save(object sender, RoutedEventArgs e)
        {
            MySqlPhotoSourceOptions options = ReadOptions();
            if (!options.IsConfigured)
            {
                _statusText.Text = "Fill in server, database, table and path column.";
                _statusText.Foreground = ErrorBrush;
                return;
            }

            _statusText.Text = "Checking the connection...";
            _statusText.Foreground = MutedBrush;
            // An empty Invoke at Render priority makes the dispatcher finish pending work down to
            // rendering, so the "Checking" text is drawn before the blocking probe starts.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            MySqlProbeResult test = new MySqlPhotoSource(options).Probe();
            if (!test.Success)
            {
                // A failed connection test does not save.
                _statusText.Text = test.Message;
                _statusText.Foreground = ErrorBrush;
                return;
            }

            // Values are copied from the options rather than from the controls, so the trimmed
            // text and the defaulted port are what get stored; an empty port box, for example,
            // stores DefaultPort for the chosen provider. The provider is stored as its display
            // name, which the constructor parses back.
            _settings.PhotoDatabaseProvider = PhotoDatabaseConnections.Name(options.Provider);
            _settings.PhotoDatabaseSchema = options.Schema;
            _settings.PhotoDatabaseWindowsAuth = options.WindowsAuthentication;
            _settings.PhotoDatabaseTrustCertificate = options.TrustServerCertificate;
            _settings.MySqlServer = options.Server;
            _settings.MySqlPort = options.Port;
            _settings.MySqlDatabase = options.Database;
            _settings.MySqlUser = options.User;
            _settings.MySqlPassword = options.Password;
            _settings.MySqlTable = options.Table;
            _settings.MySqlPathColumn = options.PathColumn;
            _settings.MySqlSkuColumn = options.SkuColumn;
            Saved = true;
            Close();
        }

        /// <summary>
        /// If nothing is selected, the as-cast gives null, and Parse decides which provider that
        /// becomes.
        /// </summary>
        private PhotoDatabaseProvider SelectedProvider => PhotoDatabaseConnections.Parse(_providerBox.SelectedItem as string);

        /// <summary>
        /// Only IsEnabled changes here; the fields keep their values. For example, PostgreSQL
        /// enables schema, trust and user/password but disables Windows sign-in, while SQL Server
        /// with Windows sign-in checked disables user and password.
        /// </summary>
        private void UpdateProvider()
        {
            PhotoDatabaseProvider provider = SelectedProvider;
            _windowsAuthBox.IsEnabled = provider == PhotoDatabaseProvider.SqlServer;
            _trustCertificateBox.IsEnabled = provider != PhotoDatabaseProvider.MySql;
            _schemaBox.IsEnabled = provider != PhotoDatabaseProvider.MySql;
            bool userLess = provider == PhotoDatabaseProvider.SqlServer && _windowsAuthBox.IsChecked == true;
            _userBox.IsEnabled = !userLess;
            _passwordBox.IsEnabled = !userLess;
        }

        /// <summary>
        /// Turns the controls into options for both Probe and Save. Text fields are trimmed, but
        /// the password is taken as typed.
        /// </summary>
        private MySqlPhotoSourceOptions ReadOptions()
        {
            // When parsing fails, port is left at 0, so "abc", "0" or "-5" all fall back to
            // DefaultPort for the provider below.
            int.TryParse(_portBox.Text.Trim(), out int port);
            PhotoDatabaseProvider provider = SelectedProvider;
            return new MySqlPhotoSourceOptions
            {
                Provider = provider,
                Schema = provider == PhotoDatabaseProvider.MySql ? "" : _schemaBox.Text.Trim(),
                WindowsAuthentication = provider == PhotoDatabaseProvider.SqlServer && _windowsAuthBox.IsChecked == true,
                TrustServerCertificate = _trustCertificateBox.IsChecked == true,
                Server = _serverBox.Text.Trim(),
                Port = port > 0 ? port : PhotoDatabaseConnections.DefaultPort(provider),
                Database = _databaseBox.Text.Trim(),
                User = _userBox.Text.Trim(),
                Password = _passwordBox.Password,
                Table = _tableBox.Text.Trim(),
                PathColumn = _pathColumnBox.Text.Trim(),
                SkuColumn = _skuColumnBox.Text.Trim()
            };
        }

        /// <summary>
        /// Makes a two-column form grid: a fixed LabelWidth label column, a field column taking the
        /// rest, and one auto-height row per field.
        /// </summary>
        private static Grid CreateFormGrid(int rows)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int index = 0; index < rows; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            return grid;
        }

        private static void AddInputRow(Grid grid, int row, string label, TextBox box)
        {
            AddLabel(grid, row, label);
            Grid.SetColumn(box, 1);
            Grid.SetRow(box, row);
            grid.Children.Add(box);
        }

        /// <summary>
        /// Same placement as AddInputRow, but for non-TextBox controls such as the combo box, port
        /// box, password box and check boxes.
        /// </summary>
        private static void AddControlRow(Grid grid, int row, string label, FrameworkElement control)
        {
            AddLabel(grid, row, label);
            Grid.SetColumn(control, 1);
            Grid.SetRow(control, row);
            grid.Children.Add(control);
        }

        /// <summary>
        /// The 14-pixel right margin keeps label text clear of the field inside the fixed label
        /// column.
        /// </summary>
        private static void AddLabel(Grid grid, int row, string text)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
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
        /// A null value becomes an empty string, so the Trim calls in ReadOptions never meet a null
        /// Text.
        /// </summary>
        private static void ConfigureTextBox(TextBox box, string value)
        {
            box.Text = value ?? string.Empty;
            box.FontSize = 12;
            box.Foreground = InkBrush;
            box.Background = Brushes.White;
            box.BorderBrush = LineBrush;
            box.BorderThickness = new Thickness(1);
            box.Padding = new Thickness(5, 1, 5, 1);
            box.Margin = new Thickness(0, 3, 0, 3);
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Height = 24;
        }

        /// <summary>
        /// Every footer button goes through DialogButton.Create with the same 76 argument; Save is
        /// the only one made with primary set to true.
        /// </summary>
        private static Button CreateButton(string text, bool primary)
        {
            return DialogButton.Create(text, primary, 76);
        }

        /// <summary>
        /// ConvertFromString parses the "#RRGGBB" text and throws on a malformed string. Freeze
        /// makes the brush immutable, which is what allows the static fields above to share it.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
