/*
 * Gives every dialog one shared look, built from frozen brushes created once when the class is
 * first used. Apply sets a window's background, text colour, pixel-snapped layout and display-mode
 * text, and adds an implicit TextBox style to that window's resources. DialogButton builds buttons
 * whose fill, text and border come from the same brushes. It replaces the system template with a
 * rounded Border whose triggers change those colours on hover, press and keyboard focus, and dim
 * the button when it is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalraVel.Viewer
{
    /// <summary>
    /// The look every SkuGallery dialog shares: white window, ink text, crisp layout, and the
    /// accent colours of the buttons and text selection.
    /// </summary>
    internal static class DialogChrome
    {
        /// <summary>
        /// Create picks its starting colours from the first four brushes. The hover, pressed, tint
        /// and selected shades are used only by the template triggers in DialogButton.
        /// </summary>
        internal static readonly Brush WindowBrush = Brush("#FFFFFF");
        internal static readonly Brush InkBrush = Brush("#1F2933");
        internal static readonly Brush LineBrush = Brush("#C9D3DF");
        internal static readonly Brush AccentBrush = Brush("#6B2A8F");
        internal static readonly Brush AccentHoverBrush = Brush("#582174");
        internal static readonly Brush AccentPressedBrush = Brush("#471A5E");
        internal static readonly Brush AccentTintBrush = Brush("#F2EAF7");
        internal static readonly Brush AccentSelectedBrush = Brush("#E6D9EF");

        public static void Apply(Window window)
        {
            window.Background = WindowBrush;
            window.Foreground = InkBrush;
            // Rounds layout sizes and positions to whole device pixels, so one-pixel borders draw
            // sharp instead of blurred across two pixels.
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            // Display mode uses pixel-aligned glyph metrics, which makes small text sharper. Being
            // an inherited attached property, it reaches every element in the window.
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
            // Text boxes take the line colour for their border and the accent for selected text.
            var textBox = new Style(typeof(TextBox));
            textBox.Setters.Add(new Setter(Control.BorderBrushProperty, LineBrush));
            textBox.Setters.Add(new Setter(TextBoxBase.SelectionBrushProperty, AccentBrush));
            // Keyed by the TextBox type, the style is implicit: each TextBox in this window picks
            // it up unless it sets its own Style. Assigning the key again replaces the earlier
            // style, so a second Apply leaves one style in place.
            window.Resources[typeof(TextBox)] = textBox;
        }

        /// <summary>
        /// ColorConverter throws on text it cannot parse. Since the static fields call this from
        /// their initialisers, a bad string would surface as a failure to initialise the class.
        /// </summary>
        internal static SolidColorBrush Brush(string hex)
        {
            // Frozen so one instance can be shared by every window and thread.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Flat dialog buttons: the primary action filled with the accent colour, the others white with
    /// a thin border that turns to the accent on hover.
    /// </summary>
    internal static class DialogButton
    {
        /// <summary>
        /// MinWidth lets longer text widen the button while the height stays at 30. The template is
        /// built per call from primary, so its hover and press colours match the button's kind.
        /// </summary>
        public static Button Create(string text, bool primary, double minWidth)
        {
            return new Button
            {
                Content = text,
                MinWidth = minWidth,
                Height = 30,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 12,
                Cursor = Cursors.Hand,
                Background = primary ? DialogChrome.AccentBrush : DialogChrome.WindowBrush,
                Foreground = primary ? Brushes.White : DialogChrome.InkBrush,
                BorderBrush = primary ? DialogChrome.AccentBrush : DialogChrome.LineBrush,
                BorderThickness = new Thickness(1),
                Template = CreateTemplate(primary),
            };
        }

        /// <summary>
        /// A plain border template, so the system button chrome does not paint over the colours
        /// on hover and press.
        /// </summary>
        private static ControlTemplate CreateTemplate(bool primary)
        {
            // The name "Chrome" is what the trigger setters below target, by passing it as their
            // target name.
            var border = new FrameworkElementFactory(typeof(Border), "Chrome");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            // Template bindings show the Button's own Background, BorderBrush and BorderThickness,
            // so the colours chosen in Create appear whenever no trigger is active.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Padding becomes the presenter's margin, so the 14, 0, 14, 0 padding from Create
            // leaves 14 pixels on each side of the text.
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // An underscore in the text marks an Alt access key and is not drawn.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // Trigger setters override the bound colours only while their condition holds. When
            // the mouse leaves, the template-bound values show again.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, primary ? DialogChrome.AccentHoverBrush : DialogChrome.AccentTintBrush, "Chrome"));
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, primary ? DialogChrome.AccentHoverBrush : DialogChrome.AccentBrush, "Chrome"));
            template.Triggers.Add(hover);
            // Pressed comes after hover, so while both are true the pressed background wins; for
            // the same property, the later trigger takes precedence.
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, primary ? DialogChrome.AccentPressedBrush : DialogChrome.AccentSelectedBrush, "Chrome"));
            template.Triggers.Add(pressed);
            // Focus changes only the border. Being later than hover, its border colour wins while
            // the button is both hovered and focused.
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Border.BorderBrushProperty, primary ? DialogChrome.AccentPressedBrush : DialogChrome.AccentBrush, "Chrome"));
            template.Triggers.Add(focused);
            // With no target name, this setter applies to the Button itself, so the whole control,
            // text included, is drawn at half opacity.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            template.Triggers.Add(disabled);
            return template;
        }
    }
}
