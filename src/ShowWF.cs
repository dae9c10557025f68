/*
 * Shows a pick-list of file names and reports which one the user chose. The constructor fills a
 * single-selection list box with the ToString text of each non-null item of the given list. OK,
 * Cancel and Escape close the dialog through the buttons' DialogResult values, and a double-click
 * on a selected entry sets the form's DialogResult to OK. The caller reads FiletoLock afterwards,
 * which is null when nothing is selected, so an OK result does not by itself mean that a file was
 * chosen.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Lists the at-risk files of the WatchFolder.  OK (or a double-click on a file) answers
    /// DialogResult.OK; FiletoLock is then the chosen file, null when none was chosen.
    /// </summary>
    public class ShowWF : Form
    {
        ExternalTrace et = new ExternalTrace();
        private bool traces;
        private bool debugflag;
        /// <summary>
        /// Never changed, so every trace call in this class passes true as its first argument.
        /// </summary>
        private bool indent = true;

        private Label infoLabel;
        private ListBox filesListBox;
        private Button okButton;
        private Button cancelButton;

        public ShowWF(ArrayList list, bool traces, bool debugflag)
        {
            this.traces = traces;
            this.debugflag = debugflag;
            if (traces)
                et.Trace("ShowWF", "module entry");

            this.infoLabel = new Label();
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.Location = new Point(12, 12);
            this.infoLabel.Size = new Size(500, 20);
            this.infoLabel.Text = "These files in your WatchFolder are at risk.  Choose one to lock it into My Vault.";

            this.filesListBox = new ListBox();
            this.filesListBox.Name = "filesListBox";
            this.filesListBox.Location = new Point(12, 36);
            this.filesListBox.Size = new Size(500, 220);
            this.filesListBox.HorizontalScrollbar = true;
            // Single selection keeps SelectedIndex and SelectedItem pointing at at most one file,
            // which FiletoLock relies on.
            this.filesListBox.SelectionMode = SelectionMode.One;
            this.filesListBox.DoubleClick += new EventHandler(this.filesListBox_DoubleClick);
            // A null list leaves the box empty; OK then still answers DialogResult.OK with
            // FiletoLock null.
            if (list != null)
            {
                foreach (object item in list)
                {
                    // Null entries are skipped so ToString is never called on null; the remaining
                    // items keep their order.
                    if (item == null)
                        continue;
                    // Items are stored as strings, so FiletoLock hands back exactly this text.
                    this.filesListBox.Items.Add(item.ToString());
                    if (traces)
                        et.Trace(indent, "ShowWF, listed", item.ToString());
                }
            }

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(356, 266);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Click += new EventHandler(this.okButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(437, 266);
            this.cancelButton.Size = new Size(75, 25);
            // No click handler is attached, so Cancel closes the dialog without any trace entry.
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.filesListBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Files at Risk in My WatchFolder";
            this.ClientSize = new Size(524, 303);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
        }

        /// <summary>
        /// The chosen file, null when no file is selected.
        /// </summary>
        public string FiletoLock
        {
            get
            {
                // SelectedIndex is -1 when nothing is selected; this check comes first because
                // SelectedItem would then be null.
                if (this.filesListBox.SelectedIndex < 0)
                    return null;
                return this.filesListBox.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Runs as part of the OK click before the dialog returns, so the debug message box appears
        /// while this form is still open.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            if (traces)
                et.Trace(indent, "ShowWF OK, file chosen", FiletoLock == null ? "(none)" : FiletoLock);
            if (debugflag)
                MessageBox.Show(FiletoLock == null ? "No file was chosen." : FiletoLock, "File chosen to lock",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void filesListBox_DoubleClick(object sender, EventArgs e)
        {
            // A double-click with nothing selected, such as on the empty part of the list, leaves
            // the dialog open.
            if (this.filesListBox.SelectedIndex < 0)
                return;
            if (traces)
                et.Trace(indent, "ShowWF double-click, file chosen", FiletoLock);
            // Setting DialogResult closes a modal form, so this behaves like OK but skips
            // okButton_Click and its debug message box.
            this.DialogResult = DialogResult.OK;
        }
    }
}
