/*
 * Reads the trouble codes stored in an ISO control unit and lists them in a read-only rich text
 * box. Each code is turned into a letter-and-hex form, and that form is looked up in the
 * configuration node given at construction to find its description. Execute must be called once
 * the form is built; it throws if the read fails. The hidden Faults menu and the context menu
 * share the same handlers for wrap, copy, select all and save. Failures in those handlers are
 * reported through the scanner's MainForm. Saving writes rich or plain text, chosen by the file
 * name's extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Status = MonoScan.MonoComm.Status;

namespace MonoScan.Scanners.Iso
{
    public class FaultsForm : ChildForm
    {
        #region Member Data

        /// <summary>
        /// Used only to reach MainForm, which shows the save dialog and reports errors from the
        /// menu handlers.
        /// </summary>
        protected Scanner scanner;
        /// <summary>
        /// Configuration node whose Fault children are matched by Code; it is first read in
        /// Execute.
        /// </summary>
        protected XmlNode xmlNode;

        #endregion

        #region Construction

        /// <summary>
        /// Only stores the references and builds the controls; nothing talks to the control unit
        /// until Execute runs.
        /// </summary>
        public FaultsForm(Scanner scanner, XmlNode xmlNode)
        {
            this.scanner = scanner;
            this.xmlNode = xmlNode;

            InitializeComponent();
        }

        #endregion

        #region Executing

        /// <summary>
        /// Text is appended to whatever the box already holds, so each call adds another block to
        /// the box.
        /// </summary>
        public void Execute()
        {
            _ = richTextBox.Handle; // Mono drops the formatting of text written before the handle exists
            ushort[] codes;
            // ReadDtc fills codes only on success; any other status is raised as an exception, so
            // the code below never sees an unread array.
            Status status = MonoComm.Iso.ReadDtc(out codes);
            if (status != Status.Ok)
            {
                // The exception leaves the form's caller to decide what to show; no fault lines
                // have been written at this point.
                throw new MonoComm.Exception(status);
            }

            // An empty array is not an error: it produces the green "No faults" line instead of a
            // count.
            if (codes.Length != 0)
            {
                richTextBox.SelectionColor = Color.Black;
                // For example, three codes give a "Faults count : 3" line followed by three "Fault
                // :" lines.
                richTextBox.AppendText(String.Format("\r\n     Faults count : {0}\r\n", codes.Length));
                for (int index = 0; index < codes.Length; index++)
                {
                    string mnemonic = GetCodeMnemonic(codes[index]);

                    // The lookup uses the letter form, so configuration entries must be keyed by
                    // strings like "P0123", not by the raw number.
                    XmlNode codeNode = Configuration.FindXmlNode(xmlNode, "Fault[@Code=\"{0}\"]", new Object[] { mnemonic });
                    string description = Configuration.FindXmlNodeAttribute(codeNode, "Description");
                    // A code missing from the configuration still appears, shown by its letter
                    // form alone.
                    if (description == null)
                    {
                        description = mnemonic;
                    }

                    // The colour is set again before each append because AppendText moves the
                    // caret and the next insertion takes the colour current at that point.
                    richTextBox.SelectionColor = Color.Black;
                    richTextBox.AppendText(String.Format("\r\n     Fault : {0}", description));
                }
                // The closing line break makes the text end with a newline, as the "No faults"
                // branch does.
                richTextBox.AppendText("\r\n");
            }
            else
            {
                richTextBox.SelectionColor = Color.DarkGreen;
                richTextBox.AppendText("\r\n     No faults\r\n");
            }

            // Collapsing the selection to the start leaves nothing highlighted, so Copy stays
            // disabled until the user selects text.
            richTextBox.SelectionStart = 0;
            richTextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Uses no instance state. The result is always one letter and four hex digits, because
        /// code &amp; 0x3FFF is at most 0x3FFF.
        /// </summary>
        string GetCodeMnemonic(ushort code)
        {
            string mnemonic;

            // The top two bits choose the letter and the low fourteen bits are printed as four hex
            // digits. Example: 0x4123 has top bits 0x4000, giving "C0123"; 0xC001 falls to the
            // default and gives "U0001".
            switch (code & 0xC000)
            {
                case 0x0000: mnemonic = String.Format("P{0:X4}", code & 0x3FFF); break;

                case 0x4000: mnemonic = String.Format("C{0:X4}", code & 0x3FFF); break;

                case 0x8000: mnemonic = String.Format("B{0:X4}", code & 0x3FFF); break;

                default: mnemonic = String.Format("U{0:X4}", code & 0x3FFF); break;
            }

            return mnemonic;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// The components container owns the context menu, so disposing it releases that menu as
        /// well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void faultsMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Menu state is computed each time the drop-down opens, because the text and selection
            // can change between openings.
            faultsWrapMenuItem.Checked = richTextBox.WordWrap;
            // Copy is offered only while some text is selected; Select All and Save As need any
            // text at all.
            faultsCopyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
            faultsSelectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
            faultsSaveAsMenuItem.Enabled = (richTextBox.TextLength != 0);
        }

        /// <summary>
        /// Items are re-enabled on close so their shortcut keys still work while the menu is shut;
        /// each click handler checks the length itself.
        /// </summary>
        private void faultsMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            faultsCopyMenuItem.Enabled = true;
            faultsSelectAllMenuItem.Enabled = true;
            faultsSaveAsMenuItem.Enabled = true;
        }

        /// <summary>
        /// The context menu shares the click handlers with the main menu, so its items follow the
        /// same enabling rules.
        /// </summary>
        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            wrapMenuItem.Checked = richTextBox.WordWrap;
            copyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
            selectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
            saveAsMenuItem.Enabled = (richTextBox.TextLength != 0);
        }

        private void faultsWrapMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Application.Update repaints the form first, so the area under a just-closed menu
                // is redrawn before the slower action runs.
                Application.Update();
                richTextBox.WordWrap = !richTextBox.WordWrap;
            }
            catch (System.Exception ex)
            {
                // The form is closed before the error is reported, so the failed window is gone
                // when the message appears.
                Close();
                scanner.MainForm.HandleException("Could not change wrap mode", ex);
            }
        }

        private void faultsCopyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (richTextBox.SelectionLength > 0)
                {
                    Application.Update();
                    richTextBox.Copy();
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the wrap and select-all handlers, a failed copy leaves the form open.
                scanner.MainForm.HandleException("Could not copy faults", ex);
            }
        }

        private void faultsSelectAllMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (richTextBox.TextLength > 0)
                {
                    Application.Update();
                    // Mono's SelectAll may select nothing (caret at the end, or all already selected)
                    richTextBox.Select(0, richTextBox.TextLength);
                }
            }
            catch (System.Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not select all faults", ex);
            }
        }

        private void faultsSaveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (richTextBox.TextLength > 0)
                {
                    Application.Update();

                    SaveFileDialog dlgFile = new SaveFileDialog();
                    dlgFile.Title = " Save Faults";
                    dlgFile.Filter = "Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                    // Filter indexes start at 1, so the rich text filter is preselected.
                    dlgFile.FilterIndex = 1;

                    // Any result other than Cancel goes on to write the file named in the dialog.
                    DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, dlgFile, ShowDialogOptions.Throw);
                    if (result == DialogResult.Cancel)
                    {
                        return;
                    }

                    // Returns the extension with its leading dot. For example, "faults.RTF" gives
                    // ".RTF", which Write compares without regard to case.
                    string fileType = Path.GetExtension(dlgFile.FileName);

                    // An existing file is written to a ".tmp" sibling and then swapped in with
                    // File.Replace, so a failed write leaves the old file intact.
                    if (File.Exists(dlgFile.FileName))
                    {
                        string tempName = dlgFile.FileName + ".tmp";
                        // FileMode.Create truncates an existing .tmp file of the same name.
                        // FileShare.Read lets other readers open it while it is being written.
                        FileStream fileStream = new FileStream(tempName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                        try
                        {
                            // The stream is disposed before File.Replace, so the temporary file is
                            // closed and flushed when it is swapped in.
                            using (fileStream)
                            {
                                Write(fileType, fileStream);
                            }
                            // A null backup name means no copy of the replaced file is kept.
                            File.Replace(tempName, dlgFile.FileName, null);
                        }
                        catch
                        {
                            // The temporary file is removed on any failure and the exception is
                            // rethrown to the outer handler.
                            File.Delete(tempName);
                            throw;
                        }
                    }
                    else
                    {
                        // CreateNew fails if a file with this name appeared after the existence
                        // check, rather than overwriting it.
                        FileStream fileStream = new FileStream(dlgFile.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
                        try
                        {
                            using (fileStream)
                            {
                                Write(fileType, fileStream);
                            }
                        }
                        catch
                        {
                            // A partly written new file is deleted so a failed save leaves nothing
                            // behind.
                            File.Delete(dlgFile.FileName);
                            throw;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                scanner.MainForm.HandleException("Could not save faults", ex);
            }
        }

        /// <summary>
        /// The format comes only from the chosen extension; any extension other than .rtf or .txt,
        /// including one picked under "All Files", is rejected with an exception before anything is
        /// written.
        /// </summary>
        void Write(string fileType, FileStream fileStream)
        {
            RichTextBoxStreamType streamType;
            if (String.Equals(fileType, ".rtf", StringComparison.OrdinalIgnoreCase))
            {
                streamType = RichTextBoxStreamType.RichText;
            }
            else if (String.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                streamType = RichTextBoxStreamType.PlainText;
            }
            else
            {
                throw new System.Exception(String.Format("Unsupported file type '{0}'", fileType));
            }

            // RichText keeps the black and green colouring of the lines; PlainText writes only the
            // characters.
            richTextBox.SaveFile(fileStream, streamType);
        }

        #endregion

        #region Windows Generated Code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Docked to fill the form, read-only, with URL detection off; its context menu is the one
        /// built below.
        /// </summary>
        private System.Windows.Forms.RichTextBox richTextBox;
        /// <summary>
        /// Kept hidden. Its Faults item has MergeAction Insert and MergeIndex 2, which place it
        /// when this strip is merged into another menu strip.
        /// </summary>
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem faultsMenuItem;
        private System.Windows.Forms.ToolStripMenuItem faultsWrapMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem3;
        private System.Windows.Forms.ToolStripMenuItem faultsCopyMenuItem;
        private System.Windows.Forms.ToolStripMenuItem faultsSelectAllMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem4;
        private System.Windows.Forms.ToolStripMenuItem faultsSaveAsMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenu;
        private System.Windows.Forms.ToolStripMenuItem wrapMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem2;
        private System.Windows.Forms.ToolStripMenuItem copyMenuItem;
        private System.Windows.Forms.ToolStripMenuItem selectAllMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem1;
        private System.Windows.Forms.ToolStripMenuItem saveAsMenuItem;

        /// <summary>
        /// Both menus use the same images and click handlers. Only the Faults items carry shortcut
        /// keys: Ctrl+W, Ctrl+C and Ctrl+S, with none for Select All.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.richTextBox = new System.Windows.Forms.RichTextBox();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.wrapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.faultsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.faultsWrapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.faultsCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.faultsSelectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.faultsSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenu.SuspendLayout();
            this.mainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBox
            // 
            this.richTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.richTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox.ContextMenuStrip = this.contextMenu;
            this.richTextBox.DetectUrls = false;
            this.richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox.Location = new System.Drawing.Point(0, 0);
            this.richTextBox.Name = "richTextBox";
            this.richTextBox.ReadOnly = true;
            this.richTextBox.Size = new System.Drawing.Size(490, 126);
            this.richTextBox.TabIndex = 2;
            this.richTextBox.Text = "";
            this.richTextBox.WordWrap = false;
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.wrapMenuItem,
            this.menuItem2,
            this.copyMenuItem,
            this.selectAllMenuItem,
            this.menuItem1,
            this.saveAsMenuItem});
            this.contextMenu.Name = "contextMenu";
            this.contextMenu.Size = new System.Drawing.Size(126, 104);
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            // 
            // wrapMenuItem
            // 
            this.wrapMenuItem.Image = global::MonoScan.Properties.Resources.Wrap;
            this.wrapMenuItem.Name = "wrapMenuItem";
            this.wrapMenuItem.Size = new System.Drawing.Size(125, 22);
            this.wrapMenuItem.Text = "Wrap";
            this.wrapMenuItem.Click += new System.EventHandler(this.faultsWrapMenuItem_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Name = "menuItem2";
            this.menuItem2.Size = new System.Drawing.Size(122, 6);
            // 
            // copyMenuItem
            // 
            this.copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.copyMenuItem.Name = "copyMenuItem";
            this.copyMenuItem.Size = new System.Drawing.Size(125, 22);
            this.copyMenuItem.Text = "Copy";
            this.copyMenuItem.Click += new System.EventHandler(this.faultsCopyMenuItem_Click);
            // 
            // selectAllMenuItem
            // 
            this.selectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
            this.selectAllMenuItem.Name = "selectAllMenuItem";
            this.selectAllMenuItem.Size = new System.Drawing.Size(125, 22);
            this.selectAllMenuItem.Text = "Select All";
            this.selectAllMenuItem.Click += new System.EventHandler(this.faultsSelectAllMenuItem_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Name = "menuItem1";
            this.menuItem1.Size = new System.Drawing.Size(122, 6);
            // 
            // saveAsMenuItem
            // 
            this.saveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.saveAsMenuItem.Name = "saveAsMenuItem";
            this.saveAsMenuItem.Size = new System.Drawing.Size(125, 22);
            this.saveAsMenuItem.Text = "Save As...";
            this.saveAsMenuItem.Click += new System.EventHandler(this.faultsSaveAsMenuItem_Click);
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.faultsMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.mainMenu.Size = new System.Drawing.Size(490, 24);
            this.mainMenu.TabIndex = 1;
            this.mainMenu.Visible = false;
            // 
            // faultsMenuItem
            // 
            this.faultsMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.faultsWrapMenuItem,
            this.menuItem3,
            this.faultsCopyMenuItem,
            this.faultsSelectAllMenuItem,
            this.menuItem4,
            this.faultsSaveAsMenuItem});
            this.faultsMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
            this.faultsMenuItem.MergeIndex = 2;
            this.faultsMenuItem.Name = "faultsMenuItem";
            this.faultsMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.faultsMenuItem.Size = new System.Drawing.Size(44, 20);
            this.faultsMenuItem.Text = "Faults";
            this.faultsMenuItem.DropDownClosed += new System.EventHandler(this.faultsMenuItem_DropDownClosed);
            this.faultsMenuItem.DropDownOpening += new System.EventHandler(this.faultsMenuItem_DropDownOpening);
            // 
            // faultsWrapMenuItem
            // 
            this.faultsWrapMenuItem.Image = global::MonoScan.Properties.Resources.Wrap;
            this.faultsWrapMenuItem.Name = "faultsWrapMenuItem";
            this.faultsWrapMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W)));
            this.faultsWrapMenuItem.Size = new System.Drawing.Size(172, 22);
            this.faultsWrapMenuItem.Text = "Wrap   ";
            this.faultsWrapMenuItem.Click += new System.EventHandler(this.faultsWrapMenuItem_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Name = "menuItem3";
            this.menuItem3.Size = new System.Drawing.Size(169, 6);
            // 
            // faultsCopyMenuItem
            // 
            this.faultsCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.faultsCopyMenuItem.Name = "faultsCopyMenuItem";
            this.faultsCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
            this.faultsCopyMenuItem.Size = new System.Drawing.Size(172, 22);
            this.faultsCopyMenuItem.Text = "Copy   ";
            this.faultsCopyMenuItem.Click += new System.EventHandler(this.faultsCopyMenuItem_Click);
            // 
            // faultsSelectAllMenuItem
            // 
            this.faultsSelectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
            this.faultsSelectAllMenuItem.Name = "faultsSelectAllMenuItem";
            this.faultsSelectAllMenuItem.Size = new System.Drawing.Size(172, 22);
            this.faultsSelectAllMenuItem.Text = "Select All";
            this.faultsSelectAllMenuItem.Click += new System.EventHandler(this.faultsSelectAllMenuItem_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Name = "menuItem4";
            this.menuItem4.Size = new System.Drawing.Size(169, 6);
            // 
            // faultsSaveAsMenuItem
            // 
            this.faultsSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.faultsSaveAsMenuItem.Name = "faultsSaveAsMenuItem";
            this.faultsSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.faultsSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
            this.faultsSaveAsMenuItem.Text = "Save As...   ";
            this.faultsSaveAsMenuItem.Click += new System.EventHandler(this.faultsSaveAsMenuItem_Click);
            // 
            // FaultsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(490, 126);
            this.Controls.Add(this.mainMenu);
            this.Controls.Add(this.richTextBox);
            this.MainMenuStrip = this.mainMenu;
            this.Name = "FaultsForm";
            this.Text = " Faults";
            this.contextMenu.ResumeLayout(false);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
