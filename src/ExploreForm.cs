/*
 * Explores a vehicle's control units one at a time and collects the results both as text and as an
 * XML configuration fragment. A click on the explore button reads the System entries from the
 * configuration node and the port, protocol, start type and baud rates from the main form, then
 * starts the idle timer. Each tick probes one system with the explorer for the selected protocol,
 * which appends a line to the text box and files the system under either the Systems node or the
 * Other node. When the list runs out or the user cancels, the run is wrapped up, started is
 * cleared, finished is set and Finished is raised. After that the results can be copied, or saved
 * as RTF, as plain text or merged into a MonoScan XML configuration file, through shared instance
 * fields that the start handler must set before the first tick.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

#endregion

namespace MonoScan
{
	/// <summary>
	/// Child form that holds a single exploration run; it cannot start a second one, because the
	/// explore button is disabled once a run finishes or is canceled.
	/// </summary>
	public class ExploreForm : ChildForm
	{
		#region Construction and destruction

		/// <summary>
		/// xmlNode is the configuration node whose System descendants are explored.
		/// </summary>
		public ExploreForm(MainForm mainForm, XmlNode xmlNode)
		{
			// With a null main form only the controls are built; mainForm, xmlNode and the run
			// state keep their default values.
			if(mainForm == null)
			{
				InitializeComponent();
				return;
			}
			this.mainForm = mainForm;
			this.xmlNode = xmlNode;

			InitializeComponent();

			actionLabel.Text = "MonoScan is going to explore the vehicle. This can take several minutes to complete.";
			exploreButton.Text = "Explore";
			// Keeps the client area at least as wide as the explore button and as tall as the top
			// of the text box, so the whole tool panel stays visible. With the designer sizes that
			// is 85 by 92 client pixels, plus the borders added by SizeFromClientSize.
			this.MinimumSize = this.SizeFromClientSize(new System.Drawing.Size(exploreButton.Width, richTextBox.Top));

			// A new form has neither started nor finished a run; Dispose and the menu handlers
			// read these flags.
			finished = false;
			started = false;
		}

		#region Windows Forms Designer generated code

		/// <summary>
		/// Builds a tool panel with progress bar, action label, a two-pixel-high disabled check box
		/// and the explore button, above a read-only, non-wrapping text box. It also builds a
		/// context menu and a hidden menu strip whose Explore item is inserted at merge index 1 of
		/// the menu it merges into; both menus share the same click handlers.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.toolPanel = new MonoScan.ToolPanel();
			this.actionLabel = new System.Windows.Forms.Label();
			this.checkBox = new System.Windows.Forms.CheckBox();
			this.exploreButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.richTextBox = new System.Windows.Forms.RichTextBox();
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.wrapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem3 = new System.Windows.Forms.ToolStripSeparator();
			this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.selectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mainMenu = new System.Windows.Forms.MenuStrip();
			this.exploreMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exploreWrapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.exploreCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exploreSelectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
			this.exploreSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exploreSaveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.idleTimer = new MonoScan.IdleTimer(this.components);
			this.toolPanel.SuspendLayout();
			this.contextMenu.SuspendLayout();
			this.mainMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolPanel
			// 
			this.toolPanel.Controls.Add(this.actionLabel);
			this.toolPanel.Controls.Add(this.checkBox);
			this.toolPanel.Controls.Add(this.exploreButton);
			this.toolPanel.Controls.Add(this.progressBar);
			this.toolPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.toolPanel.Location = new System.Drawing.Point(0, 0);
			this.toolPanel.Name = "toolPanel";
			this.toolPanel.Size = new System.Drawing.Size(592, 92);
			this.toolPanel.TabIndex = 0;
			// 
			// actionLabel
			// 
			this.actionLabel.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.actionLabel.Location = new System.Drawing.Point(2, 30);
			this.actionLabel.Name = "actionLabel";
			this.actionLabel.Size = new System.Drawing.Size(587, 14); // Mono draws no line of this font in 13 pixels
			this.actionLabel.TabIndex = 1;
			// 
			// checkBox
			// 
			this.checkBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.checkBox.Appearance = System.Windows.Forms.Appearance.Button;
			this.checkBox.Checked = true;
			this.checkBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBox.Enabled = false;
			this.checkBox.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.checkBox.Location = new System.Drawing.Point(5, 49);
			this.checkBox.Name = "checkBox";
			this.checkBox.Size = new System.Drawing.Size(583, 2);
			this.checkBox.TabIndex = 2;
			this.checkBox.TabStop = false;
			// 
			// exploreButton
			// 
			this.exploreButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.exploreButton.Location = new System.Drawing.Point(254, 60);
			this.exploreButton.Name = "exploreButton";
			this.exploreButton.Size = new System.Drawing.Size(85, 23);
			this.exploreButton.TabIndex = 3;
			this.exploreButton.Text = "Explore";
			this.exploreButton.UseVisualStyleBackColor = true;
			this.exploreButton.Click += new System.EventHandler(this.exploreButton_Click);
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.ForeColor = System.Drawing.Color.RoyalBlue;
			this.progressBar.Location = new System.Drawing.Point(5, 6);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(583, 19);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 0;
			// 
			// richTextBox
			// 
			this.richTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.richTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.richTextBox.ContextMenuStrip = this.contextMenu;
			this.richTextBox.DetectUrls = false;
			this.richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.richTextBox.Location = new System.Drawing.Point(0, 92);
			this.richTextBox.Name = "richTextBox";
			this.richTextBox.ReadOnly = true;
			this.richTextBox.Size = new System.Drawing.Size(592, 161);
			this.richTextBox.TabIndex = 1;
			this.richTextBox.Text = "";
			this.richTextBox.WordWrap = false;
			// 
			// contextMenu
			// 
			this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.wrapMenuItem,
            this.menuItem3,
            this.copyMenuItem,
            this.selectAllMenuItem,
            this.menuItem1,
            this.saveAsMenuItem,
            this.saveMenuItem});
			this.contextMenu.Name = "contextMenu";
			this.contextMenu.Size = new System.Drawing.Size(137, 126);
			this.contextMenu.Opening += new CancelEventHandler(this.contextMenu_Opening);
			// 
			// wrapMenuItem
			// 
			this.wrapMenuItem.Image = global::MonoScan.Properties.Resources.Wrap;
			this.wrapMenuItem.Name = "wrapMenuItem";
			this.wrapMenuItem.Size = new System.Drawing.Size(136, 22);
			this.wrapMenuItem.Text = "Wrap";
			this.wrapMenuItem.Click += new System.EventHandler(this.wrapMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Name = "menuItem3";
			this.menuItem3.Size = new System.Drawing.Size(133, 6);
			// 
			// copyMenuItem
			// 
			this.copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
			this.copyMenuItem.Name = "copyMenuItem";
			this.copyMenuItem.Size = new System.Drawing.Size(136, 22);
			this.copyMenuItem.Text = "Copy";
			this.copyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
			// 
			// selectAllMenuItem
			// 
			this.selectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
			this.selectAllMenuItem.Name = "selectAllMenuItem";
			this.selectAllMenuItem.Size = new System.Drawing.Size(136, 22);
			this.selectAllMenuItem.Text = "Select All";
			this.selectAllMenuItem.Click += new System.EventHandler(this.selectAllMenuItem_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Name = "menuItem1";
			this.menuItem1.Size = new System.Drawing.Size(133, 6);
			// 
			// saveAsMenuItem
			// 
			this.saveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
			this.saveAsMenuItem.Name = "saveAsMenuItem";
			this.saveAsMenuItem.Size = new System.Drawing.Size(136, 22);
			this.saveAsMenuItem.Text = "Save As...";
			this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
			// 
			// saveMenuItem
			// 
			this.saveMenuItem.Image = global::MonoScan.Properties.Resources.Save;
			this.saveMenuItem.Name = "saveMenuItem";
			this.saveMenuItem.Size = new System.Drawing.Size(136, 22);
			this.saveMenuItem.Text = "Save";
			this.saveMenuItem.Click += new System.EventHandler(this.saveMenuItem_Click);
			// 
			// mainMenu
			// 
			this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exploreMenuItem});
			this.mainMenu.Location = new System.Drawing.Point(0, 0);
			this.mainMenu.Name = "mainMenu";
			this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
			this.mainMenu.Size = new System.Drawing.Size(592, 24);
			this.mainMenu.TabIndex = 5;
			this.mainMenu.Visible = false;
			// 
			// exploreMenuItem
			// 
			this.exploreMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exploreWrapMenuItem,
            this.menuItem2,
            this.exploreCopyMenuItem,
            this.exploreSelectAllMenuItem,
            this.menuItem4,
            this.exploreSaveAsMenuItem,
            this.exploreSaveMenuItem});
			this.exploreMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.exploreMenuItem.MergeIndex = 1;
			this.exploreMenuItem.Name = "exploreMenuItem";
			this.exploreMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.exploreMenuItem.Size = new System.Drawing.Size(51, 20);
			this.exploreMenuItem.Text = "Explore";
			this.exploreMenuItem.DropDownOpening += new System.EventHandler(this.exploreMenuItem_DropDownOpening);
			this.exploreMenuItem.DropDownClosed += new System.EventHandler(this.exploreMenuItem_DropDownClosed);
			// 
			// exploreWrapMenuItem
			// 
			this.exploreWrapMenuItem.Image = global::MonoScan.Properties.Resources.Wrap;
			this.exploreWrapMenuItem.Name = "exploreWrapMenuItem";
			this.exploreWrapMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys) ((System.Windows.Forms.Keys.W | System.Windows.Forms.Keys.Control)));
			this.exploreWrapMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exploreWrapMenuItem.Text = "Wrap   ";
			this.exploreWrapMenuItem.Click += new System.EventHandler(this.wrapMenuItem_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Name = "menuItem2";
			this.menuItem2.Size = new System.Drawing.Size(180, 6);
			// 
			// exploreCopyMenuItem
			// 
			this.exploreCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
			this.exploreCopyMenuItem.Name = "exploreCopyMenuItem";
			this.exploreCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys) ((System.Windows.Forms.Keys.C | System.Windows.Forms.Keys.Control)));
			this.exploreCopyMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exploreCopyMenuItem.Text = "Copy   ";
			this.exploreCopyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
			// 
			// exploreSelectAllMenuItem
			// 
			this.exploreSelectAllMenuItem.Image = global::MonoScan.Properties.Resources.Select;
			this.exploreSelectAllMenuItem.Name = "exploreSelectAllMenuItem";
			this.exploreSelectAllMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exploreSelectAllMenuItem.Text = "Select All";
			this.exploreSelectAllMenuItem.Click += new System.EventHandler(this.selectAllMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Name = "menuItem4";
			this.menuItem4.Size = new System.Drawing.Size(180, 6);
			// 
			// exploreSaveAsMenuItem
			// 
			this.exploreSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
			this.exploreSaveAsMenuItem.Name = "exploreSaveAsMenuItem";
			this.exploreSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys) ((System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control)));
			this.exploreSaveAsMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exploreSaveAsMenuItem.Text = "Save As...   ";
			this.exploreSaveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
			// 
			// exploreSaveMenuItem
			// 
			this.exploreSaveMenuItem.Image = global::MonoScan.Properties.Resources.Save;
			this.exploreSaveMenuItem.Name = "exploreSaveMenuItem";
			this.exploreSaveMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exploreSaveMenuItem.Text = "Save";
			this.exploreSaveMenuItem.Click += new System.EventHandler(this.saveMenuItem_Click);
			// 
			// idleTimer
			// 
			this.idleTimer.Tick += new System.EventHandler(this.idleTimer_Tick);
			// 
			// ExploreForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(592, 253);
			this.ContextMenuStrip = this.contextMenu;
			this.Controls.Add(this.richTextBox);
			this.Controls.Add(this.toolPanel);
			this.Controls.Add(this.mainMenu);
			this.MainMenuStrip = this.mainMenu;
			this.Name = "ExploreForm";
			this.Text = " Explore";
			this.toolPanel.ResumeLayout(false);
			this.contextMenu.ResumeLayout(false);
			this.mainMenu.ResumeLayout(false);
			this.mainMenu.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		#region IDisposable implementation

		/// <summary>
		/// Ends a run that is still active. The timer is stopped and the status message popped
		/// while started is true, and Finished is raised here only if completion or cancel has not
		/// raised it yet. Each step has its own empty catch, so one failure during disposal does
		/// not skip the later steps or the base call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(started)
				{
					try
					{
						idleTimer.Stop();
					}
					catch
					{
					}
					try
					{
						mainForm.PopStatusMessage(statusMessageId);
					}
					catch
					{
					}
					started = false;
				}
				if(!finished)
				{
					try
					{
						// finished is set before the event is raised, so a second pass through
						// Dispose does not raise it again.
						finished = true;
						if(Finished != null)
						{
							Finished(this, new EventArgs());
						}
					}
					catch
					{
					}
				}
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#endregion

		#region External events

		/// <summary>
		/// Raised when a run completes, when it is canceled, or when the form is disposed before
		/// either; the sender is this form and the arguments are empty.
		/// </summary>
		public event EventHandler Finished;

		#endregion

		#region User interface event handling

		/// <summary>
		/// Starts a run while none is active and cancels the run in progress otherwise; the button
		/// caption switches to Cancel on start.
		/// </summary>
		private void exploreButton_Click(object sender, EventArgs e)
		{
			if(!started)
			{
				try
				{
					// The XPath .//System matches System elements at any depth below the
					// configuration node.
					systemsXmlNodeList = Configuration.FindXmlNodes(xmlNode, ".//System");

					// The \\.\ device prefix lets Windows open ports above COM9; port 12 gives
					// \\.\COM12.
					commPortName = @"\\.\COM" + mainForm.Port.ToString();
					// The connection settings are copied once here, so changing them in the main
					// form during a run does not affect that run.
					protocol = mainForm.Protocol;
					startCommType = mainForm.StartCommType;
					baudRates = mainForm.BaudRates;
					// At least one rate is required; the thrown exception goes to the outer catch,
					// which closes the form and reports it.
					if(baudRates.Length == 0)
					{
						throw new Exception("No KW1281 baud rates specified");
					}

					// Start
					statusMessageId = mainForm.PushStatusMessage("Exploring");
					// If any setup step after the push fails, the message is popped before the
					// error is rethrown to the outer handler.
					try
					{
						progressBar.Minimum = 0;
						progressBar.Maximum = systemsXmlNodeList.Count;	// Approximation
						progressBar.Value = 0;
						exploreButton.Text = "Cancel";
						richTextBox.AppendText("\r\n     Vehicle\r\n");
						richTextBox.ScrollToCaret();

						// The results go into a fresh document: Systems receives systems that
						// reacted, Other those that did not, and Other is appended under Systems
						// when the run ends.
						xmlDocument = new XmlDocument();
						systemsXmlNode = Configuration.CreateXmlNode(xmlDocument, "Systems");
						otherXmlNode = Configuration.CreateXmlNode(xmlDocument, "Other");

						// systemIndex is the next list entry to probe; systemCount counts systems
						// written to the text box and decides the blank line before the first one.
						systemIndex = 0;
						systemCount = 0;

						idleTimer.Start();
						// started is set last, so a failure above leaves the form in its
						// not-started state.
						started = true;
					}
					catch
					{
						mainForm.PopStatusMessage(statusMessageId);
						throw;
					}
				}
				catch(Exception exception)
				{
					// The form is closed before the error is shown, so a failed start ends this
					// form.
					Close();
					mainForm.HandleException("Could not start exploration", exception);
					return;
				}
			}
			else
			{
				try
				{
					// Stopping the timer first keeps a tick from probing another system while the
					// remaining ones are filed.
					idleTimer.Stop();
					try
					{
						// Every system not yet probed is filed under Other with its code and
						// caption, like a system that did not answer; with 10 systems and
						// systemIndex 4, entries 4 to 9 go there.
						while(systemIndex < systemsXmlNodeList.Count)
						{
							XmlNode systemXmlNode = systemsXmlNodeList[systemIndex];

							string code = Configuration.GetXmlNodeAttribute(systemXmlNode, "Code");
							string caption = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");

							systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", code);
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", caption);

							systemIndex++;
						}
						// Other is attached under Systems only now, so it follows the systems
						// found before the cancel.
						systemsXmlNode.AppendChild(otherXmlNode);

						actionLabel.Text = "Exploration has been canceled";
						exploreButton.Enabled = false;

						mainForm.PopStatusMessage(statusMessageId);
						started = false;
					}
					catch
					{
						// If the wrap-up fails, the timer restarts and the error reaches the outer
						// handler, which closes the form.
						idleTimer.Start();
						throw;
					}
					// finished is set only after the wrap-up succeeded; it enables the save items
					// in both menus.
					finished = true;

					if(Finished != null)
					{
						Finished(this, new EventArgs());
					}
					return;
				}
				catch(Exception exception)
				{
					Close();
					mainForm.HandleException("Could not cancel exploration", exception);
				}
			}
		}

		/// <summary>
		/// One system is probed per tick, so the message loop runs between systems and a Cancel
		/// click is handled before the next probe.
		/// </summary>
		private void idleTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				// An empty System list goes straight to the completion branch on the first tick.
				if(systemIndex < systemsXmlNodeList.Count)
				{
					// Hourglass
					Cursor oldCursor = Cursor.Current;
					// The probe blocks the UI thread, so the wait cursor is set directly and
					// restored in finally, even when the probe throws.
					Cursor.Current = Cursors.WaitCursor;
					try
					{
						XmlNode systemXmlNode = systemsXmlNodeList[systemIndex];
						// Any protocol value other than the three VAG ones falls through to the
						// ISO explorer.
						if(protocol == Protocol.VagAuto)
						{
							ExploreVagAuto(systemXmlNode);
						}
						else if(protocol == Protocol.Vag2000)
						{
							ExploreVag2000(systemXmlNode);
						}
						else if(protocol == Protocol.Vag1281)
						{
							ExploreVag1281(systemXmlNode);
						}
						else
						{
							ExploreIso2000(systemXmlNode);
						}

						// Index and progress advance only when the explorer returns; a thrown
						// error skips them and ends the run in the outer catch.
						systemIndex++;
						progressBar.Value += 1;
						idleTimer.Interval = 3000;	// Go slow enough for the hardware
					}
					finally
					{
						Cursor.Current = oldCursor;
					}
				}
				else
				{
					idleTimer.Stop();
					try
					{
						// With 3 systems counted, the appended line reads "Systems : 3 systems
						// found".
						string completedText = string.Format("\r\n     Systems : {0} systems found\r\n", systemCount);
						richTextBox.AppendText(completedText);
						richTextBox.ScrollToCaret();

						// Other is attached last, after every system found during the run.
						systemsXmlNode.AppendChild(otherXmlNode);

						// Forces the bar to its end, however many steps were taken.
						progressBar.Value = progressBar.Maximum;
						actionLabel.Text = "Exploration finished. You can save the results as text or XML configuration.";
						exploreButton.Text = "Explore";
						// Disabling the button means a finished form cannot start a second run.
						exploreButton.Enabled = false;

						mainForm.PopStatusMessage(statusMessageId);
						started = false;
					}
					catch
					{
						idleTimer.Start();
						throw;
					}
					finished = true;

					if(Finished != null)
					{
						Finished(this, new EventArgs());
					}
				}
			}
			catch(Exception exception)
			{
				// Any error from a probe, including a MonoComm.Exception for an unexpected status,
				// closes the form and is reported through the main form.
				Close();
				mainForm.HandleException("Could not keep exploration", exception);
			}
		}

		#region Internal implementation

		/// <summary>
		/// Probes one system with KW1281 at the configured baud rates and, depending on how those
		/// attempts fail, falls back to KW2000 slow init or to KW2000 fast init. Identified systems
		/// are listed with protocol details; systems that reacted but could not be identified are
		/// listed by name only; silent or unconnected ones go under Other uncounted; any other
		/// status throws.
		/// </summary>
		private void ExploreVagAuto(XmlNode systemXmlNode)
		{
			string              systemCodeText         = Configuration.GetXmlNodeAttribute(systemXmlNode, "Code");
			// The code is read as hex, so "01" gives 1 and "5F" gives 95; a value above FF or a
			// non-hex code throws, which ends the run in the tick handler.
			byte                systemCode             = byte.Parse(systemCodeText, System.Globalization.NumberStyles.AllowHexSpecifier);
			string              systemCaption          = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");
			// Without a caption the system is shown by code, e.g. "System 5F".
			string              systemText             = (systemCaption != null) ? systemCaption : (string.Format("System {0}", systemCodeText));

			actionLabel.Text = string.Format("Exploring vehicle systems > Exploring {0}...", systemText);
			// Update repaints the label now, because the following port calls block the UI thread.
			actionLabel.Update();

			try
			{
				MonoComm.Status     status;
				uint                supportedBaudRate      = 0;
				string[]            descriptions1281       = null;
				uint                blockCharTime;

				// If no rate gets an answer, status stays ReceiveNoAnswer. A ReceiveNoAnswer
				// result breaks without assigning, so a ProtocolError or KeywordMismatch from an
				// earlier rate is kept instead.
				status = MonoComm.Status.ReceiveNoAnswer;
				for(int baudRateIndex = 0; baudRateIndex < baudRates.Length; baudRateIndex++)
				{
					supportedBaudRate = baudRates[baudRateIndex];
					// descriptions1281 and supportedBaudRate keep the values from the last attempt
					// made, which the checks after the loop rely on.
					MonoComm.Status connectStatus = MonoComm.Vag.Connect(commPortName, supportedBaudRate, systemCode, out descriptions1281, out blockCharTime);
					if(connectStatus == MonoComm.Status.Success)
					{
						status = MonoComm.Status.Success;
						break;
					}
					else if(connectStatus == MonoComm.Status.ProtocolError)
					{
						// Try the next baud rate
						status = MonoComm.Status.ProtocolError;
					}
					else if(connectStatus == MonoComm.Status.KeywordMismatch)
					{
						status = MonoComm.Status.KeywordMismatch;

						// With rates {9600, 10400} and a start type other than Fast, a mismatch at
						// 9600 moves on to 10400, and a mismatch there breaks out to try KW2000
						// slow init at 10400; with the Fast start type every rate is tried.
						if(startCommType == StartCommType.Fast || supportedBaudRate != 10400)
						{
							// Try the next baud rate
							continue;
						}
						else
						{
							// Try KW2000 slow 10400
							break;
						}
					}
					else if(connectStatus == MonoComm.Status.ReceiveNoAnswer)
					{
						// Try KW2000 fast
						break;
					}
					else
					{
						// Any other status, such as NotConnected, ends the loop and is classified
						// below.
						status = connectStatus;
						break;
					}
				}

				if(status == MonoComm.Status.Success)
				{
					// The KW1281 link is closed at once; the identification strings were already
					// returned by Connect.
					MonoComm.Vag.Disconnect();

					string systemDescriptions1281 = GetVagSystemDescriptions1281(descriptions1281);

					// A blank line separates the first listed system from the Vehicle header.
					if(systemCount == 0)
					{
						richTextBox.AppendText("\r\n");
						richTextBox.ScrollToCaret();
					}
					string lineText = string.Format("     {0}, KW1281, {1} baud, {2}\r\n", systemText, supportedBaudRate, systemDescriptions1281);
					richTextBox.AppendText(lineText);
					richTextBox.ScrollToCaret();

					// The found system gets Code, Caption, Protocol and BaudRate, and a comment
					// holding its descriptions is created under Systems right after it.
					systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw1281");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "BaudRate", supportedBaudRate.ToString());

					Configuration.CreateChildXmlComment(systemsXmlNode, systemDescriptions1281);
					systemCount++;
				}
				else if(status == MonoComm.Status.KeywordMismatch)
				{
					// Reached with a slow-capable start type only when the last mismatch was at
					// 10400; otherwise the system is listed by name only.
					if(startCommType != StartCommType.Fast && supportedBaudRate == 10400)
					{
						// Try KW2000 slow 10400
						status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.SlowInit, systemCode, out blockCharTime);
						if(status == MonoComm.Status.Success)
						{
							MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;
							status = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
							if(status == MonoComm.Status.Success)
							{
								// The KW2000 session is stopped before the result is listed.
								MonoComm.Iso.StopCommunication();

								string systemDescriptions2000 = GetVagSystemDescriptions2000(identificationGeneral);

								if(systemCount == 0)
								{
									richTextBox.AppendText("\r\n");
									richTextBox.ScrollToCaret();
								}
								string lineText = string.Format("     {0}, KW2000, {1}\r\n", systemText, systemDescriptions2000);
								richTextBox.AppendText(lineText);
								richTextBox.ScrollToCaret();

								systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", "Slow");

								Configuration.CreateChildXmlComment(systemsXmlNode, systemDescriptions2000);
								systemCount++;
							}
							else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ReceiveNoAnswer ||
								status == MonoComm.Status.ProtocolError || status == MonoComm.Status.KeywordMismatch ||
								status == MonoComm.Status.Rejected || status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
							{
								// The session started but identification failed with a recognized
								// status, so the system is recorded as KW2000 with slow init and
								// no description.
								MonoComm.Iso.StopCommunication();

								if(systemCount == 0)
								{
									richTextBox.AppendText("\r\n");
									richTextBox.ScrollToCaret();
								}
								string lineText = string.Format("     {0}, KW2000\r\n", systemText);
								richTextBox.AppendText(lineText);
								richTextBox.ScrollToCaret();

								systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", "Slow");
								systemCount++;
							}
							else
							{
								// An unexpected status stops the session and throws, which ends
								// the run.
								MonoComm.Iso.StopCommunication();
								throw new MonoComm.Exception(status);
							}
						}
						else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ReceiveNoAnswer ||
							status == MonoComm.Status.ProtocolError || status == MonoComm.Status.KeywordMismatch ||
							status == MonoComm.Status.Rejected || status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
						{
							// Slow init itself failed with a recognized status: the system is
							// counted and listed by name only.
							if(systemCount == 0)
							{
								richTextBox.AppendText("\r\n");
								richTextBox.ScrollToCaret();
							}
							string lineText = string.Format("     {0}\r\n", systemText);
							richTextBox.AppendText(lineText);
							richTextBox.ScrollToCaret();

							systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
							systemCount++;
						}
						else
						{
							throw new MonoComm.Exception(status);
						}
					}
					else
					{
						// A mismatch at a rate other than 10400, or with the Fast start type,
						// lists the system by name only.
						if(systemCount == 0)
						{
							richTextBox.AppendText("\r\n");
							richTextBox.ScrollToCaret();
						}
						string lineText = string.Format("     {0}\r\n", systemText);
						richTextBox.AppendText(lineText);
						richTextBox.ScrollToCaret();

						systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
						systemCount++;
					}
				}
				else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ProtocolError ||
					status == MonoComm.Status.Timeout || status == MonoComm.Status.Busy ||
					status == MonoComm.Status.FirstManufacturerError)
				{
					// Recognized KW1281 failures count the system as present but unidentified.
					if(systemCount == 0)
					{
						richTextBox.AppendText("\r\n");
						richTextBox.ScrollToCaret();
					}
					string lineText = string.Format("     {0}\r\n", systemText);
					richTextBox.AppendText(lineText);
					richTextBox.ScrollToCaret();

					systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					systemCount++;
				}
				else if(status == MonoComm.Status.ReceiveNoAnswer)
				{
					// With the Slow start type the fast fallback is skipped and the silent system
					// goes under Other.
					if(startCommType != StartCommType.Slow)
					{
						// Try KW2000 fast
						status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.FastInit, systemCode, out blockCharTime);
						if(status == MonoComm.Status.Success)
						{
							MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;
							status = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
							if(status == MonoComm.Status.Success)
							{
								MonoComm.Iso.StopCommunication();

								string systemDescriptions2000 = GetVagSystemDescriptions2000(identificationGeneral);

								if(systemCount == 0)
								{
									richTextBox.AppendText("\r\n");
									richTextBox.ScrollToCaret();
								}
								string lineText = string.Format("     {0}, KW2000, {1}\r\n", systemText, systemDescriptions2000);
								richTextBox.AppendText(lineText);
								richTextBox.ScrollToCaret();

								systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", "Fast");

								Configuration.CreateChildXmlComment(systemsXmlNode, systemDescriptions2000);
								systemCount++;
							}
							else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ReceiveNoAnswer ||
								status == MonoComm.Status.KeywordMismatch || status == MonoComm.Status.Rejected ||
								status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
							{
								MonoComm.Iso.StopCommunication();

								if(systemCount == 0)
								{
									richTextBox.AppendText("\r\n");
									richTextBox.ScrollToCaret();
								}
								string lineText = string.Format("     {0}, KW2000\r\n", systemText);
								richTextBox.AppendText(lineText);
								richTextBox.ScrollToCaret();

								systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
								Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", "Fast");
								systemCount++;
							}
							else
							{
								MonoComm.Iso.StopCommunication();
								throw new MonoComm.Exception(status);
							}
						}
						else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.KeywordMismatch ||
							status == MonoComm.Status.Rejected || status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
						{
							if(systemCount == 0)
							{
								richTextBox.AppendText("\r\n");
								richTextBox.ScrollToCaret();
							}
							string lineText = string.Format("     {0}\r\n", systemText);
							richTextBox.AppendText(lineText);
							richTextBox.ScrollToCaret();

							systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
							systemCount++;
						}
						else if(status == MonoComm.Status.ReceiveNoAnswer || status == MonoComm.Status.FaultyResponse)
						{
							// Silence or a faulty reply to fast init files the system under Other,
							// uncounted.
							systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
							Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
						}
						else
						{
							throw new MonoComm.Exception(status);
						}
					}
					else
					{
						systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					}
				}
				else if(status == MonoComm.Status.NotConnected)
				{
					// NotConnected also files the system under Other without listing it.
					systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
				}
				else
				{
					// Any other status becomes a MonoComm.Exception, which ends the run in the
					// tick handler.
					throw new MonoComm.Exception(status);
				}
			}
			finally
			{
				// The label is reset whether the probe returned or threw.
				actionLabel.Text = "Exploring vehicle systems...";
			}
		}

		/// <summary>
		/// Probes one system with KW2000 only, using the configured start type and, for SlowFast or
		/// FastSlow, the other init as a fallback. The outcome is classified as in the automatic
		/// explorer: identified, present without identification, absent under Other, or an
		/// exception.
		/// </summary>
		private void ExploreVag2000(XmlNode systemXmlNode)
		{
			string              systemCodeText         = Configuration.GetXmlNodeAttribute(systemXmlNode, "Code");
			byte                systemCode             = byte.Parse(systemCodeText, System.Globalization.NumberStyles.AllowHexSpecifier);
			string              systemCaption          = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");
			string              systemText             = (systemCaption != null) ? systemCaption : (string.Format("System {0}", systemCodeText));

			actionLabel.Text = string.Format("Exploring vehicle systems > Exploring {0}...", systemText);
			actionLabel.Update();

			try
			{
				MonoComm.Status     status;
				string              usedStartCommType;
				uint                blockCharTime          = 0;

				// SlowFast tries slow then fast, FastSlow tries fast then slow; the fallback happens
				// only on ReceiveNoAnswer. usedStartCommType records the init that produced the
				// final status and is saved with the system.
				if(startCommType == StartCommType.SlowFast)
				{
					usedStartCommType = "Slow";
					// Try slow first
					status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.SlowInit, systemCode, out blockCharTime);
					if(status ==  MonoComm.Status.ReceiveNoAnswer)
					{
						// Try fast next
						usedStartCommType = "Fast";
						status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.FastInit, systemCode, out blockCharTime);
					}
				}
				else if(startCommType == StartCommType.FastSlow)
				{
					usedStartCommType = "Fast";
					// Try fast first
					status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.FastInit, systemCode, out blockCharTime);
					if(status ==  MonoComm.Status.ReceiveNoAnswer)
					{
						// Try slow next
						usedStartCommType = "Slow";
						status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.SlowInit, systemCode, out blockCharTime);
					}
				}
				else if(startCommType == StartCommType.Slow)
				{
					// Try slow
					usedStartCommType = "Slow";
					status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.SlowInit, systemCode, out blockCharTime);
				}
				else
				{
					// Try fast
					usedStartCommType = "Fast";
					status = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.FastInit, systemCode, out blockCharTime);
				}

				// usedStartCommType is written on both counted KW2000 paths, recording the init
				// that got a session.
				if(status == MonoComm.Status.Success)
				{
					MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;
					status = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
					if(status == MonoComm.Status.Success)
					{
						MonoComm.Iso.StopCommunication();

						string systemDescriptions2000 = GetVagSystemDescriptions2000(identificationGeneral);

						if(systemCount == 0)
						{
							richTextBox.AppendText("\r\n");
							richTextBox.ScrollToCaret();
						}
						string lineText = string.Format("     {0}, KW2000, {1}\r\n", systemText, systemDescriptions2000);
						richTextBox.AppendText(lineText);
						richTextBox.ScrollToCaret();

						systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", usedStartCommType);

						Configuration.CreateChildXmlComment(systemsXmlNode, systemDescriptions2000);
						systemCount++;
					}
					else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ReceiveNoAnswer ||
						status == MonoComm.Status.ProtocolError || status == MonoComm.Status.KeywordMismatch ||
						status == MonoComm.Status.Rejected || status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
					{
						MonoComm.Iso.StopCommunication();

						if(systemCount == 0)
						{
							richTextBox.AppendText("\r\n");
							richTextBox.ScrollToCaret();
						}
						string lineText = string.Format("     {0}, KW2000\r\n", systemText);
						richTextBox.AppendText(lineText);
						richTextBox.ScrollToCaret();

						systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw2000");
						Configuration.CreateXmlNodeAttribute(systemXmlNode, "StartCommType", usedStartCommType);
						systemCount++;
					}
					else
					{
						MonoComm.Iso.StopCommunication();
						throw new MonoComm.Exception(status);
					}
				}
				else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ProtocolError ||
					status == MonoComm.Status.KeywordMismatch || status == MonoComm.Status.Rejected ||
					status == MonoComm.Status.Busy || status >= MonoComm.Status.FirstManufacturerError)
				{
					// Init failed with a recognized status: the system is counted and listed by
					// name only.
					if(systemCount == 0)
					{
						richTextBox.AppendText("\r\n");
						richTextBox.ScrollToCaret();
					}
					string lineText = string.Format("     {0}\r\n", systemText);
					richTextBox.AppendText(lineText);
					richTextBox.ScrollToCaret();

					systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					systemCount++;
				}
				else if(status == MonoComm.Status.ReceiveNoAnswer || status == MonoComm.Status.FaultyResponse)
				{
					// No answer or a faulty reply, after any fallback, files the system under
					// Other.
					systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
				}
				else if(status == MonoComm.Status.NotConnected)
				{
					systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
				}
				else
				{
					// Any other status throws and ends the run in the tick handler.
					throw new MonoComm.Exception(status);
				}
			}
			finally
			{
				actionLabel.Text = "Exploring vehicle systems...";
			}
		}

		/// <summary>
		/// Probes one system with KW1281 only, trying the baud rates in order until one connects;
		/// unlike the automatic explorer there is no KW2000 fallback.
		/// </summary>
		private void ExploreVag1281(XmlNode systemXmlNode)
		{
			string              systemCodeText         = Configuration.GetXmlNodeAttribute(systemXmlNode, "Code");
			byte                systemCode             = byte.Parse(systemCodeText, System.Globalization.NumberStyles.AllowHexSpecifier);
			string              systemCaption          = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");
			string              systemText             = (systemCaption != null) ? systemCaption : (string.Format("System {0}", systemCodeText));

			actionLabel.Text = string.Format("Exploring vehicle systems > Exploring {0}...", systemText);
			actionLabel.Update();

			try
			{
				MonoComm.Status     status;
				uint                supportedBaudRate      = 0;
				string[]            descriptions1281       = null;
				uint                blockCharTime;

				// Protocol errors and keyword mismatches move on to the next rate; no answer or
				// any other status stops the loop. A ReceiveNoAnswer after an earlier error keeps
				// that earlier status.
				status = MonoComm.Status.ReceiveNoAnswer;
				for(int baudRateIndex = 0; baudRateIndex < baudRates.Length; baudRateIndex++)
				{
					supportedBaudRate = baudRates[baudRateIndex];
					MonoComm.Status connectStatus = MonoComm.Vag.Connect(commPortName, supportedBaudRate, systemCode, out descriptions1281, out blockCharTime);
					if(connectStatus == MonoComm.Status.Success)
					{
						status = MonoComm.Status.Success;
						break;
					}
					else if(connectStatus == MonoComm.Status.ProtocolError)
					{
						status = MonoComm.Status.ProtocolError;
					}
					else if(connectStatus == MonoComm.Status.KeywordMismatch)
					{
						status = MonoComm.Status.KeywordMismatch;
					}
					else if(connectStatus == MonoComm.Status.ReceiveNoAnswer)
					{
						break;
					}
					else
					{
						status = connectStatus;
						break;
					}
				}

				// A connection is listed with its baud rate and descriptions, and stored as Kw1281
				// with that rate.
				if(status == MonoComm.Status.Success)
				{
					MonoComm.Vag.Disconnect();

					string systemDescriptions1281 = GetVagSystemDescriptions1281(descriptions1281);

					if(systemCount == 0)
					{
						richTextBox.AppendText("\r\n");
						richTextBox.ScrollToCaret();
					}
					string lineText = string.Format("     {0}, KW1281, {1} baud, {2}\r\n", systemText, supportedBaudRate, systemDescriptions1281);
					richTextBox.AppendText(lineText);
					richTextBox.ScrollToCaret();

					systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Protocol", "Kw1281");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "BaudRate", supportedBaudRate.ToString());

					Configuration.CreateChildXmlComment(systemsXmlNode, systemDescriptions1281);
					systemCount++;
				}
				else if(status == MonoComm.Status.NoResponse || status == MonoComm.Status.ProtocolError ||
					status == MonoComm.Status.KeywordMismatch || status == MonoComm.Status.Timeout ||
					status == MonoComm.Status.Busy || status == MonoComm.Status.FirstManufacturerError)
				{
					// A system that reacted but did not connect is counted and listed by name.
					if(systemCount == 0)
					{
						richTextBox.AppendText("\r\n");
						richTextBox.ScrollToCaret();
					}
					string lineText = string.Format("     {0}\r\n", systemText);
					richTextBox.AppendText(lineText);
					richTextBox.ScrollToCaret();

					systemXmlNode = Configuration.CreateChildXmlNodes(systemsXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
					systemCount++;
				}
				else if(status == MonoComm.Status.ReceiveNoAnswer)
				{
					// A system that stayed silent at the rates tried goes under Other.
					systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
				}
				else if(status == MonoComm.Status.NotConnected)
				{
					systemXmlNode = Configuration.CreateChildXmlNodes(otherXmlNode, "System");
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Code", systemCodeText);
					Configuration.CreateXmlNodeAttribute(systemXmlNode, "Caption", systemCaption);
				}
				else
				{
					throw new MonoComm.Exception(status);
				}
			}
			finally
			{
				actionLabel.Text = "Exploring vehicle systems...";
			}
		}

		private void ExploreIso2000(XmlNode systemXmlNode)
		{
			throw new Exception("ISO KW2000 exploration is not implemented yet");
		}

		/// <summary>
		/// Joins the trimmed part number and name with zero-padded numbers: coding 1234, workshop
		/// code 42 and importer code 7 give 001234, 00042 and 007.
		/// </summary>
		private string GetVagSystemDescriptions2000(MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral)
		{
			string systemDescriptions2000 = string.Format("{0}, {1}, {2:D6}, {3:D5}, {4:D3}",
				identificationGeneral.partNumber.Trim(), identificationGeneral.partName.Trim(),
				identificationGeneral.coding, identificationGeneral.workshopCode, identificationGeneral.importerCode);
			return(systemDescriptions2000);
		}

		/// <summary>
		/// Joins the KW1281 description strings with ", ". Strings with a $SC: or $WC: prefix lose
		/// those four characters but are not trimmed, and all others are trimmed. For example {" AB
		/// ", "$SC:12"} gives "AB, 12", and an empty array gives an empty string.
		/// </summary>
		private string GetVagSystemDescriptions1281(string[] descriptions)
		{
			StringBuilder systemDescriptions1281 = new StringBuilder();

			for(int descriptionIndex = 0; descriptionIndex < descriptions.Length; descriptionIndex++)
			{
				// The separator goes before every entry except the first.
				if(descriptionIndex != 0)
				{
					systemDescriptions1281.Append(", ");
				}

				string description = descriptions[descriptionIndex];
				if(description.StartsWith("$SC:"))
				{
					description = description.Remove(0, 4);
				}
				else if(description.StartsWith("$WC:"))
				{
					description = description.Remove(0, 4);
				}
				else
				{
					description = description.Trim();
				}
				systemDescriptions1281.Append(description);
			}

			return(systemDescriptions1281.ToString());
		}

		#endregion

		#endregion

		#region Menu and context menu event handling

		/// <summary>
		/// While the drop-down is open its items reflect the current state: Copy needs a selection,
		/// Select All needs text, and both save items need a finished run.
		/// </summary>
		private void exploreMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			exploreWrapMenuItem.Checked = richTextBox.WordWrap;
			exploreCopyMenuItem.Enabled = richTextBox.SelectionLength != 0;
			exploreSelectAllMenuItem.Enabled = richTextBox.TextLength != 0;
			exploreSaveAsMenuItem.Enabled = finished;
			exploreSaveMenuItem.Enabled = finished;
		}

		/// <summary>
		/// The items are enabled again when the menu closes because disabled items do not respond
		/// to their shortcut keys; each click handler checks its own condition again.
		/// </summary>
		private void exploreMenuItem_DropDownClosed(object sender, EventArgs e)
		{
			exploreCopyMenuItem.Enabled = true;
			exploreSelectAllMenuItem.Enabled = true;
			exploreSaveAsMenuItem.Enabled = true;
			exploreSaveMenuItem.Enabled = true;
		}

		/// <summary>
		/// The context menu applies the same rules, evaluated each time it opens.
		/// </summary>
		private void contextMenu_Opening(object sender, CancelEventArgs e)
		{
			wrapMenuItem.Checked = richTextBox.WordWrap;
			copyMenuItem.Enabled = richTextBox.SelectionLength != 0;
			selectAllMenuItem.Enabled = richTextBox.TextLength != 0;
			saveAsMenuItem.Enabled = finished;
			saveMenuItem.Enabled = finished;
		}

		/// <summary>
		/// Shared by the context menu item and the Ctrl+W menu item.
		/// </summary>
		private void wrapMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				Application.Update();	// Because of selection highlight changes
				richTextBox.WordWrap = !richTextBox.WordWrap;
			}
			catch(Exception exception)
			{
				// A failure here closes the form, whereas copy, select and save failures are only
				// reported.
				Close();
				mainForm.HandleException("Could not change wrap mode", exception);
			}
		}

		private void copyMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Ctrl+C reaches this handler while the item is enabled, so an empty selection is
				// checked again and ignored.
				if(richTextBox.SelectionLength != 0)
				{
					Application.Update();	// Because of selection highlight changes
					richTextBox.Copy();
				}
			}
			catch(Exception exception)
			{
				mainForm.HandleException("Could not copy exploration", exception);
			}
		}

		private void selectAllMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if(richTextBox.TextLength != 0)
				{
					Application.Update();	// Because of selection highlight changes
					// Mono's SelectAll may select nothing (caret at the end, or all already selected)
					richTextBox.Select(0, richTextBox.TextLength);
				}
			}
			catch(Exception exception)
			{
				mainForm.HandleException("Could not select all exploration", exception);
			}
		}

		private void saveAsMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Ctrl+S reaches this handler even before the run ends; nothing happens until
				// finished is set.
				if(finished)
				{
					Application.Update();

					// Get file name for saving
					SaveFileDialog saveFileDialog = new SaveFileDialog();
					saveFileDialog.Title = " Save Exploration";
					saveFileDialog.Filter = "Configuration Files (*.xml)|*.xml|Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
					// FilterIndex is one-based, so the XML filter is preselected.
					saveFileDialog.FilterIndex = 1;

					DialogResult dialogResult = mainForm.ShowDialogFile(mainForm, saveFileDialog, ShowDialogOptions.Throw);
					// Any result other than Cancel goes on to save under the chosen name.
					if(dialogResult == DialogResult.Cancel)
					{
						// The user canceled
						return;
					}

					Save(saveFileDialog.FileName);
				}
			}
			catch(Exception exception)
			{
				mainForm.HandleException("Could not save exploration", exception);
			}
		}

		private void saveMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if(finished)
				{
					Application.Update();

					// MonoScan.xml in the installation folder
					string fileName = Path.Combine(Application.InstallationFolder, @"MonoScan.xml");
					// Saving to the fixed configuration file takes the XML path of Save, which
					// merges into that file if it exists.
					Save(fileName);
				}
			}
			catch(Exception exception)
			{
				mainForm.HandleException("Could not save exploration", exception);
			}
		}

		/// <summary>
		/// The extension selects the format. XML merges the result into an existing configuration
		/// or creates a new one. Other types dump the text box. An existing file is rewritten
		/// through a sibling .tmp file and File.Replace, e.g. "a.txt" via "a.txt.tmp", so the original
		/// stays intact if writing fails.
		/// </summary>
		private void Save(string fileName)
		{
			// Path.GetExtension keeps the dot, e.g. ".xml" for "a.xml"; the comparison ignores
			// case, so "A.XML" also takes the XML path.
			string fileType = Path.GetExtension(fileName);
			if(string.Equals(fileType, ".xml", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					if(File.Exists(fileName))
					{
						string tempFileName = fileName + ".tmp";
						// The existing file stays open for the whole merge, with other processes
						// limited to reading, and it is closed before File.Replace, which needs it
						// free.
						using(FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read,
							4096))
						{
							// A null resolver keeps Load from fetching external resources, such as
							// a DTD referenced by the file.
							xmlDocument.XmlResolver = null;
							// Load replaces whatever the shared document held; systemsXmlNode
							// still belongs to this document and is attached again below.
							xmlDocument.Load(fileStream);
							XmlNode mainXmlNode = Configuration.FindXmlNode(xmlDocument, "MonoScan");
							if(mainXmlNode == null)
							{
								throw new Exception(string.Format("'{0}' is not a valid MonoScan configuration file", fileName));
							}
							// The version is read from SchemaVersion, then from Version, then
							// defaults to "1"; any mismatch with the current version stops the
							// save before anything is written.
							string schemaVersion = Configuration.FindXmlNodeAttribute(mainXmlNode, "SchemaVersion");
							if(schemaVersion == null)
							{
								schemaVersion = Configuration.FindXmlNodeAttribute(mainXmlNode, "Version");
							}
							if(schemaVersion == null)
							{
								schemaVersion = "1";
							}
							if(schemaVersion != MainForm.currentConfigurationVersion)
							{
								throw new Exception(string.Format("MonoScan configuration schema version is invalid {0} vs {1}", schemaVersion, MainForm.currentConfigurationVersion));
							}

							// Get or create "Vag" child node
							XmlNode vagXmlNode = Configuration.FindXmlNode(mainXmlNode, "Vag");
							if(vagXmlNode == null)
							{
								vagXmlNode = Configuration.CreateChildXmlNodes(mainXmlNode, "Vag");
							}

							XmlNode existingSystemsXmlNode = Configuration.FindXmlNode(vagXmlNode, "Systems");
							// An earlier Systems node and a comment directly before it are
							// removed, so repeated saves do not stack generated sections.
							if(existingSystemsXmlNode != null)
							{
								// Remove the comment before the systems, if any
								XmlNode xmlCommentNode = existingSystemsXmlNode.PreviousSibling;
								if(xmlCommentNode != null && xmlCommentNode.NodeType == XmlNodeType.Comment)
								{
									vagXmlNode.RemoveChild(xmlCommentNode);
								}

								vagXmlNode.RemoveChild(existingSystemsXmlNode);
							}
							Configuration.CreateChildXmlComment(vagXmlNode, "Automatically generated systems");
							vagXmlNode.AppendChild(systemsXmlNode);

							// FileMode.Create overwrites a leftover .tmp from an earlier attempt.
							FileStream tempFileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
							try
							{
								using(tempFileStream)
								{
									using(XmlTextWriter xmlTextWriter = new XmlTextWriter(tempFileStream, Encoding.UTF8))
									{
										// Output is UTF-8, indented with one tab per level.
										xmlTextWriter.IndentChar = '\t';
										xmlTextWriter.Indentation = 1;
										xmlTextWriter.Formatting = Formatting.Indented;
										xmlDocument.Save(xmlTextWriter);
									}
								}
							}
							catch
							{
								File.Delete(tempFileName);
								throw;
							}
						}
						try
						{
							// A null backup name means File.Replace keeps no copy of the replaced
							// file.
							File.Replace(tempFileName, fileName, null);
						}
						catch
						{
							File.Delete(tempFileName);
							throw;
						}
					}
					else
					{
						// A new file gets a MonoScan root with the current schema version, a Vag
						// node, the generated comment and the systems.
						XmlNode mainXmlNode = Configuration.CreateRootXmlNode(xmlDocument, "MonoScan");
						Configuration.CreateXmlNodeAttribute(mainXmlNode, "SchemaVersion", MainForm.currentConfigurationVersion);
						XmlNode vagXmlNode = Configuration.CreateChildXmlNodes(mainXmlNode, "Vag");
						Configuration.CreateChildXmlComment(vagXmlNode, "Automatically generated systems");
						vagXmlNode.AppendChild(systemsXmlNode);
						// CreateNew fails if the file appeared after the existence check; the
						// stream is opened outside the try, so the delete below removes only a
						// file this call created.
						FileStream fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
						try
						{
							using(fileStream)
							{
								using(XmlTextWriter xmlTextWriter = new XmlTextWriter(fileStream, Encoding.UTF8))
								{
									xmlTextWriter.IndentChar = '\t';
									xmlTextWriter.Indentation = 1;
									xmlTextWriter.Formatting = Formatting.Indented;
									xmlDocument.Save(xmlTextWriter);
								}
							}
						}
						catch
						{
							File.Delete(fileName);
							throw;
						}
					}
				}
				finally
				{
					// Clearing the document lets a later save load or build a fresh tree, into
					// which AppendChild moves systemsXmlNode from its old parent.
					xmlDocument.RemoveAll();
				}
			}
			else if(File.Exists(fileName))
			{
				// Text and RTF exports also replace an existing file through the .tmp file.
				string tempFileName = fileName + ".tmp";
				FileStream fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
				try
				{
					using(fileStream)
					{
						// Write throws for extensions other than .rtf and .txt; the temp file is
						// then deleted and the existing file is kept.
						Write(fileType, fileStream);
					}
					File.Replace(tempFileName, fileName, null);
				}
				catch
				{
					File.Delete(tempFileName);
					throw;
				}
			}
			else
			{
				// For a new file with an unsupported extension, e.g. "a.csv", the file is created,
				// Write throws, and the empty file is deleted again.
				FileStream fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
				try
				{
					using(fileStream)
					{
						Write(fileType, fileStream);
					}
				}
				catch
				{
					File.Delete(fileName);
					throw;
				}
			}
		}

		/// <summary>
		/// Maps the extension, compared ignoring case, to a RichTextBox stream type and writes the
		/// box contents to the stream.
		/// </summary>
		private void Write(string fileType, FileStream fileStream)
		{
			RichTextBoxStreamType richTextBoxStreamType;
			if(string.Equals(fileType, ".rtf", StringComparison.OrdinalIgnoreCase))
			{
				richTextBoxStreamType = RichTextBoxStreamType.RichText;
			}
			else if(string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
			{
				richTextBoxStreamType = RichTextBoxStreamType.PlainText;
			}
			else
			{
				throw new Exception(string.Format("Unsupported file type '{0}'", fileType));
			}
			richTextBox.SaveFile(fileStream, richTextBoxStreamType);
		}

		#endregion

		#region Instance variables

		/// <summary>Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer
			components;
		private ToolPanel
			toolPanel;
		private Label
			actionLabel;
		private RichTextBox
			richTextBox;
		private Button
			exploreButton;
		private ProgressBar
			progressBar;
		/// <summary>
		/// Shown as a two-pixel strip between the action label and the explore button.
		/// </summary>
		private CheckBox
			checkBox;
		private MenuStrip
			mainMenu;
		private ToolStripMenuItem
			exploreMenuItem, exploreWrapMenuItem, exploreCopyMenuItem, exploreSelectAllMenuItem,
			exploreSaveAsMenuItem, exploreSaveMenuItem;
		private ToolStripSeparator
			menuItem2, menuItem4;
		private ContextMenuStrip
			contextMenu;
		private ToolStripMenuItem
			wrapMenuItem, copyMenuItem, selectAllMenuItem, saveAsMenuItem, saveMenuItem;
		private ToolStripSeparator
			menuItem3, menuItem1;
		/// <summary>
		/// Drives the run, probing one system per tick, 3000 ms apart after the first probe.
		/// </summary>
		private IdleTimer
			idleTimer;

		private MainForm
			mainForm;
		private XmlNode
			xmlNode;		// Configuration

		/// <summary>
		/// Id returned by PushStatusMessage, popped when the run ends.
		/// </summary>
		private int
			statusMessageId;
		/// <summary>
		/// System entries captured at start; systemIndex walks through them.
		/// </summary>
		private XmlNodeList
			systemsXmlNodeList;
		private string
			commPortName;
		private Protocol
			protocol;
		private StartCommType
			startCommType;
		private uint[]
			baudRates;
		/// <summary>
		/// Holds the result tree during a run and, during an XML save, the loaded or newly built
		/// configuration.
		/// </summary>
		private XmlDocument
			xmlDocument;
		/// <summary>
		/// Systems collects the systems that reacted; Other collects the rest and is appended under
		/// Systems when a run ends.
		/// </summary>
		private XmlNode
			systemsXmlNode,
			otherXmlNode;
		private int
			systemIndex, systemCount;
		/// <summary>
		/// Set once results are complete; it enables saving.
		/// </summary>
		private bool
			finished;
		/// <summary>
		/// True from a successful start until completion or cancel.
		/// </summary>
		private bool
			started;
		#endregion
	}
}
