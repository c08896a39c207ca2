using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Strip of buttons and fields docked at the top (or bottom) of a window, above its graph.
	/// </summary>
	public class ToolPanel : Panel
	{
	}
}
