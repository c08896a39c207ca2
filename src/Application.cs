using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Program-wide helpers. Inside the MonoScan namespaces this class is found before
	/// System.Windows.Forms.Application.
	/// </summary>
	public static class Application
	{
		/// <summary>
		/// Paints whatever is pending in every open window and its controls, so the screen is
		/// current before work that may block or open a dialog.
		/// </summary>
		public static void Update()
		{
			FormCollection forms = System.Windows.Forms.Application.OpenForms;
			Form[] openForms = new Form[forms.Count];
			// Copied first: updating may open or close forms.
			((ICollection)forms).CopyTo(openForms, 0);
			foreach (Form form in openForms)
			{
				UpdateControl(form);
			}
		}

		private static void UpdateControl(Control control)
		{
			if (!control.IsHandleCreated || !control.Visible)
				return;
			control.Update();
			foreach (Control child in control.Controls)
			{
				// MDI children and other forms are open forms themselves.
				if (!(child is Form))
					UpdateControl(child);
			}
		}

		/// <summary>
		/// The folder of MonoScan.exe, which holds MonoScan.xml, MonoScan.cfg and the manuals.
		/// </summary>
		public static string InstallationFolder
		{
			get { return StartupPath; }
		}

		public static string StartupPath
		{
			get { return Path.GetDirectoryName(typeof(Application).Assembly.Location); }
		}

		/// <summary>
		/// An off-screen buffer for one paint; an empty size (a minimised window) gets 1x1.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height)
		{
			return new Bitmap(width > 0 ? width : 1, height > 0 ? height : 1);
		}

		public static void DestroyBitmap(Bitmap bitmap)
		{
			if (bitmap != null)
				bitmap.Dispose();
		}
	}
}
