/*
 * Defines a fixed-size dialog without maximize, minimize or icon that centers on its parent, stays
 * off the taskbar and paints buffered.
 */
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace MonoScan
{
	public class DialogForm : Form
	{
		public DialogForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			SuspendLayout();

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(369, 227);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "DialogForm";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;

			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Prevent flicker while drawing.
		/// </summary>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				// Sets WS_EX_COMPOSITED, so the window and its child controls are painted into one
				// off-screen buffer.
				cp.ExStyle |= 0x02000000; // draw from buffer
				return cp;
			}
		}
	}
}
