using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan
{
	#if !MONO
	/// <summary>
	/// Child form that redraws the entire window on resize
	/// </summary>
	public class ChildForm : Form
	{
		private Icon smallIcon;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChildForm"/> class.
		/// </summary>
		public ChildForm()
		{
			InitializeComponent();

			smallIcon = new Icon(Icon, SystemInformation.SmallIconSize); // requires not using .ico files
			SetStyle(ControlStyles.AllPaintingInWmPaint, true); // avoids flicker from full redraws
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ChildForm));
			this.SuspendLayout();
			// 
			// ChildForm
			// 
			AutoScaleBaseSize = new Size(5, 13);
			ClientSize = new Size(590, 271);
			Icon = ((Icon)(resources.GetObject("$this.Icon")));
			Name = "ChildForm";
			ShowInTaskbar = false; // avoids messing with Alt+Tab list
			StartPosition = FormStartPosition.Manual; // avoids resetting forms to mouse each time
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Gets the required creation parameters when the control handle is created.
		/// </summary>
		/// <value>Hook for required parameters.</value>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams createParams = base.CreateParams;
				createParams.ClassStyle |= Win32.CS_HREDRAW | Win32.CS_VREDRAW;
				return createParams;
			}
		}

		/// <summary>
		/// This method is invoked when a window is created.
		/// </summary>
		/// <param name="e">EventArgs containing data pertaining to created window.</param>
		protected override void OnHandleCreated(EventArgs e)
		{
			// WM_SETICON, ICON_SMALL (the TaskBar button for minimized windows)
			Win32.SendMessage(Handle, 0x0080, new UIntPtr(0), smallIcon.Handle);
			base.OnHandleCreated(e);
		}

		/// <summary>
		/// This method is invoked when the form is resized.
		/// </summary>
		/// <param name="e">EventArgs containing data pertaining to the resize operation.</param>
		protected override void OnResize(EventArgs e)
		{
			string oldText = Text;
			if (oldText.Length > 0)
			{
				if (WindowState == FormWindowState.Maximized || (Parent != null && Bounds.Contains(Parent.ClientRectangle)))
				{
					if (oldText[0] == ' ')
					{
						Text = oldText.Remove(0, 1);
					}
				}
				else
				{
					if (oldText[0] != ' ')
					{
						Text = oldText.Insert(0, " ");
					}
				}
			}

			base.OnResize(e);
		}

		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the
		/// <see cref="Control"/> is reclaimed by garbage collection.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// Mono's MDI client disposes a closed child and Form.WmClose disposes it again; a second
			// pass would raise Disposed twice (the scanners pop their status messages there).
			if (IsDisposed)
				return;
			if (disposing)
			{
				// Clean up any components being used.
				if (smallIcon != null)
				{
					smallIcon.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
	#endif
}
