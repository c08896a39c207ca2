using System;
using System.IO;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Shows a graph that a graph window saved as .msg: the window caption written with
	/// BinaryWriter.Write(string), then the graph in ZoneGraph's binary format.
	/// </summary>
	public class FileGraphForm : ChildForm
	{
		private MainForm mainForm;
		private ZoneGraph zoneGraph;

		/// <summary>
		/// mainForm may be null (PrepareForms); the graph then keeps its own display defaults.
		/// </summary>
		public FileGraphForm(MainForm mainForm)
		{
			this.mainForm = mainForm;

			InitializeComponent();

			if (mainForm != null)
			{
				ApplySettings();
				mainForm.SettingsChanged += new EventHandler(OnSettingsChanged);
			}
		}

		private void InitializeComponent()
		{
			this.zoneGraph = new ZoneGraph();
			this.SuspendLayout();
			// 
			// zoneGraph
			// 
			this.zoneGraph.Dock = DockStyle.Fill;
			this.zoneGraph.Name = "zoneGraph";
			this.zoneGraph.TabIndex = 0;
			this.zoneGraph.TabStop = true;
			// 
			// FileGraphForm
			// 
			this.Controls.Add(this.zoneGraph);
			this.Name = "FileGraphForm";
			this.Text = " Graph";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Loads the file; a file that is not a saved graph throws.
		/// </summary>
		public void Execute(string path)
		{
			string caption;
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (BinaryReader binaryReader = new BinaryReader(fileStream))
				{
					caption = binaryReader.ReadString();
					zoneGraph.Read(binaryReader);
				}
			}
			Text = " " + caption + " - " + Path.GetFileName(path);
		}

		private void ApplySettings()
		{
			zoneGraph.BlackBackground = mainForm.GraphBlackBackground;
			zoneGraph.CursorType = mainForm.GraphCursorType;
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			ApplySettings();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (mainForm != null)
				{
					mainForm.SettingsChanged -= new EventHandler(OnSettingsChanged);
				}
			}
			base.Dispose(disposing);
		}
	}
}
