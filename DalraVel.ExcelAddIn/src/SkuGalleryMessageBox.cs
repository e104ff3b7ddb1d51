/*
 * Shows a modal, styled dialog in place of the standard message box. Show displays a message with
 * one OK button, and Confirm adds a Cancel button and returns true only when the result is OK.
 * SkuGalleryMessageForm sizes itself from measured text, placing the wrapped message above a
 * footer strip that holds the buttons. Each call creates and disposes its own form, shown over the
 * owner when one is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalraVel.ExcelAddIn
{
    internal static class SkuGalleryMessageBox
    {
        private static readonly Color WindowColor = Color.White;
        private static readonly Color FooterColor = Color.FromArgb(247, 248, 250);
        private static readonly Color InkColor = Color.FromArgb(31, 41, 51);
        private static readonly Color LineColor = Color.FromArgb(201, 211, 223);
        private static readonly Color AccentColor = Color.FromArgb(107, 42, 143);
        private static readonly Color AccentHoverColor = Color.FromArgb(88, 33, 116);
        private static readonly Color AccentPressedColor = Color.FromArgb(71, 26, 94);

        public static DialogResult Show(string message, MessageBoxIcon icon)
            => Show(null, message, icon);

        public static DialogResult Show(IWin32Window owner, string message, MessageBoxIcon icon)
        {
            using (SkuGalleryMessageForm form = new SkuGalleryMessageForm(message, false))
            {
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }

        public static bool Confirm(string message)
            => Confirm(null, message);

        public static bool Confirm(IWin32Window owner, string message)
        {
            using (SkuGalleryMessageForm form = new SkuGalleryMessageForm(message, true))
            {
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                // Esc and the title bar's close button both give Cancel, so they count as false.
                return result == DialogResult.OK;
            }
        }

        private sealed class SkuGalleryMessageForm : Form
        {
            public SkuGalleryMessageForm(string message, bool askQuestion)
            {
                Text = "SkuGallery";
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular, GraphicsUnit.Point);
                BackColor = WindowColor;
                ForeColor = InkColor;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                AutoScaleMode = AutoScaleMode.Dpi;
                Icon = LoadAppIcon();

                Font labelFont = new Font("Segoe UI", 9.25f, FontStyle.Regular, GraphicsUnit.Point);
                Font buttonFont = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
                // The form does not dispose the fonts it was given, so they go when it does.
                Font formFont = Font;
                Disposed += delegate { formFont.Dispose(); labelFont.Dispose(); buttonFont.Dispose(); };
                // Both buttons share one size: wide enough for the longer of OK and Cancel plus 52
                // px of padding, and 10 px taller than that text.
                Size okText = TextRenderer.MeasureText("OK", buttonFont);
                Size cancelText = TextRenderer.MeasureText("Cancel", buttonFont);
                int buttonTextWidth = Math.Max(okText.Width, cancelText.Width);
                int buttonTextHeight = Math.Max(okText.Height, cancelText.Height);
                int buttonWidth = buttonTextWidth + 52;
                int buttonHeight = buttonTextHeight + 10;
                // The footer leaves 22 px above the button, matching its Y offset, and 22 px below
                // it.
                int footerHeight = buttonHeight + 44;
                int horizontalMargin = 28;
                // Worked width: if each button text measures 45 px wide, buttons are 97 px and two
                // need 97*2+10+56 = 260. A message 150 px wide on one line wants 206, so the 340
                // minimum wins; one 900 px wide wants 956, is capped at 560 and wraps at 504.
                Size singleLineSize = TextRenderer.MeasureText(message, labelFont);
                int preferredTextWidth = singleLineSize.Width + 56;
                int twoButtonWidth = buttonWidth * 2 + 10 + 56;
                int width = Math.Max(Math.Max(preferredTextWidth, twoButtonWidth), 340);
                width = Math.Min(width, 560);
                // Height is measured with word wrap at the final text width, so long messages grow
                // downward, not wider.
                int textHeight = TextRenderer.MeasureText(message, labelFont, new Size(width - horizontalMargin * 2, int.MaxValue), TextFormatFlags.WordBreak).Height;

                int textWidth = width - horizontalMargin * 2;
                int labelHeight = textHeight + 6;
                // AutoSize with a MaximumSize width and zero height wraps at textWidth with no
                // height limit; MinimumSize keeps at least the measured height plus 6; UseMnemonic
                // false shows ampersands literally.
                Label label = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(textWidth, 0),
                    MinimumSize = new Size(textWidth, labelHeight),
                    Text = message,
                    ForeColor = InkColor,
                    Font = labelFont,
                    Location = new Point(horizontalMargin, 26),
                    TextAlign = ContentAlignment.TopLeft,
                    UseMnemonic = false
                };
                Controls.Add(label);

                // The label's actual height after AutoSize may exceed the measure, so the larger
                // is used. Example: textHeight 34 gives 40, and with a 71 px footer the client
                // height is 26+40+26+71 = 163.
                int contentHeight = Math.Max(labelHeight, label.Height);
                ClientSize = new Size(width, 26 + contentHeight + 26 + footerHeight);

                // The footer is pinned to the bottom edge, and its Paint draws a one-pixel top
                // border in LineColor.
                Panel footer = new Panel
                {
                    BackColor = FooterColor,
                    Location = new Point(0, ClientSize.Height - footerHeight),
                    Size = new Size(ClientSize.Width, footerHeight),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                footer.Paint += delegate(object sender, PaintEventArgs e)
                {
                    using (Pen pen = new Pen(LineColor))
                    {
                        e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
                    }
                };
                Controls.Add(footer);

                // OK sits at the footer's right edge, 28 px in and 22 px down; as AcceptButton it
                // is chosen by Enter.
                Button okButton = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Width = buttonWidth,
                    Height = buttonHeight,
                    Font = buttonFont,
                    Location = new Point(footer.Width - buttonWidth - horizontalMargin, 22),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = AccentColor,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    UseVisualStyleBackColor = false
                };
                okButton.FlatAppearance.BorderColor = AccentColor;
                okButton.FlatAppearance.MouseOverBackColor = AccentHoverColor;
                okButton.FlatAppearance.MouseDownBackColor = AccentPressedColor;
                footer.Controls.Add(okButton);
                AcceptButton = okButton;

                // With only one button, Esc also presses OK.
                if (!askQuestion)
                {
                    CancelButton = okButton;
                    return;
                }

                // Cancel sits 10 px to the left of OK.
                Button cancelButton = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Width = buttonWidth,
                    Height = buttonHeight,
                    Font = buttonFont,
                    Location = new Point(okButton.Left - buttonWidth - 10, 22),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = WindowColor,
                    ForeColor = InkColor,
                    FlatStyle = FlatStyle.Flat,
                    UseVisualStyleBackColor = false
                };
                cancelButton.FlatAppearance.BorderColor = LineColor;
                cancelButton.FlatAppearance.MouseOverBackColor = FooterColor;
                footer.Controls.Add(cancelButton);
                CancelButton = cancelButton;
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                // Once shown, the dialog activates and comes to the front so it takes focus.
                Activate();
                BringToFront();
            }

            private static Icon LoadAppIcon()
            {
                try
                {
                    // The icon is read from the application base directory; a missing or
                    // unreadable file leaves Icon null, which keeps the default.
                    string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "foto.ico");
                    return System.IO.File.Exists(iconPath) ? new Icon(iconPath) : null;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
