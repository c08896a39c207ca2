/*
 * Reads the vehicle's fault codes through MonoComm and prints them, colored, into a read-only rich
 * text box, which the user can then wrap, copy, select and save. Execute takes one of two paths:
 * on the Vag2000 protocol it reads ISO fault codes plus freeze-frame zones for each fault,
 * otherwise it reads faults with GetFaults. Descriptions come first from the fault's XML element,
 * then from Configuration lookups, and finally from the raw number. A hidden Faults menu, merged
 * into the parent's menu, and the text box's context menu share the same click handlers. Saving
 * writes RTF or plain text according to the file extension.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Child window that holds one fault report; Execute must run after construction to fill it.
	/// </summary>
	public class FaultsForm : ChildForm
	{
		#region Damn Designer

		/// <summary>
		/// Supplies MainForm, which gives the connection protocol, the root XML node for zone
		/// types, the file dialog and exception reporting.
		/// </summary>
		protected Scanner scanner;
		/// <summary>
		/// Parent element searched for Fault elements by their Code attribute; a null result from
		/// that search leads to the Configuration fallbacks.
		/// </summary>
		protected XmlNode xmlNode;

		private System.ComponentModel.IContainer components;

		private RichTextBox richTextBox;
		private MenuStrip mainMenu;
		private ToolStripMenuItem faultsMenuItem;
		private ToolStripMenuItem faultsWrapMenuItem;
		private ToolStripSeparator menuItem3;
		private ToolStripMenuItem faultsCopyMenuItem;
		private ToolStripMenuItem faultsSelectAllMenuItem;
		private ToolStripSeparator menuItem4;
		private ToolStripMenuItem faultsSaveAsMenuItem;
		private ContextMenuStrip contextMenu;
		private ToolStripMenuItem wrapMenuItem;
		private ToolStripSeparator menuItem2;
		private ToolStripMenuItem copyMenuItem;
		private ToolStripMenuItem selectAllMenuItem;
		private ToolStripSeparator menuItem1;
		private ToolStripMenuItem saveAsMenuItem;

		/// <summary>
		/// A null scanner only builds the controls and leaves both fields unset; Execute and the
		/// error handlers dereference scanner, so they need the non-null path.
		/// </summary>
		public FaultsForm(Scanner scanner, XmlNode xmlNode)
		{
			if (scanner == null)
			{
				InitializeComponent();
				return;
			}
			this.scanner = scanner;
			this.xmlNode = xmlNode;
			InitializeComponent();
		}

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
			this.richTextBox.Size = new System.Drawing.Size(492, 128);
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
			this.mainMenu.Size = new System.Drawing.Size(492, 24);
			this.mainMenu.TabIndex = 3;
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
			this.faultsWrapMenuItem.ShortcutKeys = ((Keys)((Keys.W | Keys.Control)));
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
			this.faultsCopyMenuItem.ShortcutKeys = ((Keys)((Keys.C | Keys.Control)));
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
			this.faultsSaveAsMenuItem.ShortcutKeys = ((Keys)((Keys.S | Keys.Control)));
			this.faultsSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
			this.faultsSaveAsMenuItem.Text = "Save As...   ";
			this.faultsSaveAsMenuItem.Click += new System.EventHandler(this.faultsSaveAsMenuItem_Click);
			// 
			// FaultsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(492, 128);
			this.Controls.Add(this.richTextBox);
			this.Controls.Add(this.mainMenu);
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

		/// <summary>
		/// Appends the whole report to the text box and throws MonoComm.Exception when a required
		/// read does not return Success.
		/// </summary>
		public void Execute()
		{
			MonoComm.Vag.Iso.Dtc[] isoDtcs;
			MonoComm.Status status;
			int isoDtcsIndex;
			MonoComm.Vag.Iso.Dtc isoDtc;
			string faultDescription;
			XmlNode xmlFaultNode;
			string subFaultDescription;
			MonoComm.Vag.Zone[] isoZones;
			XmlNode xmlZonesNode, xmlZoneTypesNode;
			int isoZonesIndex;
			XmlNode xmlZoneNode;
			string zoneCaption;
			MonoComm.Vag.Zone isoZone;
			string zoneText;
			byte high, low;
			XmlNode xmlZoneTypeNode;
			string zoneTypeScale;
			int scaleValue;
			string zoneTypeUnit;
			MonoComm.Vag.Fault[] earlyFaults;
			MonoComm.Status earlyResult;
			MonoComm.Vag.Fault earlyFault;
			int earlyFaultsIndex;
			XmlNode xmlSubfaultNode;

			// Reading Handle creates the native control before any text is appended.
			_ = richTextBox.Handle; // Mono drops the formatting of text written before the handle exists
			if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
			{
				status = MonoComm.Vag.Iso.ReadDtcByStatusExtended(MonoComm.Vag.Iso.DtcStatus.TestFailed, MonoComm.Vag.Iso.DtcGroupCode.EmissionsRelated, out isoDtcs);
				// An error-level status from the emissions-only request triggers a retry over all
				// groups; the retry's status then decides whether to throw.
				if (status >= MonoComm.Status.Error)
				{
					status = MonoComm.Vag.Iso.ReadDtcByStatusExtended(MonoComm.Vag.Iso.DtcStatus.TestFailed, MonoComm.Vag.Iso.DtcGroupCode.AllGroups, out isoDtcs);
				}
				if (status != MonoComm.Status.Success)
				{
					throw new MonoComm.Exception(status);
				}
				if (isoDtcs.Length > 0)
				{
					richTextBox.SelectionColor = Color.Black;
					richTextBox.AppendText("\r\n     Faults count : " + isoDtcs.Length + "\r\n");
					for (isoDtcsIndex = 0; isoDtcsIndex < isoDtcs.Length; isoDtcsIndex++)
					{
						isoDtc = isoDtcs[isoDtcsIndex];
						// The code is formatted into the XPath predicate, e.g. code 1234 searches
						// Fault[@Code="1234"].
						xmlFaultNode = Configuration.FindXmlNode(xmlNode, "Fault[@Code=\"{0}\"]", isoDtc.Code);
						if (xmlFaultNode != null)
						{
							faultDescription = Configuration.FindXmlNodeAttribute(xmlFaultNode, "Description");
						}
						else
						{
							faultDescription = Configuration.GetFaultDescription(isoDtc.Code);
						}
						if (faultDescription == null)
						{
							faultDescription = isoDtc.Code.ToString();
						}
						// ISO sub-codes are offset into the shared sub-fault table, e.g. SubCode 3
						// looks up entry 131; the early path uses the raw sub-code.
						subFaultDescription = Configuration.GetSubFaultDescription((byte)(128 + isoDtc.SubCode));
						if (subFaultDescription == null)
						{
							subFaultDescription = isoDtc.SubCode.ToString();
						}
						// Sporadic faults print in black, active faults in red.
						if (isoDtc.Sporadic)
						{
							richTextBox.SelectionColor = Color.Black;
							richTextBox.AppendText("\r\n     Sporadic fault : " + faultDescription + " / " + subFaultDescription);
						}
						else
						{
							richTextBox.SelectionColor = Color.Red;
							richTextBox.AppendText("\r\n     Fault : " + faultDescription + " / " + subFaultDescription);
						}
						// An error-level or worse freeze-frame status leaves the fault without
						// zone lines; a non-success status below Error throws.
						status = MonoComm.Vag.Iso.ReadFreezeFrameDataByDtc(isoDtc.Code, out isoZones);
						if (status == MonoComm.Status.Success)
						{
							xmlZonesNode = Configuration.FindXmlNode(xmlFaultNode, "Zones");
							xmlZoneTypesNode = Configuration.GetXmlNode(scanner.MainForm.XmlNode, "Vag/ZoneTypes");
							for (isoZonesIndex = 0; isoZonesIndex < isoZones.Length; isoZonesIndex++)
							{
								// Zones are matched by their 1-based position, e.g. the third zone
								// looks for Zone[@Code="3"] and otherwise is captioned "Zone 3".
								xmlZoneNode = Configuration.FindXmlNode(xmlZonesNode, "Zone[@Code=\"{0}\"]", isoZonesIndex + 1);
								zoneCaption = Configuration.FindXmlNodeAttribute(xmlZoneNode, "Caption");
								if (zoneCaption == null)
								{
									zoneCaption = "Zone " + (isoZonesIndex + 1);
								}
								isoZone = isoZones[isoZonesIndex];
								// Decoding precedence: a ready string, type 0x10 as status text,
								// type 0x25 as a string-table entry, any other nonzero type
								// through its ZoneTypes entry, and type 0 as "NA".
								if (isoZone.String != null)
								{
									zoneText = isoZone.String;
								}
								else if (isoZone.Type == 0x10)
								{
									// Splits the value into its two bytes, e.g. 0x1234 gives high
									// 0x12 and low 0x34.
									high = (byte)(isoZone.Int >> 8);
									low = (byte)isoZone.Int;
									zoneText = Configuration.GetValueStatusText(8, high, low);
								}
								else if (isoZone.Type == 0x25)
								{
									zoneText = Configuration.GetZoneStringText((ushort)isoZone.Int);
									if (zoneText == null)
									{
										zoneText = "String " + isoZone.Int.ToString();
									}
								}
								else if (isoZone.Type != 0)
								{
									xmlZoneTypeNode = Configuration.FindXmlNode(xmlZoneTypesNode, "ZoneType[@Code=\"{0}\"]", isoZone.Type);
									zoneTypeScale = Configuration.FindXmlNodeAttribute(xmlZoneTypeNode, "Scale");
									if (zoneTypeScale != null)
									{
										// A non-numeric Scale attribute makes int.Parse throw,
										// which ends Execute.
										scaleValue = int.Parse(zoneTypeScale);
										zoneText = Configuration.GetValueNumericText(scaleValue, isoZone.Int);
									}
									else
									{
										zoneText = isoZone.Int.ToString();
									}
									zoneTypeUnit = Configuration.FindXmlNodeAttribute(xmlZoneTypeNode, "Unit");
									if (zoneTypeUnit != null)
									{
										zoneText += " " + zoneTypeUnit;
									}
								}
								else
								{
									zoneText = "NA";
								}
								richTextBox.AppendText("\r\n     " + zoneCaption + " : " + zoneText);
							}
						}
						else if (status < MonoComm.Status.Error)
						{
							throw new MonoComm.Exception(status);
						}
						richTextBox.AppendText("\r\n");
					}
				}
				else
				{
					richTextBox.SelectionColor = Color.DarkGreen;
					richTextBox.AppendText("\r\n     No faults\r\n");
				}
			}
			else
			{
				// Older protocols return faults with their sub-codes in one call.
				earlyResult = MonoComm.Vag.GetFaults(out earlyFaults);
				if (earlyResult != MonoComm.Status.Success)
				{
					throw new MonoComm.Exception(earlyResult);
				}
				if (earlyFaults.Length > 0)
				{
					earlyFault = earlyFaults[0];
					// A single fault with code 0xFFFF and sub-code 8 is reported as no faults, the
					// same as an empty list.
					if (earlyFaults.Length != 1 || earlyFault.Code != 0xFFFF || earlyFault.SubCode != 8)
					{
						richTextBox.SelectionColor = Color.Black;
						richTextBox.AppendText("\r\n     Faults count : " + earlyFaults.Length + "\r\n");
						for (earlyFaultsIndex = 0; earlyFaultsIndex < earlyFaults.Length; earlyFaultsIndex++)
						{
							earlyFault = earlyFaults[earlyFaultsIndex];
							xmlFaultNode = Configuration.FindXmlNode(xmlNode, "Fault[@Code=\"{0}\"]", earlyFault.Code);
							if (xmlFaultNode != null)
							{
								faultDescription = Configuration.FindXmlNodeAttribute(xmlFaultNode, "Description");
							}
							else
							{
								faultDescription = Configuration.GetFaultDescription(earlyFault.Code);
							}
							if (faultDescription == null)
							{
								faultDescription = earlyFault.Code.ToString();
							}
							// The sub-fault is looked up first under this fault's own SubFaults
							// element and only then in the shared table.
							xmlSubfaultNode = Configuration.FindXmlNode(xmlFaultNode, "SubFaults/SubFault[@Code=\"{0}\"]", earlyFault.SubCode);
							if (xmlSubfaultNode != null)
							{
								subFaultDescription = Configuration.FindXmlNodeAttribute(xmlSubfaultNode, "Description");
							}
							else
							{
								subFaultDescription = Configuration.GetSubFaultDescription(earlyFault.SubCode);
							}
							if (subFaultDescription == null)
							{
								subFaultDescription = earlyFault.SubCode.ToString();
							}
							if (earlyFault.Sporadic)
							{
								richTextBox.SelectionColor = Color.Black;
								richTextBox.AppendText("\r\n     Sporadic fault : " + faultDescription + " / " + subFaultDescription);
							}
							else
							{
								richTextBox.SelectionColor = Color.Red;
								richTextBox.AppendText("\r\n     Fault : " + faultDescription + " / " + subFaultDescription);
							}
							richTextBox.AppendText("\r\n");
						}
					}
					else
					{
						richTextBox.SelectionColor = Color.DarkGreen;
						richTextBox.AppendText("\r\n     No faults\r\n");
					}
				}
				else
				{
					richTextBox.SelectionColor = Color.DarkGreen;
					richTextBox.AppendText("\r\n     No faults\r\n");
				}
			}
			// Leaves the caret at the top with nothing selected, so the report opens scrolled to
			// its start.
			richTextBox.SelectionStart = 0;
			richTextBox.SelectionLength = 0;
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

		/// <summary>
		/// Refreshes the Faults menu items from the text box state each time it drops down: Copy
		/// needs a selection, Select All and Save As need text.
		/// </summary>
		private void faultsMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			faultsWrapMenuItem.Checked = richTextBox.WordWrap;
			faultsCopyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
			faultsSelectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
			faultsSaveAsMenuItem.Enabled = (richTextBox.TextLength != 0);
		}

		/// <summary>
		/// Re-enables the items after the menu closes so their shortcut keys keep working; the
		/// click handlers check the same conditions themselves.
		/// </summary>
		private void faultsMenuItem_DropDownClosed(object sender, EventArgs e)
		{
			faultsCopyMenuItem.Enabled = true;
			faultsSelectAllMenuItem.Enabled = true;
			faultsSaveAsMenuItem.Enabled = true;
		}

		/// <summary>
		/// Same state refresh as the Faults menu, applied to the context-menu items.
		/// </summary>
		private void contextMenu_Opening(object sender, EventArgs e)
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
				// Processes pending repaints before the action runs.
				Application.Update();
				richTextBox.WordWrap = !richTextBox.WordWrap;
			}
			catch (System.Exception exception)
			{
				// On failure the form closes before the error is reported.
				Close();
				scanner.MainForm.HandleException("Could not change wrap mode", exception);
			}
		}

		/// <summary>
		/// Unlike the other handlers, a copy failure reports the error without closing the form.
		/// </summary>
		private void faultsCopyMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (richTextBox.SelectionLength != 0)
				{
					Application.Update();
					richTextBox.Copy();
				}
			}
			catch (System.Exception exception)
			{
				scanner.MainForm.HandleException("Could not copy faults", exception);
			}
		}

		private void faultsSelectAllMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (richTextBox.TextLength != 0)
				{
					Application.Update();
					// Mono's SelectAll may select nothing (caret at the end, or all already selected)
					richTextBox.Select(0, richTextBox.TextLength);
				}
			}
			catch (System.Exception exception)
			{
				Close();
				scanner.MainForm.HandleException("Could not select all faults", exception);
			}
		}

		private void faultsSaveAsMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (richTextBox.TextLength != 0)
				{
					string fileTempPath;
					Application.Update();
					SaveFileDialog fileDialog = new SaveFileDialog();
					fileDialog.Title = " Save Faults";
					fileDialog.Filter = "Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
					fileDialog.FilterIndex = 1;
					// Cancel returns without touching any file; other dialog failures throw into
					// the outer catch.
					DialogResult fileResult = scanner.MainForm.ShowDialogFile(scanner.MainForm, fileDialog, ShowDialogOptions.Throw);
					if (fileResult == DialogResult.Cancel)
					{
						return;
					}
					// The extension keeps its dot and case, e.g. "faults.RTF" gives ".RTF", which
					// Write matches case-insensitively.
					string fileType = Path.GetExtension(fileDialog.FileName);
					if (File.Exists(fileDialog.FileName))
					{
						// The existing file is left untouched until the new content is complete.
						// The data is written to the file name plus .tmp and swapped in with
						// File.Replace.
						fileTempPath = fileDialog.FileName + ".tmp";
						FileStream fileStream = new FileStream(fileTempPath, FileMode.Create, FileAccess.Write, FileShare.Read, 0x1000);
						try
						{
							using (fileStream)
							{
								Write(fileType, fileStream);
							}
							// The temp file replaces the target without a backup copy, so the old
							// content is lost once this succeeds.
							File.Replace(fileTempPath, fileDialog.FileName, null);
						}
						catch
						{
							// Any failure while writing or replacing removes the temp file and
							// rethrows to the outer handler.
							File.Delete(fileTempPath);
							throw;
						}
					}
					else
					{

						// CreateNew throws if a file with this name has appeared since the
						// existence check; that exception is thrown outside the inner try, so
						// nothing is deleted.
						FileStream fileStream = new FileStream(fileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 0x1000);
						try
						{
							using (fileStream)
							{
								Write(fileType, fileStream);
							}
						}
						catch
						{
							// Removes the partially written new file before rethrowing.
							File.Delete(fileDialog.FileName);
							throw;
						}
					}
				}
			}
			catch (System.Exception exception)
			{
				scanner.MainForm.HandleException("Could not save faults", exception);
			}
		}

		/// <summary>
		/// Picks the stream format from the extension and saves the whole text box into the stream.
		/// Any other extension throws before anything is written, e.g. "faults.log" fails, and the
		/// caller deletes the empty file it created.
		/// </summary>
		private void Write(string fileType, FileStream fileStream)
		{

			RichTextBoxStreamType richTextBoxStreamType;
			if (string.Equals(fileType, ".rtf", StringComparison.OrdinalIgnoreCase))
			{
				richTextBoxStreamType = RichTextBoxStreamType.RichText;
			}
			else if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
			{
				richTextBoxStreamType = RichTextBoxStreamType.PlainText;
			}
			else
			{
				throw new System.Exception("Unsupported file type '" + fileType + "'");
			}
			richTextBox.SaveFile(fileStream, richTextBoxStreamType);
		}
	}
}
