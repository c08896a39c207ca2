/*
 * Base for scanners that owns two timers and a list of the main form's MDI child forms. Execute
 * starts both timers: the idle timer calls the virtual OnIdle, and the active timer calls
 * SetThreadExecutionState once a minute. StopIdle and StartIdle nest by counting, and forms stay
 * tracked until they are disposed.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace MonoScan.Scanners
{
	public class Scanner : IDisposable
	{
		protected MainForm mainForm;

		//Idle counters
		protected IdleTimer idleTimer;
		protected int idleTimerInterval;
		/// <summary>
		/// Nesting depth of StopIdle calls; zero means nothing is holding the idle timer stopped.
		/// </summary>
		protected int idleStopCount;
		protected IdleTimer activeTimer;
		private ArrayList formArrayList;

		public Scanner(MainForm mainForm, int idleInterval)
		{
			this.mainForm = mainForm;

			idleTimer = new IdleTimer();
			idleTimer.Tick += new EventHandler(idleTimer_Tick);
			idleTimerInterval = idleInterval;
			idleTimer.Interval = idleInterval;
			idleStopCount = 0;

			activeTimer = new IdleTimer();
			activeTimer.Tick += new EventHandler(activeTimer_Tick);
			activeTimer.Interval = 60000;

			formArrayList = new ArrayList();
		}

		public MainForm MainForm
		{
			get 
			{ 
				return mainForm; 
			}
		}

		public virtual void Execute()
		{
			idleTimer.Start();
			activeTimer.Start();
		}

		public int IdleInterval
		{
			get { return idleTimerInterval; }
			set 
			{ 
				if (value != idleTimerInterval)
				{
					idleTimerInterval = value;
					// A running timer keeps its old interval, and OnIdle applies the new value on
					// its next tick.
					if (!idleTimer.Enabled)
					{
						idleTimer.Interval = value;
					}
				}
			}
		}

		public void StopIdle()
		{
			if (idleStopCount == 0)
			{
				idleTimer.Stop();
			}
			// Two StopIdle calls stop the timer once, and it restarts only after two StartIdle
			// calls.
			idleStopCount ++;
		}

		public void StartIdle()
		{
			// An unmatched StartIdle throws rather than letting the count go negative.
			if (idleStopCount == 0)
			{
				throw new InvalidOperationException("Invalid idle control");
			}
			idleStopCount --;
			if (idleStopCount == 0)
			{
				idleTimer.Start();
			}
		}

		protected virtual void OnIdle()
		{
			// Throws when OnIdle is called while the idle timer is not enabled.
			if (!idleTimer.Enabled)
			{
				throw new InvalidOperationException("Invalid idle control");
			}
			if (idleTimer.Interval != idleTimerInterval)
			{
				idleTimer.Interval = idleTimerInterval;
			}
		}

		private void idleTimer_Tick(object sender, EventArgs e)
		{
			OnIdle();
		}

		private void activeTimer_Tick(object sender, EventArgs e)
		{
			Win32.SetThreadExecutionState(2u);
		}

		protected void AddForm(Form form)
		{
			// Only the location (14, 14) is applied, so the zero size is ignored.
			form.SetBounds(14, 14, 0, 0, BoundsSpecified.Location);
			formArrayList.Add(form);
			form.Disposed += new EventHandler(form_Disposed);
			form.MdiParent = mainForm;
			form.Show();
		}

		protected void AddForm(Form form, int width, int height, FormWindowState formWindowState)
		{
			// Width and height are percentages of the main form's client area, so 50 on an
			// 800-pixel-wide client gives 400.
			form.SetBounds(14, 14, 
				width * mainForm.ClientRectangle.Width / 100,
				height * mainForm.ClientRectangle.Height / 100);
			formArrayList.Add(form);
			form.Disposed += new EventHandler(form_Disposed);
			form.MdiParent = mainForm;
			form.WindowState = formWindowState; // Mono loses the bounds of a form maximised before its MdiParent is set
			form.Show();
		}

		protected void CloseAllForms()
		{
			// Iterates a copy because closing a form can dispose it, and form_Disposed then
			// removes it from the list.
			Form[] formsToClose = (Form[])formArrayList.ToArray(typeof(Form));
			for (int i = formsToClose.Length - 1; i >= 0; i--)
			{
				formsToClose[i].Close();
			}
		}

		protected Form[] Forms
		{
			get { return (Form[])formArrayList.ToArray(typeof(Form)); }
		}

		private void form_Disposed(object sender, EventArgs e)
		{
			for (int i = formArrayList.Count - 1; i >= 0; i--)
			{
				if (formArrayList[i] == sender)
				{
					formArrayList.RemoveAt(i);
					break;
				}
			}
		}

		#region IDisposable Members

		~Scanner()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The timers are released only on an explicit Dispose, not from the finalizer.
			if (disposing)
			{
				if (activeTimer != null)
				{
					activeTimer.Dispose();
				}
				if (idleTimer != null)
				{
					idleTimer.Dispose();
				}
			}
		}
		#endregion
	}
}
