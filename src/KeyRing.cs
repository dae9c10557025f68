/*
 * Manages a contact list kept in a text file of "name|organisation|e-mail" lines. It keeps an
 * in-memory list of those lines in step with the list box, index for index. The constructor builds
 * the controls and then loads the file. Add appends one line to the file. Remove rewrites the file
 * without the first line equal to the selected contact. The memory and list box are changed only
 * after the file operation succeeds. Choose or a double-click stores the selected line in
 * UserInput and closes the dialog with OK; Close or Esc leaves UserInput null and ends with
 * Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// The messaging contacts kept in My Vault/Data/KeyRing.txt, one "name|organisation|e-mail"
    /// line each.  Contacts can be added, removed and chosen; UserInput is the chosen line,
    /// null when no contact was chosen.
    /// </summary>
    public class KeyRing : Form
    {
        /// <summary>
        /// Built once when the type is first used, under the user's Personal (Documents) folder.
        /// </summary>
        private static string keyringpath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Vault", "Data", "KeyRing.txt");

        /// <summary>
        /// UTF-8 without a byte order mark, so newly written files start directly with the first
        /// contact's text.
        /// </summary>
        private static Encoding utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Holds the stored (trimmed) line for each list box entry at the same index. Every add and
        /// remove changes both, so a selected index can be used on this list.
        /// </summary>
        private List<string> contactLines = new List<string>();
        /// <summary>
        /// Stays null unless a contact is chosen; Close and Esc leave it null.
        /// </summary>
        private string userinput = null;

        private ListBox contactsListBox;
        private Label nameLabel;
        private Label organisationLabel;
        private Label emailLabel;
        private TextBox nameTextBox;
        private TextBox organisationTextBox;
        private TextBox emailTextBox;
        private Button addButton;
        private Button removeButton;
        private Button chooseButton;
        private Button closeButton;

        public KeyRing()
        {
            this.contactsListBox = new ListBox();
            this.contactsListBox.Name = "contactsListBox";
            this.contactsListBox.Location = new Point(12, 12);
            this.contactsListBox.Size = new Size(420, 160);
            this.contactsListBox.HorizontalScrollbar = true;
            this.contactsListBox.SelectionMode = SelectionMode.One;
            // A double-click runs the same handler as Choose. Because the sender is then the list
            // box, a double-click with nothing selected shows no message.
            this.contactsListBox.DoubleClick += new EventHandler(this.chooseButton_Click);

            this.nameLabel = new Label();
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Text = "Name:";
            this.nameLabel.Location = new Point(12, 186);
            this.nameLabel.Size = new Size(90, 20);

            this.nameTextBox = new TextBox();
            this.nameTextBox.Name = "nameTextBox";
            this.nameTextBox.Location = new Point(105, 183);
            this.nameTextBox.Size = new Size(240, 20);

            this.organisationLabel = new Label();
            this.organisationLabel.Name = "organisationLabel";
            this.organisationLabel.Text = "Organisation:";
            this.organisationLabel.Location = new Point(12, 212);
            this.organisationLabel.Size = new Size(90, 20);

            this.organisationTextBox = new TextBox();
            this.organisationTextBox.Name = "organisationTextBox";
            this.organisationTextBox.Location = new Point(105, 209);
            this.organisationTextBox.Size = new Size(240, 20);

            this.emailLabel = new Label();
            this.emailLabel.Name = "emailLabel";
            this.emailLabel.Text = "E-mail:";
            this.emailLabel.Location = new Point(12, 238);
            this.emailLabel.Size = new Size(90, 20);

            this.emailTextBox = new TextBox();
            this.emailTextBox.Name = "emailTextBox";
            this.emailTextBox.Location = new Point(105, 235);
            this.emailTextBox.Size = new Size(240, 20);

            this.addButton = new Button();
            this.addButton.Name = "addButton";
            this.addButton.Text = "Add";
            this.addButton.Location = new Point(357, 233);
            this.addButton.Size = new Size(75, 25);
            this.addButton.Click += new EventHandler(this.addButton_Click);

            this.removeButton = new Button();
            this.removeButton.Name = "removeButton";
            this.removeButton.Text = "Remove";
            this.removeButton.Location = new Point(12, 272);
            this.removeButton.Size = new Size(75, 25);
            this.removeButton.Click += new EventHandler(this.removeButton_Click);

            this.chooseButton = new Button();
            this.chooseButton.Name = "chooseButton";
            this.chooseButton.Text = "Choose";
            this.chooseButton.Location = new Point(276, 272);
            this.chooseButton.Size = new Size(75, 25);
            this.chooseButton.Click += new EventHandler(this.chooseButton_Click);

            this.closeButton = new Button();
            this.closeButton.Name = "closeButton";
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(357, 272);
            this.closeButton.Size = new Size(75, 25);
            this.closeButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.contactsListBox);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.nameTextBox);
            this.Controls.Add(this.organisationLabel);
            this.Controls.Add(this.organisationTextBox);
            this.Controls.Add(this.emailLabel);
            this.Controls.Add(this.emailTextBox);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.chooseButton);
            this.Controls.Add(this.closeButton);

            this.Text = "Messaging Contacts";
            this.ClientSize = new Size(444, 309);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Esc maps to Close and gives DialogResult.Cancel. With no accept button, Enter in the
            // text boxes does not add a contact.
            this.CancelButton = this.closeButton;

            // Loading comes last because it fills the list box, which must exist by then.
            LoadContacts();
        }

        /// <summary>
        /// The chosen contact as "name|organisation|e-mail", null when none was chosen.
        /// </summary>
        public string UserInput
        {
            get { return this.userinput; }
        }

        /// <summary>
        /// Reads KeyRing.txt (creating the folder and an empty file when missing) and fills the list.
        /// </summary>
        private void LoadContacts()
        {
            // Both lists are cleared together so their indexes stay matched.
            this.contactLines.Clear();
            this.contactsListBox.Items.Clear();
            try
            {
                string folder = Path.GetDirectoryName(keyringpath);
                // On first use the folder and an empty file are created, so the later read finds a
                // file.
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                if (!File.Exists(keyringpath))
                    File.WriteAllText(keyringpath, "", utf8);

                foreach (string line in File.ReadAllLines(keyringpath, utf8))
                {
                    // Lines are trimmed before checking and storing, and removal compares against
                    // this trimmed form.
                    string contact = line.Trim();
                    if (contact.Split('|').Length != 3)
                        continue;
                    this.contactLines.Add(contact);
                    this.contactsListBox.Items.Add(DisplayText(contact));
                }
            }
            catch (Exception x)
            {
                // On a read error the dialog still opens, listing whatever lines were read before
                // the failure.
                MessageBox.Show(x.Message, "The contacts could not be read", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// "name (organisation) &lt;e-mail&gt;" for a "name|organisation|e-mail" line.
        /// </summary>
        private static string DisplayText(string contact)
        {
            // Indexes 0 to 2 exist because every stored line has exactly three fields: loading
            // filters on that, and Add forbids '|' in the fields.
            string[] parts = contact.Split('|');
            if (parts[1].Length > 0)
                return parts[0] + " (" + parts[1] + ") <" + parts[2] + ">";
            return parts[0] + " <" + parts[2] + ">";
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            string name = this.nameTextBox.Text.Trim();
            string organisation = this.organisationTextBox.Text.Trim();
            string email = this.emailTextBox.Text.Trim();

            // The name and e-mail are required; the organisation may be empty.
            if (name.Length == 0 || email.Length == 0)
            {
                MessageBox.Show("A contact needs a name and an e-mail address.", "Contact not added",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // '|' separates the fields and line breaks separate records, so either one inside a
            // field would change the number of fields or lines. Such a line would then be skipped
            // on the next load.
            char[] forbidden = { '|', '\r', '\n' };
            if (name.IndexOfAny(forbidden) >= 0 || organisation.IndexOfAny(forbidden) >= 0 || email.IndexOfAny(forbidden) >= 0)
            {
                MessageBox.Show("The character '|' and line breaks cannot be used in a contact.", "Contact not added",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string contact = name + "|" + organisation + "|" + email;
            try
            {
                string folder = Path.GetDirectoryName(keyringpath);
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                // AppendAllText creates the file if it is missing. Duplicates are not checked, so
                // the same contact added twice gives two lines and two entries.
                File.AppendAllText(keyringpath, contact + Environment.NewLine, utf8);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "The contact could not be saved", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Memory and the list box change only after the write succeeded, so they keep matching
            // the file.
            this.contactLines.Add(contact);
            this.contactsListBox.Items.Add(DisplayText(contact));
            this.contactsListBox.SelectedIndex = this.contactsListBox.Items.Count - 1;
            // The fields are cleared only on success; after an error the typed values stay for
            // another try.
            this.nameTextBox.Text = "";
            this.organisationTextBox.Text = "";
            this.emailTextBox.Text = "";
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            int index = this.contactsListBox.SelectedIndex;
            if (index < 0)
            {
                MessageBox.Show("Please select the contact to remove.", "No contact selected",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The contact comes from the parallel list, in the same trimmed form that the file
            // lines are compared with.
            string contact = this.contactLines[index];
            try
            {
                List<string> kept = new List<string>();
                // The flag drops only the first matching line, so with duplicates one copy goes,
                // matching the single list entry removed.
                bool removed = false;
                // If the file is missing, an empty file is written and the entry is still removed
                // from the list.
                if (File.Exists(keyringpath))
                {
                    foreach (string line in File.ReadAllLines(keyringpath, utf8))
                    {
                        // File lines are trimmed before comparing; every other line, malformed
                        // ones included, is kept as it was.
                        if (!removed && line.Trim() == contact)
                        {
                            removed = true;
                            continue;
                        }
                        kept.Add(line);
                    }
                }
                // The whole file is rewritten, each kept line followed by a newline.
                File.WriteAllLines(keyringpath, kept.ToArray(), utf8);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "The contact could not be removed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The entry is removed from both lists at the same index only after the rewrite
            // succeeded.
            this.contactLines.RemoveAt(index);
            this.contactsListBox.Items.RemoveAt(index);
        }

        private void chooseButton_Click(object sender, EventArgs e)
        {
            int index = this.contactsListBox.SelectedIndex;
            if (index < 0)
            {
                // Only the Choose button reports a missing selection; a double-click with nothing
                // selected simply returns.
                if (sender == this.chooseButton)
                    MessageBox.Show("Please select a contact first.", "No contact selected",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // UserInput is set before DialogResult, because assigning DialogResult to a form shown
            // with ShowDialog closes it.
            this.userinput = this.contactLines[index];
            this.DialogResult = DialogResult.OK;
        }
    }
}
