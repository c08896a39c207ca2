/*
 * Reads a control unit's memory in 16-byte blocks into a 64 KiB array and builds the hex view as
 * it goes. OnShown halts the scanner's idle polling and starts the timer, and each tick reads for
 * a short slice of time. Stop is reached at the end of the memory, from the Stop button or from
 * Dispose; it restores idle polling and reports how many bytes arrived. Save As works only after
 * that, and Save hands the array to DataWriter in the format the file extension names.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Child window that reads the RAM, EPROM or EEPROM of the connected control unit from address
	/// 0 into a hex view, and saves it as binary, Intel HEX or text. Reading starts when the window
	/// is shown and runs on the idle timer; Finished is raised once it stops.
	/// </summary>
	public class DataForm : ChildForm
	{
		/// <summary>
		/// 65536 addresses, the full 16-bit range, so the (ushort)dataSize casts in the reads never
		/// overflow; the progress bar uses the same maximum.
		/// </summary>
		private const int DataSize = 0x10000;
		/// <summary>
		/// Bytes per request and per hex row; DataSize is a multiple of it, so data[dataSize + i]
		/// stays inside the array.
		/// </summary>
		private const byte BlockSize = 0x10;

		private IContainer components;
		private ToolPanel toolPanel;
		private ProgressBar progressBar;
		private Label actionLabel;
		private Button stopButton;
		private RichTextBox richTextBox;
		private IdleTimer idleTimer;
		private ContextMenuStrip contextMenu;
		private ToolStripMenuItem wrapMenuItem;
		private ToolStripSeparator menuItem2;
		private ToolStripMenuItem copyMenuItem;
		private ToolStripMenuItem selectAllMenuItem;
		private ToolStripSeparator menuItem1;
		private ToolStripMenuItem saveAsMenuItem;
		private MenuStrip mainMenu;
		private ToolStripMenuItem dataMenuItem;
		private ToolStripMenuItem dataWrapMenuItem;
		private ToolStripSeparator menuItem3;
		private ToolStripMenuItem dataCopyMenuItem;
		private ToolStripMenuItem dataSelectAllMenuItem;
		private ToolStripSeparator menuItem4;
		private ToolStripMenuItem dataSaveAsMenuItem;

		private DataFormKind kind;
		private Scanner scanner;
		private string memoryName;
		/// <summary>
		/// True only while the timer runs, so Stop restarts idle polling and pops the status
		/// message at most once.
		/// </summary>
		private bool started;
		/// <summary>
		/// Set by the first Stop even if reading never began, and required before Save As.
		/// </summary>
		private bool finished;
		private int statusMessageId;

		/// <summary>
		/// One cell per address. Values above 0xFF mark addresses that were not read, as
		/// DataWriter expects; dataSize is how far reading got.
		/// </summary>
		private ushort[] data;
		/// <summary>
		/// Next address to request, always a multiple of BlockSize; cells from here up still hold
		/// 0xFFFF.
		/// </summary>
		private int dataSize;

		public event EventHandler Finished;


		/// <summary>
		/// A null scanner only builds the controls.
		/// </summary>
		public DataForm(DataFormKind kind, Scanner scanner)
		{
			this.kind = kind;
			this.scanner = scanner;

			InitializeComponent();

			if (kind == DataFormKind.Ram)
				memoryName = "RAM";
			else
				if (kind == DataFormKind.Eprom)
				memoryName = "EPROM";
			else
				memoryName = "EEPROM";
			Text = " " + memoryName;

			// Every cell starts as 0xFFFF, marking it not read until a block fills it.
			data = new ushort[DataSize];
			for (int i = 0; i < DataSize; i++)
				data[i] = 0xFFFF;
			dataSize = 0;
		}


		private void InitializeComponent()
		{
			components = new Container();
			toolPanel = new ToolPanel();
			progressBar = new ProgressBar();
			actionLabel = new Label();
			stopButton = new Button();
			richTextBox = new RichTextBox();
			idleTimer = new IdleTimer(components);
			contextMenu = new ContextMenuStrip(components);
			wrapMenuItem = new ToolStripMenuItem();
			menuItem2 = new ToolStripSeparator();
			copyMenuItem = new ToolStripMenuItem();
			selectAllMenuItem = new ToolStripMenuItem();
			menuItem1 = new ToolStripSeparator();
			saveAsMenuItem = new ToolStripMenuItem();
			mainMenu = new MenuStrip();
			dataMenuItem = new ToolStripMenuItem();
			dataWrapMenuItem = new ToolStripMenuItem();
			menuItem3 = new ToolStripSeparator();
			dataCopyMenuItem = new ToolStripMenuItem();
			dataSelectAllMenuItem = new ToolStripMenuItem();
			menuItem4 = new ToolStripSeparator();
			dataSaveAsMenuItem = new ToolStripMenuItem();
			toolPanel.SuspendLayout();
			contextMenu.SuspendLayout();
			mainMenu.SuspendLayout();
			SuspendLayout();
			//
			// toolPanel
			//
			toolPanel.Controls.Add(progressBar);
			toolPanel.Controls.Add(actionLabel);
			toolPanel.Controls.Add(stopButton);
			toolPanel.Dock = DockStyle.Top;
			toolPanel.Location = new Point(0, 0);
			toolPanel.Name = "toolPanel";
			toolPanel.Size = new Size(592, 78);
			toolPanel.TabIndex = 0;
			//
			// progressBar
			//
			progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			progressBar.ForeColor = Color.RoyalBlue;
			progressBar.Location = new Point(5, 6);
			progressBar.Maximum = DataSize;
			progressBar.Name = "progressBar";
			progressBar.Size = new Size(583, 19);
			progressBar.TabIndex = 0;
			//
			// actionLabel
			//
			actionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			actionLabel.Location = new Point(2, 30);
			actionLabel.Name = "actionLabel";
			actionLabel.Size = new Size(587, 14);
			actionLabel.TabIndex = 1;
			//
			// stopButton
			//
			stopButton.Anchor = AnchorStyles.Top;
			stopButton.Location = new Point(254, 49);
			stopButton.Name = "stopButton";
			stopButton.Size = new Size(85, 23);
			stopButton.TabIndex = 2;
			stopButton.Text = "Stop";
			stopButton.UseVisualStyleBackColor = true;
			stopButton.Click += new EventHandler(stopButton_Click);
			//
			// richTextBox
			//
			richTextBox.BackColor = SystemColors.Window;
			richTextBox.BorderStyle = BorderStyle.None;
			richTextBox.ContextMenuStrip = contextMenu;
			richTextBox.DetectUrls = false;
			richTextBox.Dock = DockStyle.Fill;
			richTextBox.Font = new Font(FontFamily.GenericMonospace, 8.25F);
			richTextBox.Location = new Point(0, 78);
			richTextBox.Name = "richTextBox";
			richTextBox.ReadOnly = true;
			richTextBox.Size = new Size(592, 175);
			richTextBox.TabIndex = 1;
			richTextBox.Text = "";
			richTextBox.WordWrap = false;
			//
			// idleTimer
			//
			idleTimer.Interval = 10;
			idleTimer.Tick += new EventHandler(idleTimer_Tick);
			//
			// contextMenu
			//
			contextMenu.Items.AddRange(new ToolStripItem[] {
			wrapMenuItem,
			menuItem2,
			copyMenuItem,
			selectAllMenuItem,
			menuItem1,
			saveAsMenuItem});
			contextMenu.Name = "contextMenu";
			contextMenu.Size = new Size(126, 104);
			contextMenu.Opening += new CancelEventHandler(contextMenu_Opening);
			//
			// wrapMenuItem
			//
			wrapMenuItem.Image = MonoScan.Properties.Resources.Wrap;
			wrapMenuItem.Name = "wrapMenuItem";
			wrapMenuItem.Size = new Size(125, 22);
			wrapMenuItem.Text = "Wrap";
			wrapMenuItem.Click += new EventHandler(wrapMenuItem_Click);
			//
			// menuItem2
			//
			menuItem2.Name = "menuItem2";
			menuItem2.Size = new Size(122, 6);
			//
			// copyMenuItem
			//
			copyMenuItem.Image = MonoScan.Properties.Resources.Copy;
			copyMenuItem.Name = "copyMenuItem";
			copyMenuItem.Size = new Size(125, 22);
			copyMenuItem.Text = "Copy";
			copyMenuItem.Click += new EventHandler(copyMenuItem_Click);
			//
			// selectAllMenuItem
			//
			selectAllMenuItem.Image = MonoScan.Properties.Resources.Select;
			selectAllMenuItem.Name = "selectAllMenuItem";
			selectAllMenuItem.Size = new Size(125, 22);
			selectAllMenuItem.Text = "Select All";
			selectAllMenuItem.Click += new EventHandler(selectAllMenuItem_Click);
			//
			// menuItem1
			//
			menuItem1.Name = "menuItem1";
			menuItem1.Size = new Size(122, 6);
			//
			// saveAsMenuItem
			//
			saveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
			saveAsMenuItem.Name = "saveAsMenuItem";
			saveAsMenuItem.Size = new Size(125, 22);
			saveAsMenuItem.Text = "Save As...";
			saveAsMenuItem.Click += new EventHandler(saveAsMenuItem_Click);
			//
			// mainMenu
			//
			mainMenu.Items.AddRange(new ToolStripItem[] {
			dataMenuItem});
			mainMenu.Location = new Point(0, 0);
			mainMenu.Name = "mainMenu";
			mainMenu.Padding = new Padding(0, 2, 0, 2);
			mainMenu.Size = new Size(592, 24);
			mainMenu.TabIndex = 2;
			mainMenu.Visible = false;
			//
			// dataMenuItem
			//
			dataMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
			dataWrapMenuItem,
			menuItem3,
			dataCopyMenuItem,
			dataSelectAllMenuItem,
			menuItem4,
			dataSaveAsMenuItem});
			dataMenuItem.MergeAction = MergeAction.Insert;
			dataMenuItem.MergeIndex = 2;
			dataMenuItem.Name = "dataMenuItem";
			dataMenuItem.Padding = new Padding(2, 0, 2, 0);
			dataMenuItem.Size = new Size(42, 20);
			dataMenuItem.Text = "Data";
			dataMenuItem.DropDownOpening += new EventHandler(dataMenuItem_DropDownOpening);
			dataMenuItem.DropDownClosed += new EventHandler(dataMenuItem_DropDownClosed);
			//
			// dataWrapMenuItem
			//
			dataWrapMenuItem.Image = MonoScan.Properties.Resources.Wrap;
			dataWrapMenuItem.Name = "dataWrapMenuItem";
			dataWrapMenuItem.ShortcutKeys = Keys.Control | Keys.W;
			dataWrapMenuItem.Size = new Size(172, 22);
			dataWrapMenuItem.Text = "Wrap   ";
			dataWrapMenuItem.Click += new EventHandler(wrapMenuItem_Click);
			//
			// menuItem3
			//
			menuItem3.Name = "menuItem3";
			menuItem3.Size = new Size(169, 6);
			//
			// dataCopyMenuItem
			//
			dataCopyMenuItem.Image = MonoScan.Properties.Resources.Copy;
			dataCopyMenuItem.Name = "dataCopyMenuItem";
			dataCopyMenuItem.ShortcutKeys = Keys.Control | Keys.C;
			dataCopyMenuItem.Size = new Size(172, 22);
			dataCopyMenuItem.Text = "Copy   ";
			dataCopyMenuItem.Click += new EventHandler(copyMenuItem_Click);
			//
			// dataSelectAllMenuItem
			//
			dataSelectAllMenuItem.Image = MonoScan.Properties.Resources.Select;
			dataSelectAllMenuItem.Name = "dataSelectAllMenuItem";
			dataSelectAllMenuItem.Size = new Size(172, 22);
			dataSelectAllMenuItem.Text = "Select All";
			dataSelectAllMenuItem.Click += new EventHandler(selectAllMenuItem_Click);
			//
			// menuItem4
			//
			menuItem4.Name = "menuItem4";
			menuItem4.Size = new Size(169, 6);
			//
			// dataSaveAsMenuItem
			//
			dataSaveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
			dataSaveAsMenuItem.Name = "dataSaveAsMenuItem";
			dataSaveAsMenuItem.ShortcutKeys = Keys.Control | Keys.S;
			dataSaveAsMenuItem.Size = new Size(172, 22);
			dataSaveAsMenuItem.Text = "Save As...   ";
			dataSaveAsMenuItem.Click += new EventHandler(saveAsMenuItem_Click);
			//
			// DataForm
			//
			AutoScaleMode = AutoScaleMode.Inherit;
			ClientSize = new Size(592, 253);
			Controls.Add(richTextBox);
			Controls.Add(toolPanel);
			Controls.Add(mainMenu);
			MainMenuStrip = mainMenu;
			Name = "DataForm";
			toolPanel.ResumeLayout(false);
			contextMenu.ResumeLayout(false);
			mainMenu.ResumeLayout(false);
			mainMenu.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}


		/// <summary>
		/// Reading starts once the window is shown; it runs on timer ticks, which come only after
		/// the scanner has attached Finished.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			if (scanner != null)
			{
				try
				{
					actionLabel.Text = "Reading control unit " + memoryName + "...";
					statusMessageId = scanner.MainForm.PushStatusMessage("Reading " + memoryName);
					try
					{
						// The scanner's idle polling and the reading must not share the link.
						scanner.StopIdle();
						// If the timer cannot start, idle polling resumes here, and the outer
						// handlers pop the status message, close the window and report the error,
						// each undoing only its own step.
						try
						{
							idleTimer.Start();
							started = true;
						}
						catch
						{
							scanner.StartIdle();
							throw;
						}
					}
					catch
					{
						scanner.MainForm.PopStatusMessage(statusMessageId);
						throw;
					}
				}
				catch (Exception ex)
				{
					// started is still false here, so a later Stop does not restart idle polling
					// or pop the message again.
					Close();
					scanner.MainForm.HandleException("Could not read " + memoryName, ex);
				}
			}
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Closing the window while reading stops it, and the scanner always learns that
				// reading is over.
				Stop();
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Ends reading: the timer stops, idle polling resumes, and Finished is raised once.
		/// </summary>
		private void Stop()
		{
			// Runs once per start: a second call, from Dispose after the Stop button for example,
			// skips this block.
			if (started)
			{
				started = false;
				idleTimer.Stop();
				stopButton.Enabled = false;
				scanner.StartIdle();
				scanner.MainForm.PopStatusMessage(statusMessageId);

				// Refused blocks advance dataSize but keep 0xFFFF, so they are not counted: with 4
				// blocks tried and 1 refused, dataSize is 64, count is 48 and the label ends at
				// 0x003F.
				int count = 0;
				for (int i = 0; i < dataSize; i++)
					if (data[i] <= 0xFF)
						count++;
				actionLabel.Text = String.Format("{0} bytes of {1} read from 0x0000 to 0x{2:X4}",
					count, memoryName, Math.Max(dataSize - 1, 0));
			}
			// Kept apart from started, so Finished fires exactly once, even when reading never
			// began.
			if (!finished)
			{
				finished = true;
				if (Finished != null)
					Finished(this, EventArgs.Empty);
			}
		}


		private void stopButton_Click(object sender, EventArgs e)
		{
			try
			{
				Stop();
			}
			catch (Exception ex)
			{
				Close();
				scanner.MainForm.HandleException("Could not stop reading " + memoryName, ex);
			}
		}


		/// <summary>
		/// Reads blocks for about 50 ms per tick, so the window stays responsive. Status 0x100 (not
		/// available) marks the end of the memory. Addresses the unit refuses otherwise (status
		/// above 0x100, such as a protected range) stay marked as not read; a link failure aborts.
		/// </summary>
		private void idleTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				StringBuilder text = new StringBuilder();
				bool end = false;
				// Subtracting TickCount values gives the elapsed milliseconds even across its
				// wrap.
				int startTime = Environment.TickCount;
				// One buffer is reused for every request; its bytes are copied into data before
				// the next read.
				byte[] block = new byte[BlockSize];
				do
				{
					byte checksum;
					MonoComm.Status status;
					if (kind == DataFormKind.Ram)
						status = MonoComm.Vag.GetRamData((ushort)dataSize, BlockSize, out checksum, block);
					else
						if (kind == DataFormKind.Eprom)
						status = MonoComm.Vag.GetEpromData((ushort)dataSize, BlockSize, out checksum, block);
					else
						status = MonoComm.Vag.GetEepromData((ushort)dataSize, BlockSize, out checksum, block);

					if (status == MonoComm.Status.Success)
					{
						// Each row starts with a line break and the address, for example "  0010 :
						// 3A 00 ...", so no break trails the last row.
						text.AppendFormat("\r\n  {0:X4} : ", dataSize);
						for (int i = 0; i < BlockSize; i++)
						{
							data[dataSize + i] = block[i];
							text.AppendFormat(" {0:X2}", block[i]);
						}
					}
					else
						if (status == MonoComm.Status.NotAvailable)
					{
						// The break skips the increment below, so dataSize stops at the first
						// unavailable address.
						end = true;
						break;
					}
					else
						if (status < MonoComm.Status.Error)
						throw new MonoComm.Exception(status);

					// Reached after a success and after a refused block (a status at or above
					// Error); a status below Error has already thrown, so reading moves past
					// refused ranges but not past link failures.
					dataSize += BlockSize;
				}
				while ((dataSize < DataSize) && (Environment.TickCount - startTime < 50));

				// The whole tick's rows are appended at once instead of one AppendText per block.
				if (text.Length != 0)
					richTextBox.AppendText(text.ToString());

				// Otherwise the bar shows the addresses covered, for example 0x2000 of 0x10000,
				// one eighth.
				if (end || (dataSize == DataSize))
				{
					progressBar.Value = progressBar.Maximum;
					Stop();
				}
				else
					progressBar.Value = dataSize;
			}
			catch (Exception ex)
			{
				Close();
				scanner.MainForm.HandleException("Could not read " + memoryName, ex);
			}
		}


		private void dataMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			dataWrapMenuItem.Checked = richTextBox.WordWrap;
			dataCopyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
			dataSelectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
			dataSaveAsMenuItem.Enabled = finished;
		}


		/// <summary>
		/// Re-enabled on close so Ctrl+C and Ctrl+S still work while the menu is shut; each click
		/// handler checks its own condition again.
		/// </summary>
		private void dataMenuItem_DropDownClosed(object sender, EventArgs e)
		{
			dataCopyMenuItem.Enabled = true;
			dataSelectAllMenuItem.Enabled = true;
			dataSaveAsMenuItem.Enabled = true;
		}


		private void contextMenu_Opening(object sender, CancelEventArgs e)
		{
			wrapMenuItem.Checked = richTextBox.WordWrap;
			copyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
			selectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
			saveAsMenuItem.Enabled = finished;
		}


		private void wrapMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				Application.Update();

				richTextBox.WordWrap = !richTextBox.WordWrap;
			}
			catch (Exception ex)
			{
				Close();
				scanner.MainForm.HandleException("Could not change wrap mode", ex);
			}
		}


		private void copyMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Checked again because the shortcut can fire while the item is enabled with
				// nothing selected.
				if (richTextBox.SelectionLength != 0)
				{
					Application.Update();

					richTextBox.Copy();
				}
			}
			catch (Exception ex)
			{
				scanner.MainForm.HandleException("Could not copy " + memoryName, ex);
			}
		}


		private void selectAllMenuItem_Click(object sender, EventArgs e)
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
			catch (Exception ex)
			{
				scanner.MainForm.HandleException("Could not select all " + memoryName, ex);
			}
		}


		private void saveAsMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// The data is saved only once reading has stopped.
				if (finished)
				{
					Application.Update();

					SaveFileDialog saveFileDialog = new SaveFileDialog();
					saveFileDialog.Title = " Save " + memoryName;
					saveFileDialog.Filter = "Binary Files (*.bin)|*.bin|Intel HEX Files (*.hex)|*.hex|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
					saveFileDialog.FilterIndex = 1;

					DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog,
						ShowDialogOptions.Throw);
					// Any result other than Cancel goes on to save.
					if (result == DialogResult.Cancel)
						return;

					Save(saveFileDialog.FileName);
				}
			}
			catch (Exception ex)
			{
				scanner.MainForm.HandleException("Could not save " + memoryName, ex);
			}
		}


		/// <summary>
		/// An existing file is replaced through a .tmp file, so a failed write leaves it intact.
		/// </summary>
		private void Save(string fileName)
		{
			// The extension keeps its dot and case, for example ".HEX" from "dump.HEX"; Write
			// compares it ignoring case.
			string fileType = Path.GetExtension(fileName);
			if (File.Exists(fileName))
			{
				// "dump.bin" is written as "dump.bin.tmp"; FileMode.Create overwrites a leftover
				// temp file.
				string tmpFileName = fileName + ".tmp";
				FileStream fileStream = new FileStream(tmpFileName, FileMode.Create,
					FileAccess.Write, FileShare.Read, 4096);
				try
				{
					// The stream is closed before File.Replace, which swaps the finished temp file
					// in with no backup.
					using (fileStream)
						Write(fileType, fileStream);
					File.Replace(tmpFileName, fileName, null);
				}
				catch
				{
					// Only the temp file is removed, and the existing file stays as it was.
					File.Delete(tmpFileName);
					throw;
				}
			}
			else
			{
				// CreateNew throws if the file appeared after the Exists check instead of
				// overwriting it; it sits outside the try, so that failure deletes nothing.
				FileStream fileStream = new FileStream(fileName, FileMode.CreateNew,
					FileAccess.Write, FileShare.Read, 4096);
				try
				{
					using (fileStream)
						Write(fileType, fileStream);
				}
				catch
				{
					// Removes the partly written or empty new file, for example after an
					// unsupported extension.
					File.Delete(fileName);
					throw;
				}
			}
		}


		/// <summary>
		/// The extension picks the format: .bin, .hex or .txt. Any other extension throws.
		/// </summary>
		private void Write(string fileType, FileStream fileStream)
		{
			using (DataWriter dataWriter = new DataWriter(fileStream))
			{
				// The array is passed whole with dataSize, so cells above 0xFF mark refused blocks
				// to DataWriter.
				if (String.Equals(fileType, ".bin", StringComparison.OrdinalIgnoreCase))
					dataWriter.Write(0x0000, dataSize, data);
				else
					if (String.Equals(fileType, ".hex", StringComparison.OrdinalIgnoreCase))
					dataWriter.WriteIntelHex(0x0000, dataSize, data, BlockSize);
				else
					if (String.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
					dataWriter.WriteText(0x0000, dataSize, data, BlockSize);
				else
					throw new Exception(String.Format("Unsupported file type '{0}'", fileType));
			}
		}
	}
}
