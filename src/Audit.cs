/*
 * Keeps an XML audit trail in a per-user data folder and shows it in a modal list. The constructor
 * loads the file through Load, which sets an unreadable file aside and starts a fresh document. It
 * then optionally drops old entries with Purge and saves. MakeAuditEntry appends one element and
 * saves at once. ShowLog copies the entries into rows before opening its window. A single
 * XmlDocument is shared by all of them and is touched only under auditLock. TryParseDate gives
 * Purge and ShowLog the same local-time reading of each stamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace IXVETRA
{
    /// <summary>
    /// The audit log, kept in My Vault/Data/audit.xml (the file Form1.auditlogpath names):
    /// a root element AuditLog holding one Entry element per event, with the attributes
    /// date (round-trip "o" format), user, what, detail and result.
    /// Every entry is saved at once. ShowLog lists the entries in the "View Session Log" window.
    /// </summary>
    public class Audit
    {
        private const string RootElement = "AuditLog";
        private const string EntryElement = "Entry";

        /// <summary>
        /// Trace sink; every call to it is guarded by the traces flag passed into each method.
        /// </summary>
        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;
        /// <summary>
        /// Guards doc, so an entry appended from another thread cannot interleave with a save, a
        /// purge or a listing.
        /// </summary>
        private readonly object auditLock = new object();
        private readonly string datadir;
        private readonly string auditlogpath;
        /// <summary>
        /// The in-memory log; every change is written back through Save, so after each successful
        /// save the file mirrors it.
        /// </summary>
        private XmlDocument doc;
        /// <summary>
        /// Set on the first failed save, so the user is warned only once per Audit instance; later
        /// failures are only traced.
        /// </summary>
        private bool saveErrorShown = false;

        /// <summary>
        /// Loads audit.xml, or creates it when missing. When purge is true, entries older than
        /// purgeDays days are dropped and the file is saved.
        /// </summary>
        public Audit(int purgeDays, bool traces, bool purge)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            datadir = Path.Combine(root, "My Vault", "Data");
            auditlogpath = Path.Combine(datadir, "audit.xml");

            if (traces)
                et.Trace("Audit", "opening audit log " + auditlogpath);

            lock (auditLock)
            {
                doc = Load(traces);
                // Read after Load because Load may have moved an unreadable file aside; in that
                // case, as on a first run, the fresh document is written out now.
                bool mustSave = !File.Exists(auditlogpath);

                if (purge)
                {
                    int removed = Purge(purgeDays);
                    if (traces)
                        et.Trace(indent, "Audit purge of entries older than " + purgeDays + " days, removed:", removed.ToString());
                    // Saved even when nothing was removed, so a purge always leaves the file
                    // matching the document.
                    mustSave = true;
                }

                if (mustSave)
                    Save(traces);
            }
        }

        /// <summary>
        /// Appends an entry for the current user, dated now, and saves the log.
        /// </summary>
        public void MakeAuditEntry(string what, string detail, string result, bool traces)
        {
            if (traces)
                et.Trace("MakeAuditEntry", (what ?? "") + " | " + (detail ?? "") + " | " + (result ?? ""));

            lock (auditLock)
            {
                XmlElement entry = doc.CreateElement(EntryElement);
                // The "o" round-trip pattern keeps the local offset, which TryParseDate reads back
                // with RoundtripKind.
                entry.SetAttribute("date", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                entry.SetAttribute("user", Environment.UserName);
                entry.SetAttribute("what", what ?? "");
                entry.SetAttribute("detail", detail ?? "");
                entry.SetAttribute("result", result ?? "");
                doc.DocumentElement.AppendChild(entry);
                // Saved inside the lock so each save writes a complete document; if a save fails,
                // the entry stays in memory and is written by the next successful save.
                Save(traces);
            }
        }

        /// <summary>
        /// Opens the "View Session Log" window listing every entry of the log.
        /// </summary>
        public void ShowLog(bool traces)
        {
            if (traces)
                et.Trace("Audit.ShowLog", "showing the session log");

            List<string[]> rows = new List<string[]>();
            // Only the copy into rows happens under the lock; the modal window is shown after the
            // lock is released, so entries can still be made while it is open.
            lock (auditLock)
            {
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    XmlElement entry = node as XmlElement;
                    if (entry == null || entry.Name != EntryElement)
                        continue;
                    string date = entry.GetAttribute("date");
                    DateTime when;
                    // A date that does not parse is shown as stored rather than dropped.
                    if (TryParseDate(date, out when))
                        date = when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    rows.Add(new string[] { date, entry.GetAttribute("user"), entry.GetAttribute("what"),
                                            entry.GetAttribute("detail"), entry.GetAttribute("result") });
                }
            }

            using (Form logForm = new Form())
            {
                logForm.Text = "View Session Log";
                logForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                logForm.StartPosition = FormStartPosition.CenterScreen;
                logForm.MaximizeBox = false;
                logForm.MinimizeBox = false;
                logForm.ShowInTaskbar = false;
                logForm.ClientSize = new Size(820, 440);

                ListView auditListView = new ListView();
                auditListView.Name = "auditListView";
                auditListView.View = View.Details;
                auditListView.FullRowSelect = true;
                auditListView.GridLines = true;
                auditListView.MultiSelect = false;
                auditListView.HideSelection = false;
                auditListView.Location = new Point(10, 10);
                auditListView.Size = new Size(800, 380);
                auditListView.Columns.Add("Date", 130);
                auditListView.Columns.Add("User", 90);
                auditListView.Columns.Add("What", 190);
                auditListView.Columns.Add("Detail", 230);
                auditListView.Columns.Add("Result", 155);
                auditListView.BeginUpdate();
                foreach (string[] row in rows)
                    auditListView.Items.Add(new ListViewItem(row));
                auditListView.EndUpdate();
                // Scrolls to the last row, the most recently appended entry; skipped for an empty
                // log, where index -1 would be invalid.
                if (auditListView.Items.Count > 0)
                    auditListView.EnsureVisible(auditListView.Items.Count - 1);

                Label countLabel = new Label();
                countLabel.Name = "countLabel";
                countLabel.Text = rows.Count + " entries in " + auditlogpath;
                countLabel.AutoEllipsis = true;
                countLabel.Location = new Point(10, 403);
                countLabel.Size = new Size(690, 20);

                Button closeButton = new Button();
                closeButton.Name = "closeButton";
                closeButton.Text = "Close";
                // With DialogResult set, a click ends ShowDialog; AcceptButton and CancelButton
                // let Enter and Esc do the same.
                closeButton.DialogResult = DialogResult.OK;
                closeButton.Location = new Point(720, 400);
                closeButton.Size = new Size(90, 28);

                logForm.Controls.Add(auditListView);
                logForm.Controls.Add(countLabel);
                logForm.Controls.Add(closeButton);
                logForm.AcceptButton = closeButton;
                logForm.CancelButton = closeButton;

                // Blocks until the window is closed; the using block then disposes the form and
                // its controls.
                logForm.ShowDialog();
            }
        }

        private XmlDocument Load(bool traces)
        {
            XmlDocument loaded = new XmlDocument();
            if (File.Exists(auditlogpath))
            {
                try
                {
                    loaded.Load(auditlogpath);
                    // A file that parses but has another root element is handled like an
                    // unreadable one.
                    if (loaded.DocumentElement != null && loaded.DocumentElement.Name == RootElement)
                        return loaded;
                    if (traces)
                        et.Trace(indent, "Audit", "audit.xml has no " + RootElement + " root element", ExternalTrace.WARNING);
                }
                catch (Exception x)
                {
                    if (traces)
                        et.Trace(indent, "Audit, " + x.GetType().Name + " reading audit.xml", x.Message, ExternalTrace.ERROR);
                }

                // keep the unreadable log aside rather than overwrite it
                try
                {
                    // The name carries a yyyyMMddHHmmss stamp, so two bad files collide only when
                    // both are set aside within the same second; a collision makes the move fail
                    // and lands in the catch below.
                    string badpath = Path.Combine(datadir, "audit." + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bad.xml");
                    File.Move(auditlogpath, badpath);
                    if (traces)
                        et.Trace(indent, "Audit, unreadable log moved to", badpath, ExternalTrace.WARNING);
                }
                catch (Exception x)
                {
                    // If the move fails, the file stays in place, and the fresh document returned
                    // below replaces it at the next Save.
                    if (traces)
                        et.Trace(indent, "Audit, " + x.GetType().Name + " moving unreadable audit.xml aside", x.Message, ExternalTrace.ERROR);
                }
            }

            // Reached on a first run, for an unreadable file and when the move fails: an empty
            // AuditLog root under an XML declaration.
            XmlDocument fresh = new XmlDocument();
            fresh.AppendChild(fresh.CreateXmlDeclaration("1.0", "utf-8", null));
            fresh.AppendChild(fresh.CreateElement(RootElement));
            return fresh;
        }

        private int Purge(int purgeDays)
        {
            // Entries dated strictly before this moment are stale. With purgeDays 30, an entry 31
            // days old goes and one 29 days old stays; a purgeDays of 0 drops every entry dated
            // before now.
            DateTime oldest = DateTime.Now.AddDays(-purgeDays);
            // Nodes are collected first and removed afterwards, because removing them while
            // walking ChildNodes would change the list being enumerated.
            List<XmlNode> stale = new List<XmlNode>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement entry = node as XmlElement;
                if (entry == null || entry.Name != EntryElement)
                    continue;
                DateTime when;
                // Entries whose date does not parse are never purged.
                if (TryParseDate(entry.GetAttribute("date"), out when) && when < oldest)
                    stale.Add(node);
            }
            foreach (XmlNode node in stale)
                doc.DocumentElement.RemoveChild(node);
            return stale.Count;
        }

        private static bool TryParseDate(string text, out DateTime when)
        {
            // RoundtripKind keeps the kind the text states; a stamp ending in Z comes back as UTC
            // and is moved to local time, so it compares correctly with DateTime.Now.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
            {
                if (when.Kind == DateTimeKind.Utc)
                    when = when.ToLocalTime();
                return true;
            }
            return false;
        }

        private void Save(bool traces)
        {
            try
            {
                // Creates the data folder first, so the first save works even when the folder does
                // not exist yet.
                if (!Directory.Exists(datadir))
                    Directory.CreateDirectory(datadir);
                doc.Save(auditlogpath);
            }
            catch (Exception x)
            {
                // Failures are absorbed here, so MakeAuditEntry and the constructor never throw
                // because the file could not be written.
                if (traces)
                    et.Trace(indent, "Audit, " + x.GetType().Name + " saving audit.xml", x.Message, ExternalTrace.ERROR);
                if (!saveErrorShown)
                {
                    saveErrorShown = true;
                    MessageBox.Show("The audit log could not be saved to " + auditlogpath + ":\n" + x.Message,
                                    "Audit log", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
