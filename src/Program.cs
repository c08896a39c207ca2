using System;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// The entry point: builds the main window and runs it.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			// Inside the MonoScan namespace, Application is MonoScan.Application, so the Windows
			// Forms one is named in full.
			System.Windows.Forms.Application.EnableVisualStyles();
			ToolStripManager.Renderer = new ToolStripStandardRenderer(new ToolStripStandardColorTable());

			MainForm mainForm;
			try
			{
				mainForm = new MainForm();
			}
			catch (Exception ex)
			{
				// MainForm does not exist yet, so the message box is shown without it: why the
				// program cannot start (for example MonoScan.xml missing or of another schema
				// version).
				using (MessageForm messageForm = new MessageForm("MonoScan", ex.Message, MessageFormIcon.Error, MessageFormButtons.Ok))
				{
					messageForm.ShowDialog();
				}
				return;
			}
			System.Windows.Forms.Application.Run(mainForm);
		}
	}
}
