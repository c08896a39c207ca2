using System;
using System.IO;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Shows a text file that a window saved: .rtf as rich text, any other as plain text.
	/// </summary>
	public class FileTextForm : ChildForm
	{
		private RichTextBox richTextBox;

		/// <summary>
		/// mainForm may be null (PrepareForms); the text window needs nothing from it.
		/// </summary>
		public FileTextForm(MainForm mainForm)
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.richTextBox = new RichTextBox();
			this.SuspendLayout();
			// 
			// richTextBox
			// 
			this.richTextBox.Dock = DockStyle.Fill;
			this.richTextBox.Name = "richTextBox";
			this.richTextBox.ReadOnly = true;
			this.richTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.richTextBox.TabIndex = 0;
			this.richTextBox.WordWrap = false;
			// 
			// FileTextForm
			// 
			this.Controls.Add(this.richTextBox);
			this.Name = "FileTextForm";
			this.Text = " Text";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Loads the file; a missing or unreadable file throws.
		/// </summary>
		public void Execute(string path)
		{
			_ = richTextBox.Handle; // Mono drops the formatting of text written before the handle exists
			if (string.Equals(Path.GetExtension(path), ".rtf", StringComparison.OrdinalIgnoreCase))
			{
				richTextBox.LoadFile(path, RichTextBoxStreamType.RichText);
			}
			else
			{
				richTextBox.LoadFile(path, RichTextBoxStreamType.PlainText);
			}
			Text = " " + Path.GetFileName(path);
		}
	}
}
