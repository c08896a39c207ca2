/*
 * Supplies the flat, system-colour palette that ToolStripStandardRenderer paints with. Bars and
 * drop-downs take the system menu-bar colour, and the image margin is a fixed grey. Selection
 * colours are derived from the active-caption colours through Colors.Average. The pressed colours
 * are Color.Empty, which tells the renderer to skip the fill. The extra virtual members give the
 * check-frame and text colours that the base table does not define.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan
{
	public class ToolStripStandardColorTable : ProfessionalColorTable
	{
		public override Color MenuStripGradientBegin
		{
			get { return SystemColors.MenuBar; }
		}

		public override Color MenuStripGradientEnd
		{
			get { return SystemColors.MenuBar; }
		}

		public override Color ToolStripDropDownBackground
		{
			get { return SystemColors.MenuBar; }
		}

		public override Color ImageMarginGradientBegin
		{
			get { return Color.FromArgb(255, 169, 169, 169); }
		}

		public override Color ImageMarginGradientMiddle
		{
			get { return Color.FromArgb(255, 169, 169, 169); }
		}

		public override Color ImageMarginGradientEnd
		{
			get { return Color.FromArgb(255, 169, 169, 169); }
		}

		/// <summary>
		/// Dark edge of the frame that DrawBorder3D draws around checked items, used on the top and
		/// left sides.
		/// </summary>
		public virtual Color CheckMarkBorderDark
		{
			get { return Color.FromArgb(255, 128, 128, 128); }
		}

		/// <summary>
		/// Light edge of the same frame, used on the right and bottom sides.
		/// </summary>
		public virtual Color CheckMarkBorderLight
		{
			get { return Color.FromArgb(255, 255, 255, 255); }
		}

		/// <summary>
		/// The renderer reads only this Begin colour for selection fills, disabled-text backgrounds
		/// and disabled-image blending.
		/// </summary>
		public override Color MenuItemSelectedGradientBegin
		{
			get { return Colors.Average(128, SystemColors.ActiveCaption, SystemColors.GradientActiveCaption); }
		}

		public override Color MenuItemSelectedGradientEnd
		{
			get { return Colors.Average(SystemColors.ActiveCaption, SystemColors.GradientActiveCaption); }
		}

		public override Color MenuItemSelected
		{
			get { return SystemColors.MenuText; }
		}

		/// <summary>
		/// Color.Empty here makes the renderer draw a pressed top-level item as a sunken border
		/// with no fill.
		/// </summary>
		public override Color MenuItemPressedGradientBegin
		{
			get { return Color.Empty; }
		}

		public override Color MenuItemPressedGradientMiddle
		{
			get { return Color.Empty; }
		}

		public override Color MenuItemPressedGradientEnd
		{
			get { return Color.Empty; }
		}

		/// <summary>
		/// Text colour of a pressed top-level item, chosen in OnRenderItemText.
		/// </summary>
		public virtual Color MenuItemPressed
		{
			get { return SystemColors.MenuText; }
		}

		public virtual Color MenuItem
		{
			get { return SystemColors.MenuText; }
		}
	}
}
