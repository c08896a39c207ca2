/*
 * Shows ECU identification in a read-only rich text box, with wrap, copy, select-all and save
 * offered through a hidden main menu and a context menu that share the same click handlers.
 * Execute fills the text after construction: over Vag2000 it reads the general identification,
 * otherwise it reads the description strings and labels them from the Description entries under
 * xmlNode. The menu opening handlers enable items from the text box state, and the click handlers
 * report failures through scanner.MainForm.HandleException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using IdentificationGeneral = MonoScan.MonoComm.Vag.Iso.IdentificationGeneral;
using Status = MonoScan.MonoComm.Status;
using VagDiag = MonoScan.MonoComm.Vag;
using VagIso = MonoScan.MonoComm.Vag.Iso;

namespace MonoScan.Scanners.Vag
{
	public class DescriptionsForm : ChildForm
	{
		/// <summary>
		/// Supplies the connection protocol and the main form used for dialogs and error reports;
		/// Execute and the handlers need it non-null.
		/// </summary>
		protected Scanner scanner;
		/// <summary>
		/// Parent of Description elements whose Code attribute matches the 1-based position of a
		/// description string.
		/// </summary>
		protected XmlNode xmlNode;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.RichTextBox richTextBox;
		private System.Windows.Forms.MenuStrip mainMenu;
		private System.Windows.Forms.ToolStripMenuItem descriptionsMenuItem;
		private System.Windows.Forms.ToolStripMenuItem descriptionsWrapMenuItem;
		private System.Windows.Forms.ToolStripSeparator menuItem3;
		private System.Windows.Forms.ToolStripMenuItem descriptionsCopyMenuItem;
		private System.Windows.Forms.ToolStripMenuItem descriptionsSelectAllMenuItem;
		private System.Windows.Forms.ToolStripSeparator menuItem4;
		private System.Windows.Forms.ToolStripMenuItem descriptionsSaveAsMenuItem;
		private System.Windows.Forms.ContextMenuStrip contextMenu;
		private System.Windows.Forms.ToolStripMenuItem wrapMenuItem;
		private System.Windows.Forms.ToolStripSeparator menuItem2;
		private System.Windows.Forms.ToolStripMenuItem copyMenuItem;
		private System.Windows.Forms.ToolStripMenuItem selectAllMenuItem;
		private System.Windows.Forms.ToolStripSeparator menuItem1;
		private System.Windows.Forms.ToolStripMenuItem saveAsMenuItem;

		public DescriptionsForm(Scanner scanner, XmlNode xmlNode)
		{
			// With a null scanner neither field is set, so the form only gets its controls.
			if (scanner == null)
			{
				InitializeComponent();
			}
			else
			{
				this.scanner = scanner;
				this.xmlNode = xmlNode;

				InitializeComponent();
			}
		}

		/// <summary>
		/// Both menus bind to the same click handlers; the main menu is invisible and merges its
		/// Descriptions item by insertion at index 2.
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
			this.descriptionsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.descriptionsWrapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem3 = new System.Windows.Forms.ToolStripSeparator();
			this.descriptionsCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.descriptionsSelectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
			this.descriptionsSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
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
			this.richTextBox.Size = new System.Drawing.Size(392, 128);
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
			this.wrapMenuItem.Click += new System.EventHandler(this.descriptionsWrapMenuItem_Click);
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
			this.copyMenuItem.Click += new System.EventHandler(this.descriptionsCopyMenuItem_Click);
			// 
			// selectAllMenuItem
			// 
			this.selectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
			this.selectAllMenuItem.Name = "selectAllMenuItem";
			this.selectAllMenuItem.Size = new System.Drawing.Size(125, 22);
			this.selectAllMenuItem.Text = "Select All";
			this.selectAllMenuItem.Click += new System.EventHandler(this.descriptionsSelectAllMenuItem_Click);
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
			this.saveAsMenuItem.Click += new System.EventHandler(this.descriptionsSaveAsMenuItem_Click);
			// 
			// mainMenu
			// 
			this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.descriptionsMenuItem});
			this.mainMenu.Location = new System.Drawing.Point(0, 0);
			this.mainMenu.Name = "mainMenu";
			this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
			this.mainMenu.Size = new System.Drawing.Size(392, 24);
			this.mainMenu.TabIndex = 1;
			this.mainMenu.Visible = false;
			// 
			// descriptionsMenuItem
			// 
			this.descriptionsMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.descriptionsWrapMenuItem,
            this.menuItem3,
            this.descriptionsCopyMenuItem,
            this.descriptionsSelectAllMenuItem,
            this.menuItem4,
            this.descriptionsSaveAsMenuItem});
			this.descriptionsMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.descriptionsMenuItem.MergeIndex = 2;
			this.descriptionsMenuItem.Name = "descriptionsMenuItem";
			this.descriptionsMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.descriptionsMenuItem.Size = new System.Drawing.Size(73, 20);
			this.descriptionsMenuItem.Text = "Descriptions";
			this.descriptionsMenuItem.DropDownClosed += new System.EventHandler(this.descriptionsMenuItem_DropDownClosed);
			this.descriptionsMenuItem.DropDownOpening += new System.EventHandler(this.descriptionsMenuItem_DropDownOpening);
			// 
			// descriptionsWrapMenuItem
			// 
			this.descriptionsWrapMenuItem.Image = global::MonoScan.Properties.Resources.Wrap;
			this.descriptionsWrapMenuItem.Name = "descriptionsWrapMenuItem";
			this.descriptionsWrapMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W)));
			this.descriptionsWrapMenuItem.Size = new System.Drawing.Size(172, 22);
			this.descriptionsWrapMenuItem.Text = "Wrap   ";
			this.descriptionsWrapMenuItem.Click += new System.EventHandler(this.descriptionsWrapMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Name = "menuItem3";
			this.menuItem3.Size = new System.Drawing.Size(169, 6);
			// 
			// descriptionsCopyMenuItem
			// 
			this.descriptionsCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
			this.descriptionsCopyMenuItem.Name = "descriptionsCopyMenuItem";
			this.descriptionsCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
			this.descriptionsCopyMenuItem.Size = new System.Drawing.Size(172, 22);
			this.descriptionsCopyMenuItem.Text = "Copy   ";
			this.descriptionsCopyMenuItem.Click += new System.EventHandler(this.descriptionsCopyMenuItem_Click);
			// 
			// descriptionsSelectAllMenuItem
			// 
			this.descriptionsSelectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
			this.descriptionsSelectAllMenuItem.Name = "descriptionsSelectAllMenuItem";
			this.descriptionsSelectAllMenuItem.Size = new System.Drawing.Size(172, 22);
			this.descriptionsSelectAllMenuItem.Text = "Select All";
			this.descriptionsSelectAllMenuItem.Click += new System.EventHandler(this.descriptionsSelectAllMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Name = "menuItem4";
			this.menuItem4.Size = new System.Drawing.Size(169, 6);
			// 
			// descriptionsSaveAsMenuItem
			// 
			this.descriptionsSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
			this.descriptionsSaveAsMenuItem.Name = "descriptionsSaveAsMenuItem";
			this.descriptionsSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.descriptionsSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
			this.descriptionsSaveAsMenuItem.Text = "Save As...   ";
			this.descriptionsSaveAsMenuItem.Click += new System.EventHandler(this.descriptionsSaveAsMenuItem_Click);
			// 
			// DescriptionsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 128);
			this.Controls.Add(this.mainMenu);
			this.Controls.Add(this.richTextBox);
			this.MainMenuStrip = this.mainMenu;
			this.Name = "DescriptionsForm";
			this.Text = " Descriptions";
			this.contextMenu.ResumeLayout(false);
			this.mainMenu.ResumeLayout(false);
			this.mainMenu.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}


		/// <summary>
		/// Appends to the box, so each call adds another copy; a failed read throws
		/// MonoComm.Exception before anything is appended.
		/// </summary>
		public void Execute()
		{
			_ = richTextBox.Handle; // Mono drops the formatting of text written before the handle exists
			// check protocol
			if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
			{
				// run vag2000 description
				IdentificationGeneral ident;

				Status status = VagIso.ReadEcuIdentificationGeneral(out ident);
				if (status != Status.Ok)
					throw new MonoComm.Exception(status);

				// add text
				richTextBox.SelectionColor = Color.DarkBlue;
				// The colour set just above applies to the text appended after it, so the part
				// number line is dark blue and what follows is black.
				richTextBox.AppendText("\r\n     Part No : ");
				richTextBox.AppendText(ident.partNumber.Trim());
				richTextBox.AppendText("\r\n");
				richTextBox.SelectionColor = Color.Black;

				richTextBox.AppendText("\r\n     Part Name : ");
				richTextBox.AppendText(ident.partName.Trim());
				richTextBox.AppendText("\r\n     Software Coding : ");
				// Zero-padded to a fixed width: a coding of 1234 shows as 001234, and the workshop
				// and importer codes pad to 5 and 3 digits.
				richTextBox.AppendText(ident.coding.ToString("D6"));
				richTextBox.AppendText("\r\n     Workshop Code : ");
				richTextBox.AppendText(ident.workshopCode.ToString("D5"));
				richTextBox.AppendText("\r\n     Importer Code : ");
				richTextBox.AppendText(ident.importerCode.ToString("D3"));
				richTextBox.AppendText("\r\n");
			}
			else
			{
				// run kwp2000 description
				String[] descriptions;

				Status status = VagDiag.GetDescriptions(out descriptions);
				if (status != Status.Ok)
					throw new MonoComm.Exception(status);

				// add text
				for (int index = 0; index < descriptions.Length; index++)
				{
					// create strings
					string description = descriptions[index];

					// Captions are looked up by 1-based position, e.g. the first string uses
					// Description[@Code=1]; without a caption a default name is used below.
					XmlNode node = Configuration.FindXmlNode(xmlNode, "Description[@Code={0}]", index + 1);
					string name = Configuration.FindXmlNodeAttribute(node, "Caption");

					// Tagged codes lose their four-character tag but are not trimmed, e.g.
					// "$SC:01234" shows as "01234" under "Software Coding" unless the XML gives a
					// caption.
					if (description.StartsWith("$SC:"))
					{
						description = description.Remove(0, 4);

						if (name == null)
							name = "Software Coding";
					}
					else if (description.StartsWith("$WC:"))
					{
						description = description.Remove(0, 4);

						if (name == null)
							name = "Workshop Code";
					}
					else
					{
						description = description.Trim();

						if (name == null)
							name = "Description " + (index + 1);
					}

					string line = "\r\n     " + name +  " : " + description;

					// append text
					if (index == 0)
					{
						// The first description is dark blue and followed by a blank line, like
						// the part number in the Vag2000 branch.
						this.richTextBox.SelectionColor = Color.DarkBlue;
						this.richTextBox.AppendText(line);
						this.richTextBox.SelectionColor = Color.Black;

						this.richTextBox.AppendText("\r\n");
					}
					else
					{
						this.richTextBox.AppendText(line);
					}
				}

				this.richTextBox.AppendText("\r\n");
			}

			// Moves the caret to the start with nothing selected.
			this.richTextBox.SelectionStart = 0;
			this.richTextBox.SelectionLength = 0;
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}


		// context menu functions
		private void descriptionsMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			// Items reflect the text box state while the menu is open: Copy needs a selection,
			// Select All and Save As need text.
			this.descriptionsWrapMenuItem.Checked = this.richTextBox.WordWrap;
			this.descriptionsCopyMenuItem.Enabled = this.richTextBox.SelectionLength != 0;
			this.descriptionsSelectAllMenuItem.Enabled = this.richTextBox.TextLength != 0;
			this.descriptionsSaveAsMenuItem.Enabled = this.richTextBox.TextLength != 0;
		}

		/// <summary>
		/// Re-enabling after close lets the shortcut keys of these items reach their handlers,
		/// which recheck the same conditions themselves.
		/// </summary>
		private void descriptionsMenuItem_DropDownClosed(object sender, EventArgs e)
		{
			this.descriptionsCopyMenuItem.Enabled = true;
			this.descriptionsSelectAllMenuItem.Enabled = true;
			this.descriptionsSaveAsMenuItem.Enabled = true;
		}


		private void contextMenu_Opening(object sender, EventArgs e)
		{
			this.wrapMenuItem.Checked = this.richTextBox.WordWrap;
			this.copyMenuItem.Enabled = this.richTextBox.SelectionLength != 0;
			this.selectAllMenuItem.Enabled = this.richTextBox.TextLength != 0;
			this.saveAsMenuItem.Enabled = this.richTextBox.TextLength != 0;
		}


		/// <summary>
		/// On failure the form is closed before the error is reported, as in Select All; Copy
		/// reports without closing.
		/// </summary>
		private void descriptionsWrapMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				Application.Update();

				// toggle wrap
				this.richTextBox.WordWrap = !this.richTextBox.WordWrap;
			}
			catch (System.Exception exception)
			{
				this.Close();
				scanner.MainForm.HandleException("Could not change wrap mode", exception);
			}
		}

		private void descriptionsCopyMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (richTextBox.SelectionLength != 0)
				{
					Application.Update();

					// copy
					richTextBox.Copy();
				}
			}
			catch (System.Exception exception)
			{
				scanner.MainForm.HandleException("Could not copy descriptions", exception);
			}
		}

		private void descriptionsSelectAllMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (richTextBox.TextLength != 0)
				{
					Application.Update();

					// select all
					// Mono's SelectAll may select nothing (caret at the end, or all already selected)
					richTextBox.Select(0, richTextBox.TextLength);
				}
			}
			catch (System.Exception exception)
			{
				this.Close();
				scanner.MainForm.HandleException("Could not select all descriptions", exception);
			}
		}

		private void descriptionsSaveAsMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (richTextBox.TextLength != 0)
				{
					Application.Update();

					// create dialog
					SaveFileDialog saveFileDialog = new SaveFileDialog();
						
					saveFileDialog.Title = " Save Descriptions";
					saveFileDialog.Filter = "Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
					saveFileDialog.FilterIndex = 1;

					// show dialog
					DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog, ShowDialogOptions.Throw);
					if (result == DialogResult.Cancel)
						return;

					// file extension
					string fileType = Path.GetExtension(saveFileDialog.FileName);

					// check if file exists			
					if (File.Exists(saveFileDialog.FileName))
					{
						// replace file
						string tempName = saveFileDialog.FileName + ".tmp";

						// For an existing file the text goes to a temporary file first, so the
						// existing file is untouched if Write fails; File.Replace then swaps it in
						// without a backup. The stream is opened before the try, so a failure to
						// create it deletes nothing.
						FileStream fileStream = new FileStream(tempName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
						try
						{
							using (fileStream)
							{
								Write(fileType, fileStream);
							}

							File.Replace(tempName, saveFileDialog.FileName, null);
						}
						catch
						{
							// Removes the partial temporary file, then rethrows to the outer
							// handler for reporting.
							File.Delete(tempName);

							throw;
						}
					}
					else
					{
						// create file
						FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
						// CreateNew above fails if the file appeared after the existence check,
						// and since that happens before this try, such a file is not deleted.
						try
						{
							using (fileStream)
							{
								Write(fileType, fileStream);
							}
						}
						catch
						{
							// A failed write removes the partly written new file before
							// rethrowing.
							File.Delete(saveFileDialog.FileName);

							throw;
						}
					}
				}
			}
			catch (System.Exception exception)
			{
				scanner.MainForm.HandleException("Could not save descriptions", exception);
			}
		}

		/// <summary>
		/// Picks the format from the extension, ignoring case: "notes.TXT" saves as plain text,
		/// while any other extension, such as one chosen under All Files, throws, and the caller
		/// then deletes the file.
		/// </summary>
		private void Write(string fileType, FileStream fileStream)
		{
			RichTextBoxStreamType streamType;

			// check file type
			if (string.Equals(fileType, ".rtf", StringComparison.OrdinalIgnoreCase))
				streamType = RichTextBoxStreamType.RichText;
			else if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
				streamType = RichTextBoxStreamType.PlainText;
			else
				throw new System.Exception(string.Format("Unsupported file type '{0}'", fileType));

			// save file
			this.richTextBox.SaveFile(fileStream, streamType);
		}
	}
}
