/*
 * Paints menus and tool strips in a flat, classic 3D style, taking every colour from a
 * ToolStripStandardColorTable. Only drop-downs get a raised border. Top-level items look sunken
 * when pressed and filled when selected, and drop-down items get an inset selection fill. Checked
 * items get a two-tone frame from DrawBorder3D. Disabled images and text go through the
 * ControlPaint disabled routines, with a background colour matching what was painted behind them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan
{
	public class ToolStripStandardRenderer : ToolStripProfessionalRenderer
	{
		/// <summary>
		/// Takes the concrete table type, so the cast in ColorTable cannot fail for tables supplied
		/// through this constructor.
		/// </summary>
		public ToolStripStandardRenderer(ToolStripStandardColorTable toolStripStandardColorTable)
			: base(toolStripStandardColorTable)
		{
		}

		public new ToolStripStandardColorTable ColorTable
		{
			get { return (ToolStripStandardColorTable)base.ColorTable; }
		}

		/// <summary>
		/// The base is not called, so strips that are not drop-downs get no border at all.
		/// </summary>
		protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
		{
			ToolStripDropDown toolStripDropDown = e.ToolStrip as ToolStripDropDown;
			if (toolStripDropDown != null)
				ControlPaint.DrawBorder3D(e.Graphics, e.AffectedBounds, Border3DStyle.Raised);
		}

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			ToolStripItem item = e.Item;
			if (!item.IsOnDropDown)
			{
				// The rectangle starts at 0,0 and covers the whole item.
				Rectangle rect = new Rectangle(0, 0, item.Width, item.Height);
				if (item.Pressed)
				{
					Color c = ColorTable.MenuItemPressedGradientBegin;
					// With the shipped table this colour is Color.Empty, so only the sunken border
					// is drawn.
					if (c != Color.Empty)
						using (SolidBrush b = new SolidBrush(c))
							e.Graphics.FillRectangle(b, rect);
					ControlPaint.DrawBorder3D(e.Graphics, rect, Border3DStyle.SunkenOuter);
				}
				else if (item.Selected) 
					using (SolidBrush b = new SolidBrush(ColorTable.MenuItemSelectedGradientBegin))
						e.Graphics.FillRectangle(b, rect);
			}
			else
			{
				if (item.Selected)
				{
					// Insets the fill 2 pixels from the left and 1 from the right; for a 100-pixel
					// item it spans x 2 to 98 (width 97).
					Rectangle rect = new Rectangle(2, 0, item.Width - 3, item.Height);
					using (SolidBrush b = new SolidBrush(ColorTable.MenuItemSelectedGradientBegin))
						e.Graphics.FillRectangle(b, rect);
				}
			}
		}

		protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
		{
			ToolStripMenuItem item = e.Item as ToolStripMenuItem;
			if (item != null && item.Checked)
			{
				Rectangle rect = e.ImageRectangle;
				// Grows the frame one pixel on each side, so an image at (4,2,16,16) gets a frame
				// at (3,1,18,18).
				Rectangle frameRect = new Rectangle(rect.Left - 1, e.ImageRectangle.Top - 1, e.ImageRectangle.Width + 2, e.ImageRectangle.Height + 2);
				DrawBorder3D(e.Graphics, frameRect);
			}

			ToolStripItem toolStripItem = e.Item;
			if (toolStripItem.Enabled)
				e.Graphics.DrawImage(e.Image, e.ImageRectangle);
			else
			{
				// Matches the background under the image: the combined selection and margin colour
				// when selected, otherwise the plain margin colour.
				Color transparentColor;
				if (toolStripItem.Selected)
					transparentColor = Colors.Combine(ColorTable.MenuItemSelectedGradientBegin, ColorTable.ImageMarginGradientBegin);
				else
					transparentColor = ColorTable.ImageMarginGradientBegin;
				ControlPaint.DrawImageDisabled(e.Graphics, e.Image, e.ImageRectangle.Left, e.ImageRectangle.Top, transparentColor);
			}
		}

		protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
		{
			ToolStripItem toolStripItem = e.Item;

			Rectangle rect = e.ImageRectangle;
			// Uses the same one-pixel-larger frame as checked images in OnRenderItemImage.
			Rectangle frameRect = new Rectangle(rect.Left - 1, e.ImageRectangle.Top - 1, e.ImageRectangle.Width + 2, e.ImageRectangle.Height + 2);
			DrawBorder3D(e.Graphics, frameRect);

			Color transparentColor;
			if (toolStripItem.Selected)
				transparentColor = Colors.Combine(ColorTable.MenuItemSelectedGradientBegin, ColorTable.ImageMarginGradientBegin);
			else
				transparentColor = ColorTable.ImageMarginGradientBegin;
			ControlPaint.DrawMenuGlyph(e.Graphics, e.ImageRectangle, MenuGlyph.Checkmark, Color.Black, transparentColor);
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			ToolStripItem item = e.Item;
			if (item.Enabled)
			{
				Color color;
				// On top-level items the pressed state outranks selected; drop-down items never
				// use the pressed colour.
				if (item.IsOnDropDown)
				{
					if (item.Selected)
						color = ColorTable.MenuItemSelected;
					else
						color = ColorTable.MenuItem;
				}
				else if (item.Pressed)
					color = ColorTable.MenuItemPressed;
				else if (item.Selected)
					color = ColorTable.MenuItemSelected;
				else
					color = ColorTable.MenuItem;
				TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, color, e.TextFormat);
			}
			else
			{
				// Matches the background painted behind the text, so the disabled effect blends
				// with it.
				Color backColor;
				if (item.Selected)
					backColor = ColorTable.MenuItemSelectedGradientBegin;
				else
					backColor = ColorTable.ToolStripDropDownBackground;
				ControlPaint.DrawStringDisabled(e.Graphics, e.Text, e.TextFont, backColor, e.TextRectangle, e.TextFormat);
			}
		}

		protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
		{
			ToolStripItem item = e.Item;
			if (e.Vertical)
			{
				// A 2-pixel line centred on the item; with a width of 7 it starts at x = 2.
				Rectangle rect = new Rectangle(item.Width / 2 - 1, 0, 2, item.Height);
				ControlPaint.DrawBorder3D(e.Graphics, rect, Border3DStyle.SunkenOuter);
			}
			else
			{
				Rectangle rect;
				ToolStripDropDown toolStripDropDown = e.ToolStrip as ToolStripDropDown;
				// In a drop-down the line spans the display rectangle, not just the item; with a
				// height of 7 it sits at y = 2.
				if (toolStripDropDown != null)
					rect = new Rectangle(toolStripDropDown.DisplayRectangle.Left, item.Height / 2 - 1, toolStripDropDown.DisplayRectangle.Width, 2);
				else
					rect = new Rectangle(0, item.Height / 2 - 1, item.Width, 2);
				ControlPaint.DrawBorder3D(e.Graphics, rect, Border3DStyle.SunkenOuter);
			}
		}

		/// <summary>
		/// Draws the dark top and left edges and the light right and bottom edges, giving a sunken
		/// look; Right and Bottom equal Left+Width and Top+Height.
		/// </summary>
		private void DrawBorder3D(Graphics graphics, Rectangle rectangle)
		{
			using (Pen p = new Pen(ColorTable.CheckMarkBorderDark))
			{
				graphics.DrawLine(p, rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Top);
				graphics.DrawLine(p, rectangle.Left, rectangle.Top, rectangle.Left, rectangle.Bottom);
			}

			using (Pen p = new Pen(ColorTable.CheckMarkBorderLight))
			{
				graphics.DrawLine(p, rectangle.Right, rectangle.Top, rectangle.Right, rectangle.Bottom);
				graphics.DrawLine(p, rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Bottom);
			}
		}
	}
}
