namespace DalraVel.Viewer
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using DalraVel.Core;

    /// <summary>
    /// Small window that shows the current licence status and lets the user
    /// paste a licence key, activating it on this PC (or removing it).
    /// </summary>
    public sealed class LicenseWindow : Window
    {
        /// <summary>
        /// Upper bound, in days, for highlighting a usable licence's expiry. With DaysRemaining 3
        /// the expiry line turns red and semibold, while 4 keeps the normal ink. See
        /// ApplyExpiryEmphasis.
        /// </summary>
        private const int ExpiryWarningDays = 3;

        /// <summary>
        /// The constructor creates the manager once, and every status read, activation and removal
        /// in this window goes through it. So what the window shows always comes from this one
        /// instance.
        /// </summary>
        private readonly LicenseManager _manager;
        private readonly Button _activateButton;
        private readonly Button _changeButton;
        private readonly Button _removeButton;
        /// <summary>
        /// True while a licensed user is entering a replacement key. It shows the activation panel
        /// even though the status is Licensed. ChangeLicense toggles it, and a successful Activate
        /// or a RemoveLicense resets it.
        /// </summary>
        private bool _isChangingLicense;

        public LicenseWindow()
        {
            // refreshFromCloud is passed as true. The settings directory is shared with the rest
            // of the app through SkuGallerySettings.
            _manager = new LicenseManager(
                SkuGallerySettings.SettingsDirectory, refreshFromCloud: true);
            // The buttons are created before BuildLayout because BuildLayout attaches their Click
            // handlers and places them. RefreshStatus runs last so that their visibility and the
            // text fields match the current state.
            _activateButton = CreateButton("Activate", true);
            _changeButton = CreateButton("Change license", false);
            _removeButton = CreateButton("Remove from this PC", false);
            BuildLayout();
            RefreshStatus();
        }

        /// <summary>
        /// Calls GetState on every read instead of caching the value. A caller checking this after
        /// the window closes therefore sees any activation or removal done in it.
        /// </summary>
        public bool IsLicensed => _manager.GetState().IsUsable;

        #region UI

        /// <summary>
        /// Shared by every instance of the window. Each brush comes from the Brush helper below,
        /// which freezes it.
        /// </summary>
        private static readonly Brush WindowBrush = Brush("#FFFFFF");
        private static readonly Brush InkBrush = Brush("#1F2933");
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush("#C9D3DF");
        private static readonly Brush AccentBrush = Brush("#6B2A8F");
        private static readonly Brush AccentHoverBrush = Brush("#582174");
        private static readonly Brush OkBrush = Brush("#1B7F4B");
        private static readonly Brush ErrorBrush = Brush("#B3261E");
        private static readonly Brush ExpiringBrush = Brush("#B03A2E");
        private static readonly Brush PanelBrush = Brush("#F4F6F9");

        /// <summary>
        /// These controls exist from field initialization, so BuildLayout only styles and places
        /// them. RefreshStatus and Activate later rewrite their text and colours.
        /// </summary>
        private readonly TextBox _keyBox = new TextBox();
        private readonly TextBlock _statusText = new TextBlock();
        private readonly TextBlock _planText = new TextBlock();
        private readonly TextBlock _expiresText = new TextBlock();
        private readonly TextBlock _machineText = new TextBlock();
        private readonly StackPanel _activationPanel = new StackPanel();

        private void BuildLayout()
        {
            Title = "SkuGallery - License";
            Width = 560;
            // The width is fixed and resizing is off, but the height follows the content. The
            // window therefore grows or shrinks when RefreshStatus collapses or shows the
            // activation panel and buttons.
            SizeToContent = SizeToContent.Height;
            MinWidth = 560;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DialogChrome.Apply(this);
            Background = WindowBrush;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = PhotoViewerWindow.LoadAppIcon();

            var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 16) };

            panel.Children.Add(new TextBlock
            {
                Text = "License",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = InkBrush,
                Margin = new Thickness(0, 0, 0, 10),
            });

            _statusText.TextWrapping = TextWrapping.Wrap;
            _statusText.FontWeight = FontWeights.SemiBold;
            _statusText.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(_statusText);

            var detailsBorder = new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 14),
            };
            var details = new StackPanel();
            details.Children.Add(new TextBlock
            {
                Text = "Plan",
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4),
            });
            _planText.Foreground = InkBrush;
            _planText.FontSize = 12;
            _planText.Margin = new Thickness(0, 0, 0, 8);
            details.Children.Add(_planText);

            details.Children.Add(new TextBlock
            {
                Text = "Expires",
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4),
            });
            _expiresText.Foreground = InkBrush;
            _expiresText.FontSize = 12;
            _expiresText.Margin = new Thickness(0, 0, 0, 10);
            details.Children.Add(_expiresText);

            details.Children.Add(new TextBlock
            {
                Text = "Your machine code",
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4),
            });
            // Formatted once, when the layout is built. CopyMachineCode copies exactly this
            // displayed text, not a freshly read value.
            _machineText.Text = HardwareId.Format(HardwareId.Current);
            _machineText.FontFamily = new FontFamily("Consolas");
            _machineText.FontSize = 14;
            _machineText.Foreground = InkBrush;
            details.Children.Add(_machineText);

            var copyButton = new Button
            {
                Content = "Copy machine code",
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 6, 0, 0),
                FontSize = 11,
            };
            copyButton.Click += (_, __) => CopyMachineCode();
            details.Children.Add(copyButton);
            detailsBorder.Child = details;
            panel.Children.Add(detailsBorder);

            _activationPanel.Children.Add(new TextBlock
            {
                Text = "Activation code or existing license key",
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4),
            });
            // Return is allowed, so a pasted key that spans several lines stays intact. Activate
            // receives the whole box text, including any line breaks.
            _keyBox.AcceptsReturn = true;
            _keyBox.TextWrapping = TextWrapping.Wrap;
            _keyBox.Height = 72;
            _keyBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _keyBox.FontFamily = new FontFamily("Consolas");
            _keyBox.BorderBrush = LineBrush;
            _keyBox.Padding = new Thickness(6, 4, 6, 4);
            _activationPanel.Children.Add(_keyBox);

            _activationPanel.Children.Add(new TextBlock
            {
                Text = "Enter your RG- activation code to activate online. Existing offline license keys are also accepted.",
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });

            panel.Children.Add(_activationPanel);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            // The Activate, Change and Remove buttons get a right margin to space them apart;
            // Close, added last, does not.
            _activateButton.Click += Activate;
            _activateButton.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(_activateButton);
            _changeButton.Click += ChangeLicense;
            _changeButton.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(_changeButton);
            _removeButton.Click += RemoveLicense;
            _removeButton.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(_removeButton);
            var closeButton = CreateButton("Close", false);
            closeButton.Click += (_, __) => Close();
            buttons.Children.Add(closeButton);
            panel.Children.Add(buttons);

            Content = panel;
        }

        /// <summary>
        /// Reads the state once and derives every label, colour and visibility from that single
        /// snapshot. It is called after construction and after every change the window makes.
        /// </summary>
        private void RefreshStatus()
        {
            LicenseState state = _manager.GetState();
            _statusText.Text = FormatStatus(state);
            _statusText.Foreground = state.IsUsable ? OkBrush : ErrorBrush;
            _planText.Text = FormatPlan(state);
            _expiresText.Text = FormatExpiry(state);
            ApplyExpiryEmphasis(state);

            // Three cases. In Trial, the activation panel and Activate show while Change and
            // Remove stay hidden. In Licensed and not changing, only Change license and Remove
            // show. In Licensed and changing, the panel and Activate show, Change reads "Cancel
            // change", and Remove is hidden.
            bool showActivation = state.Status != LicenseStatus.Licensed || _isChangingLicense;
            _activationPanel.Visibility = showActivation
                ? Visibility.Visible : Visibility.Collapsed;
            _activateButton.Visibility = showActivation
                ? Visibility.Visible : Visibility.Collapsed;
            _changeButton.Content = _isChangingLicense ? "Cancel change" : "Change license";
            _changeButton.Visibility = state.Status == LicenseStatus.Licensed
                ? Visibility.Visible : Visibility.Collapsed;
            _removeButton.Visibility = state.Status == LicenseStatus.Licensed && !_isChangingLicense
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Because this is an async void event handler, the exceptions it can raise are caught
        /// inside it rather than by its caller.
        /// </summary>
        private async void Activate(object sender, RoutedEventArgs e)
        {
            string keyText = _keyBox.Text;
            // Empty or whitespace-only input never reaches the manager. The status line shows a
            // prompt instead, and the button stays enabled.
            if (string.IsNullOrWhiteSpace(keyText))
            {
                _statusText.Text = "Paste a license key first.";
                _statusText.Foreground = ErrorBrush;
                return;
            }

            // Disabled while an activation is in progress so that a second click cannot start
            // another one during the await.
            _activateButton.IsEnabled = false;
            LicenseState state;
            try
            {
                // Text that CloudLicense recognises as an activation code is activated online
                // through the same manager. Any other text is treated as an offline key and handed
                // straight to the manager.
                if (CloudLicense.IsActivationCode(keyText))
                {
                    state = await CloudLicense.ActivateAsync(keyText, _manager);
                }
                else
                {
                    state = _manager.Activate(keyText);
                }
            }
            catch
            {
                _statusText.Text = "Could not save the licence. Please try again.";
                _statusText.Foreground = ErrorBrush;
                return;
            }
            finally
            {
                _activateButton.IsEnabled = true;
            }

            // On success the change mode ends and the box is cleared. A full RefreshStatus then
            // collapses the activation panel before the confirmation dialog shows the state's own
            // message.
            if (state.Status == LicenseStatus.Licensed)
            {
                _isChangingLicense = false;
                _keyBox.Clear();
                RefreshStatus();
                SkuGalleryDialog.ShowInfo(this, "SkuGallery", "License activated", state.Message);
            }
            else
            {
                // On failure only the text fields show the returned state, and the status is
                // forced to the error colour. Panel and button visibility are left as they were,
                // so the user can edit the key and retry.
                _statusText.Text = FormatStatus(state);
                _statusText.Foreground = ErrorBrush;
                _planText.Text = FormatPlan(state);
                _expiresText.Text = FormatExpiry(state);
                ApplyExpiryEmphasis(state);
            }
        }

        /// <summary>
        /// Shared by RefreshStatus and the failure path of Activate, so both colour the expiry line
        /// the same way.
        /// </summary>
        private void ApplyExpiryEmphasis(LicenseState state)
        {
            // The check needs DaysRemaining to be 0 or more. A usable state with a negative count
            // is not flagged as expiring soon, and only the two expired statuses below are flagged
            // as expired.
            bool expiringSoon = state.IsUsable
                && state.DaysRemaining >= 0
                && state.DaysRemaining <= ExpiryWarningDays;
            bool expired = state.Status == LicenseStatus.TrialExpired
                || state.Status == LicenseStatus.Expired;
            _expiresText.Foreground = expiringSoon || expired
                ? ExpiringBrush
                : InkBrush;
            _expiresText.FontWeight = expiringSoon || expired
                ? FontWeights.SemiBold
                : FontWeights.Normal;
        }

        /// <summary>
        /// For a Licensed state with a blank or whitespace Customer, this returns the plain
        /// "Licensed.". Every other status shows the manager's own Message unchanged.
        /// </summary>
        private static string FormatStatus(LicenseState state)
        {
            if (state.Status == LicenseStatus.Licensed)
            {
                if (!string.IsNullOrWhiteSpace(state.Customer))
                {
                    return "Licensed to " + state.Customer + ".";
                }

                return "Licensed.";
            }

            return state.Message;
        }

        /// <summary>
        /// Licensed, Expired and Revoked name the plan only for the Site and SingleSeat editions.
        /// Any other edition leaves the switch and is shown as "Not activated", as are statuses not
        /// listed here.
        /// </summary>
        private static string FormatPlan(LicenseState state)
        {
            switch (state.Status)
            {
                case LicenseStatus.Licensed:
                    if (state.Edition == LicenseEdition.Site)
                    {
                        return "SkuGallery Site License";
                    }

                    if (state.Edition == LicenseEdition.SingleSeat)
                    {
                        return "SkuGallery Single Seat";
                    }

                    break;
                case LicenseStatus.Expired:
                    if (state.Edition == LicenseEdition.Site)
                    {
                        return "SkuGallery Site License";
                    }

                    if (state.Edition == LicenseEdition.SingleSeat)
                    {
                        return "SkuGallery Single Seat";
                    }

                    break;
                case LicenseStatus.Revoked:
                    if (state.Edition == LicenseEdition.Site)
                    {
                        return "SkuGallery Site License";
                    }

                    if (state.Edition == LicenseEdition.SingleSeat)
                    {
                        return "SkuGallery Single Seat";
                    }

                    break;
                case LicenseStatus.Trial:
                case LicenseStatus.TrialExpired:
                    return "Free Trial";
            }

            return "Not activated";
        }

        /// <summary>
        /// A Licensed state with no expiry date reads "Never". Any state with a date shows it in
        /// local time, formatted with the invariant culture so month names do not change with the
        /// system language.
        /// </summary>
        private static string FormatExpiry(LicenseState state)
        {
            if (state.Status == LicenseStatus.Licensed)
            {
                if (state.ExpiresOnUtc == null)
                {
                    return "Never";
                }
            }

            if (state.ExpiresOnUtc != null)
            {
                var expiresLocal = state.ExpiresOnUtc.Value.ToLocalTime();
                string date = expiresLocal.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
                // Only Trial and Licensed append a countdown. Expired or revoked states with a
                // date show the bare date.
                if (state.Status == LicenseStatus.Trial
                    || state.Status == LicenseStatus.Licensed)
                {
                    // Negative counts are clamped, so -2 displays "0 days left" while 5 displays
                    // "5 days left". Only exactly 1 uses the singular form below.
                    if (state.DaysRemaining != 1)
                    {
                        return date + " - "
                            + Math.Max(0, state.DaysRemaining).ToString(CultureInfo.InvariantCulture)
                            + " days left";
                    }

                    return date + " - 1 day left";
                }

                return date;
            }

            // Reached only when no expiry date is present. TrialExpired and LicenseCheckFailed get
            // their own wording, and any other status reads "Not activated".
            switch (state.Status)
            {
                case LicenseStatus.TrialExpired:
                    return "Expired";
                case LicenseStatus.LicenseCheckFailed:
                    return "Unknown";
                default:
                    return "Not activated";
            }
        }

        /// <summary>
        /// Toggles change mode. Both directions clear the key box so a half-typed key is never
        /// carried over, and focus moves to the box only when entering the mode.
        /// </summary>
        private void ChangeLicense(object sender, RoutedEventArgs e)
        {
            if (_isChangingLicense)
            {
                _isChangingLicense = false;
                _keyBox.Clear();
                RefreshStatus();
                return;
            }

            _isChangingLicense = true;
            _keyBox.Clear();
            RefreshStatus();
            _keyBox.Focus();
        }

        /// <summary>
        /// Nothing happens unless the user confirms. After Deactivate, the change mode and key box
        /// are reset so RefreshStatus shows the unlicensed layout with the activation panel.
        /// </summary>
        private void RemoveLicense(object sender, RoutedEventArgs e)
        {
            bool confirmed = SkuGalleryDialog.Confirm(
                this,
                "SkuGallery",
                "Remove license from this PC?",
                "The current license key will be removed from this computer. You can activate again later with a valid license key.",
                "Remove",
                "Cancel",
                null);
            if (!confirmed)
            {
                return;
            }

            _manager.Deactivate();
            _isChangingLicense = false;
            _keyBox.Clear();
            RefreshStatus();
        }

        private void CopyMachineCode()
        {
            try
            {
                Clipboard.SetText(_machineText.Text);
            }
            catch (Exception)
            {
                // Clipboard may be locked by another process; ignore.
            }
        }

        /// <summary>
        /// Every button in the window, including Close, passes the same value 104 to
        /// DialogButton.Create, so they share that setting. Only Activate is created as primary.
        /// </summary>
        private static Button CreateButton(string text, bool primary)
        {
            return DialogButton.Create(text, primary, 104);
        }

        /// <summary>
        /// The hex string is parsed by WPF's ColorConverter, which throws on text it cannot read.
        /// Freezing makes the brush immutable, which suits these static brushes because they are
        /// shared by every window instance.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        #endregion
    }
}
