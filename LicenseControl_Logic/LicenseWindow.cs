/*
 * Builds a fixed-size dialog from two panels that fill it, one shown at a time: the key page and a
 * message page with one reusable button. Each button click and the Shown event go through Raise,
 * which passes a button type and the current key text to ButtonClicked; the window decides nothing
 * itself. Handlers switch pages with ShowMessage and ShowKeyPage, or close the window. Handlers
 * must subscribe before ShowDialog, or the Started raise from Shown reaches none.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LicenseControl_Logic
{
    /// <summary>
    /// The licence window: a page for the licence key (Activate, Cancel) and a page for a message
    /// with one button. Every button, and the window coming up (Started), raises ButtonClicked with
    /// the key field's text; LicenseControl decides what follows.
    /// </summary>
    internal class LicenseWindow : Form
    {
        public event ButtonClickedEventHandler ButtonClicked;

        private readonly Panel keyPage = new Panel { Dock = DockStyle.Fill };

        private readonly Panel messagePage = new Panel { Dock = DockStyle.Fill, Visible = false };

        private readonly TextBox key = new TextBox { Name = "Key", Bounds = new Rectangle(12, 56, 396, 24) };

        private readonly Label message = new Label { Name = "Message", Bounds = new Rectangle(12, 12, 396, 68) };

        private readonly Button messageButton;

        public LicenseWindow(string product)
        {
            Text = "Licence - " + product;
            ClientSize = new Size(420, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            keyPage.Controls.Add(new Label { Text = "The trial period of " + product + " is over. Enter your licence key to activate it.", Bounds = new Rectangle(12, 12, 396, 40) });
            keyPage.Controls.Add(key);
            // Enter in the key field clicks Activate and Esc clicks Cancel, each through the same
            // Raise path as a mouse click.
            AcceptButton = AddButton(keyPage, ButtonType.Activate, "Activate", 226);
            CancelButton = AddButton(keyPage, ButtonType.ActivationCancel, "Cancel", 318);
            messagePage.Controls.Add(message);
            // The message button starts as SuccessOk; ShowMessage gives it a new type each time.
            messageButton = AddButton(messagePage, ButtonType.SuccessOk, "OK", 318);
            Controls.Add(keyPage);
            Controls.Add(messagePage);
            Shown += (source, args) => Raise(ButtonType.Started);
        }

        /// <summary>
        /// Shows text with one button of type (a message's OK or Back).
        /// </summary>
        public void ShowMessage(ButtonType type, string text)
        {
            message.Text = text;
            // The click handler reads Tag at click time, so the same button now raises this type.
            // For example, InvalidKeyGoBack gives the caption Back, and a click raises
            // InvalidKeyGoBack.
            messageButton.Tag = type;
            messageButton.Name = type.ToString();
            messageButton.Text = type.ToString().EndsWith("GoBack") ? "Back" : "OK";
            keyPage.Visible = false;
            messagePage.Visible = true;
            messageButton.Focus();
        }

        public void ShowKeyPage()
        {
            messagePage.Visible = false;
            keyPage.Visible = true;
            key.Focus();
        }

        private Button AddButton(Panel page, ButtonType type, string text, int left)
        {
            var button = new Button { Name = type.ToString(), Text = text, Tag = type, Bounds = new Rectangle(left, 92, 90, 26) };
            button.Click += (source, args) => Raise((ButtonType)button.Tag);
            page.Controls.Add(button);
            return button;
        }

        private void Raise(ButtonType type)
        {
            // The key text goes with every event, the message page's too; switching pages keeps
            // it.
            ButtonClicked?.Invoke(this, new ButtonClickedEventArgs(type, key.Text));
        }
    }
}
