/*
 * Adds the PCSU1000 device to the main form's Scope menu. The menu offers a multimeter window, an
 * oscilloscope window and a toggle for the device's own view. Three flags record what is open:
 * opening a window sets its flag, and that window's Disposed handler clears it. Both click
 * handlers refuse to open a window while either flag is set. The constructor builds the menu and
 * hides the device view, and Dispose closes the forms and takes the menu down again.
 */
using System;
using System.Windows.Forms;

namespace MonoScan.Scanners.Velleman.Pcsu1000
{
	public class Scanner: MonoScan.Scanners.Scanner
	{
		public Scanner(MainForm mainForm): base(mainForm, 1000)
		{
			ToolStripMenuItem	scopeMenuItem;

			scopeMenuItem = mainForm.ScopeMenuItem;
			scopeMenuItem.Text = "Scope";
			scopeMenuItem.DropDownClosed += new System.EventHandler(scopeMenuItem_DropDownClosed);
			scopeMenuItem.DropDownOpening += new System.EventHandler(scopeMenuItem_DropDownOpening);

			scopeMultimeterMenuItem = new ToolStripMenuItem();
			scopeMultimeterMenuItem.Text = "Multimeter   ";
			scopeMultimeterMenuItem.ShortcutKeys = Keys.F12;
			scopeMultimeterMenuItem.Click += new System.EventHandler(scopeMultimeterMenuItem_Click);

			scopeOscilloscopeMenuItem = new ToolStripMenuItem();
			scopeOscilloscopeMenuItem.Text = "Oscilloscope";
			scopeOscilloscopeMenuItem.Click += new System.EventHandler(scopeOscilloscopeMenuItem_Click);


			ToolStripSeparator		separatorMenuItem;
			separatorMenuItem = new ToolStripSeparator();

			scopeVellemanMenuItem = new ToolStripMenuItem();
			scopeVellemanMenuItem.Text = "Velleman";
			scopeVellemanMenuItem.Click += new System.EventHandler(scopeVellemanMenuItem_Click);

			scopeMenuItem.DropDownItems.AddRange(new ToolStripItem[] {scopeMultimeterMenuItem, scopeOscilloscopeMenuItem, separatorMenuItem, scopeVellemanMenuItem});

			scopeMenuItem.Visible = true;

			// The device view starts hidden so that it agrees with velleman being false below.
			global::Velleman.Pcsu1000.Show(false);
			oscilloscope = false;
			multimeter = false;
			velleman = false;
		}

		protected override void Dispose(bool disposing)
		{
			// Each cleanup step has its own try, so a failure while closing forms does not stop
			// the menu teardown. Errors in either step are ignored.
			if (disposing) {
				try {
					CloseAllForms();
				}
				catch {
				}

				try {
					ToolStripMenuItem	scopeMenuItem;

					scopeMenuItem = mainForm.ScopeMenuItem;
					scopeMenuItem.Visible = false;
					scopeMenuItem.DropDownItems.Clear();
					// A new delegate for the same instance and method compares equal, so this
					// removes the handler added in the constructor.
					scopeMenuItem.DropDownClosed -= new System.EventHandler(scopeMenuItem_DropDownClosed);
					scopeMenuItem.DropDownOpening -= new System.EventHandler(scopeMenuItem_DropDownOpening);
				}
				catch {
				}
			}

         base.Dispose (disposing);
      }


		private	void	scopeMenuItem_DropDownOpening(object sender, System.EventArgs e)
		{
			// While either window is open, both items are disabled, so the menu shows that only
			// one window can be open at a time.
			scopeMultimeterMenuItem.Enabled = !oscilloscope  &&  !multimeter;
			scopeOscilloscopeMenuItem.Enabled = !oscilloscope  &&  !multimeter;
			scopeVellemanMenuItem.Checked = velleman;
		}


		private	void	scopeMenuItem_DropDownClosed(object sender, System.EventArgs e)
		{
			// The items are enabled again once the menu closes. The click handlers still check the
			// flags themselves, so a click that arrives outside the menu cannot open a second
			// window.
			scopeMultimeterMenuItem.Enabled = true;
			scopeOscilloscopeMenuItem.Enabled = true;
		}


		private	void	scopeMultimeterMenuItem_Click(object sender, System.EventArgs e)
		{
			try {
				if (!oscilloscope  &&  !multimeter) {
					Application.Update();

					MultimeterForm    multimeterForm = new MultimeterForm(this);
					try {
						multimeterForm.Execute();

						// The flag and the Disposed handler are set only after Execute and AddForm
						// succeed. On failure the form is disposed before the handler is attached,
						// so the flag stays false, and the rethrow reaches the outer catch.
						AddForm(multimeterForm, 75, 75, FormWindowState.Normal);
						multimeterForm.Disposed += new System.EventHandler(multimeterForm_Disposed);
						multimeter = true;
					}
					catch {
						multimeterForm.Dispose();
						throw;
					}
				}
			}
			catch (Exception ex) {
				mainForm.HandleException("Could not open multimeter", ex);
			}
		}


		private	void	multimeterForm_Disposed(object sender, System.EventArgs e)
		{
			multimeter = false;
		}


		private	void	scopeOscilloscopeMenuItem_Click(object sender, System.EventArgs e)
		{
			try {
				if (!oscilloscope  &&  !multimeter) {
					Application.Update();

					OscilloscopeForm    oscilloscopeForm = new OscilloscopeForm(this);
					try {
						oscilloscopeForm.Execute();

						// Unlike the multimeter, the oscilloscope opens maximized.
						AddForm(oscilloscopeForm, 75, 75, FormWindowState.Maximized);
						oscilloscopeForm.Disposed += new System.EventHandler(oscilloscopeForm_Disposed);
						oscilloscope = true;
					}
					catch {
						oscilloscopeForm.Dispose();
						throw;
					}
				}
			}
			catch (Exception ex) {
				mainForm.HandleException("Could not open oscilloscope", ex);
			}
		}


		private	void	oscilloscopeForm_Disposed(object sender, System.EventArgs e)
		{
			oscilloscope = false;
		}


		private	void	scopeVellemanMenuItem_Click(object sender, System.EventArgs e)
		{
			try {
				Application.Update();

				// The flag flips only after Show returns. If Show throws, velleman still matches
				// the last view that was shown.
				global::Velleman.Pcsu1000.Show(!velleman);
				velleman = !velleman;
			}
			catch (Exception ex) {
				mainForm.HandleException("Could not switch Velleman view", ex);
			}
		}


		private	ToolStripMenuItem	scopeMultimeterMenuItem;
		private	ToolStripMenuItem	scopeOscilloscopeMenuItem;
		private	ToolStripMenuItem	scopeVellemanMenuItem;

		/// <summary>
		/// These flags are set by the click handlers and cleared by the Disposed handlers. The
		/// Scope menu reads them when it opens.
		/// </summary>
		private	bool	multimeter;
		private	bool	oscilloscope;
		private	bool	velleman;
	}
}
