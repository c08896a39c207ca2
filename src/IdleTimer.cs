using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Timer whose ticks run on the UI thread. A tick that comes while the Tick handler still runs
	/// (for example while it shows a message box) is dropped, and Enabled stays true meanwhile. No
	/// tick is raised after Stop.
	/// </summary>
	public class IdleTimer : Timer
	{
		private bool ticking;

		public IdleTimer()
		{
		}

		public IdleTimer(IContainer container) : base(container)
		{
		}

		protected override void OnTick(EventArgs e)
		{
			if (ticking || !Enabled)
				return;
			ticking = true;
			try
			{
				base.OnTick(e);
			}
			finally
			{
				ticking = false;
			}
		}
	}
}
