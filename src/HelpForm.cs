/*
 * Fills a read-only, scrolling text box with literal help text and adds an OK button. The OK
 * button starts with focus and is both the accept and the cancel button. The text is fixed in the
 * constructor and is not derived from the menu it describes, so it changes only when edited here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Explains the items of the IXVETRA icon's context menu and the other ways of using the icon.
    /// </summary>
    public class HelpForm : Form
    {
        /// <summary>
        /// The box is 520x360 and shows the whole help text, with vertical scrolling for the part
        /// that does not fit.
        /// </summary>
        private TextBox helpTextBox;
        private Button okButton;

        public HelpForm()
        {
            this.helpTextBox = new TextBox();
            this.helpTextBox.Name = "helpTextBox";
            this.helpTextBox.Location = new Point(12, 12);
            this.helpTextBox.Size = new Size(520, 360);
            // Multiline with word wrap keeps long entries inside the box width, so only the
            // vertical scroll bar is needed.
            this.helpTextBox.Multiline = true;
            this.helpTextBox.ReadOnly = true;
            this.helpTextBox.WordWrap = true;
            this.helpTextBox.ScrollBars = ScrollBars.Vertical;
            // With TabStop off, Tab moves only between the form's other controls, and the box is
            // never focused by keyboard.
            this.helpTextBox.TabStop = false;
            // The lines are joined with Environment.NewLine because a multiline TextBox breaks
            // lines on the platform newline. The empty strings become blank lines between entries.
            // Each menu heading is followed by a line indented by four spaces that explains it.
            this.helpTextBox.Text = string.Join(Environment.NewLine, new string[]
            {
                "IXVETRA watches My WatchFolder for documents of the types chosen in the settings and locks them (encrypted) into My Vault. Right-click the IXVETRA icon to open its menu:",
                "",
                "Files at risk (first item, \"N files at risk, click to lock them.\")",
                "    Locks every unprotected file of My WatchFolder into My Vault at once. The item is greyed out when no file is at risk.",
                "",
                "Files > Locked in My Vault",
                "    Asks for your PIN, then lists the files in My Vault. Choose one and click Unlock to get it back into My WatchFolder (your password is asked for), or send it securely to a contact.",
                "",
                "Files > Open in My WatchFolder",
                "    Opens My WatchFolder in the file browser.",
                "",
                "Files > View Session Log",
                "    Shows the audit log of what IXVETRA has done.",
                "",
                "IXVETRA Configuration",
                "    Asks for your PIN, then opens the settings: PIN, password and hints, encryption mode, watched file types, e-mail settings, audit retention, automatic locking and licence.",
                "",
                "Report a problem",
                "    Sends a problem description to support, with a copy to you.",
                "",
                "Messaging Contacts",
                "    Keeps the names, organisations and e-mail addresses of the people you exchange secure messages and files with: add, remove or choose a contact.",
                "",
                "Hide My Vault / Show My Vault",
                "    Hides the IXVETRA icon from the desktop (it stays in the notification area) or shows it again.",
                "",
                "Send a Secure Message",
                "    Writes an encrypted message to a contact and sends it by e-mail (your PIN is asked for when the settings require it).",
                "",
                "Decode a Secured Message",
                "    Paste a secure message you received to read it, and reply if you like.",
                "",
                "Help",
                "    Shows this text.",
                "",
                "About...",
                "    Shows the product name and version.",
                "",
                "Exit",
                "    Ends IXVETRA (locking the files at risk first when automatic locking is on).",
                "",
                "Other ways of using the icon:",
                "",
                "Drag and drop",
                "    Drop documents onto the IXVETRA icon to lock them into My Vault. Dropped .cry files go into My Vault; dropped .cry0, .cry2 and .cry3 files (secure file transfer) go into My WatchFolder to be processed.",
                "",
                "Double-click",
                "    Double-click the icon to see the list of files at risk and choose one to lock.",
                "",
                "Shift+Alt+F12",
                "    With the icon selected, press Shift+Alt+F12 and give your password to turn traces (the diagnostic log trace.log) on or off."
            });

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            // 457 + 75 = 532, the text box's right edge (12 + 520). The button's bottom, 382 + 25,
            // leaves a 12-pixel margin in the 419-high client area.
            this.okButton.Location = new Point(457, 382);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.Controls.Add(this.helpTextBox);
            this.Controls.Add(this.okButton);

            this.Text = "IXVETRA Help";
            this.ClientSize = new Size(544, 419);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
            // Focus starts on OK rather than in the text box, so Enter closes the window at once
            // and no text is shown selected.
            this.ActiveControl = this.okButton;
        }
    }
}
