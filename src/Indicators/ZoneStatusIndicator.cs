/*
 * Draws a panel that shows an integer value as a column of labelled status cells, one per
 * configured bit, plus a bold line with the formatted value. Property setters and the Set*Value
 * methods store state and call UpdatePaint, which recomputes the cached valueText and invalidates.
 * OnPaint then lays out the caption, the cells and the value text from that cached state. Bits
 * builds a mask of described bit positions which, with Length, controls how
 * Configuration.GetValueStatusText formats the value. A double-click switches to a raw view
 * formatted against all 32 bits; string values are shown as they are, other types as NA.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
	/// <summary>
	/// Pairs a bit position of the value with the label drawn in its cell; the Bits setter accepts
	/// only positions 0 to 31.
	/// </summary>
	public struct ZoneStatusBit
	{
		public int Index;
		public string Description;

		public ZoneStatusBit(
			int                      index,
			string                   description)
		{
			this.Index = index;
			this.Description = description;
		}
	}

	public class ZoneStatusIndicator: ZoneIndicator
	{
		/// <summary>
		/// Layout sizes are percentages: the margin is 5% of the bordered area, the corner radius
		/// 20% of the smaller cell side, the cell height 170% of one text line and the cell width
		/// 70% of the inner width.
		/// </summary>
		const int marginPer = 5;		// 5
		const int cornerRadiusPer = 20;	// 20
		const int bitHeightPer = 170;
		const int bitWidthPer = 70;

		protected string                caption;
		/// <summary>
		/// Bit count handed to GetValueStatusText; the setter keeps it between 0 and 32.
		/// </summary>
		private   int                   length;
		private   ZoneStatusBit[]       bits;
		/// <summary>
		/// One set bit per described position; duplicate indices in Bits set the same bit once.
		/// </summary>
		private   uint                  mask;
		/// <summary>
		/// Stored and returned by Code only; nothing in this class reads it.
		/// </summary>
		protected int                   code;
		protected Value                 value;
		/// <summary>
		/// Toggled by double-click; when set, the value is formatted against a mask of all bits
		/// instead of mask.
		/// </summary>
		protected bool					rawView;
		/// <summary>
		/// Cached by UpdatePaint and read by OnPaint and ToString, so every state change has to go
		/// through UpdatePaint.
		/// </summary>
		private   string                valueText;

		public ZoneStatusIndicator()
		{
			InitializeComponent();

			this.caption  = null;
			this.length   = 8;
			this.bits	  = null;
			this.mask	  = 0;
			this.code     = -1;
			this.value    = Value.Null;
			this.rawView  = false;

			// Computes the initial valueText so ToString and the first paint have it.
			this.UpdatePaint();
		}

		private void InitializeComponent()
		{
		}

		[System.ComponentModel.DefaultValue(null)]
		public string Caption
		{
			get { return this.caption; }
			set
			{
				// Only invalidates, since the caption does not enter valueText.
				if (value != this.caption)
				{
					this.caption = value;

					this.Invalidate();
				}
			}
		}

		[System.ComponentModel.DefaultValue(8)]
		public int Length
		{
			get { return this.length; }
			set
			{
				if (value != this.length)
				{
					if (value < 0 || value > 32)
						throw new ArgumentException("Invalid length");

					this.length = value;

					this.UpdatePaint();
				}
			}
		}

		[System.ComponentModel.DefaultValue(null)]
		public ZoneStatusBit[] Bits
		{
			get { return this.bits; }
			set
			{
				// Builds the mask of bit positions that have descriptions; any index outside 0..31
				// rejects the whole array before the current bits change. A null array means no bits.
				uint newMask = 0;
				for (int index = 0; value != null && index < value.Length; index++)
				{
					int bitIndex = value[index].Index;
					if (bitIndex < 0 || bitIndex > 31)
						throw new ArgumentException("Invalid bits array");

					// Example: indices 0, 2 and 2 give a mask of 5.
					newMask |= (uint)(1 << bitIndex);
				}

				this.bits = value;
				this.mask = newMask;

				this.UpdatePaint();
			}
		}

		[System.ComponentModel.DefaultValue(-1)]
		public override int Code
		{
			get { return this.code; }
			set { this.code = value; }
		}

		public override Value Value
		{
			get
			{
				return this.value;
			}

			set
			{
				// Repaints only when the new value compares unequal to the stored one.
				if (value != this.value)
				{
					this.value = value;

					UpdatePaint();
				}
			}
		}

		public override void SetIntValue(int value)
		{
			// A type change always stores the number and repaints; with the type already Int, it
			// repaints only when the number differs.
			if (this.value.Type != ValueType.Int)
			{
				this.value.Type = ValueType.Int;
				this.value.Int  = value;

				UpdatePaint();
			}
			else
			{
				if (value != this.value.Int)
				{
					this.value.Int = value;

					UpdatePaint();
				}
			}
		}

		public override void SetShortValue(ushort value)
		{
			// The ushort widens into the Int field, so a short and an int holding the same number
			// compare equal.
			if (this.value.Type != ValueType.Int)
			{
				this.value.Type = ValueType.Int;
				this.value.Int  = value;

				UpdatePaint();
			}
			else
			{
				if (value != this.value.Int)
				{
					this.value.Int = value;

					UpdatePaint();
				}
			}
		}

		public override void SetByteValue(byte value)
		{
			// Same rule as SetShortValue, for a byte.
			if (this.value.Type != ValueType.Int)
			{
				this.value.Type = ValueType.Int;
				this.value.Int  = value;

				UpdatePaint();
			}
			else
			{
				if (value != this.value.Int)
				{
					this.value.Int = value;

					UpdatePaint();
				}
			}
		}

		public override void SetStringValue(string value)
		{
			// Strings compare by content with !=, so an equal string causes no repaint.
			if (this.value.Type != ValueType.String)
			{
				this.value.Type   = ValueType.String;
				this.value.String = value;

				UpdatePaint();
			}
			else
			{
				if (value != this.value.String)
				{
					this.value.String = value;

					UpdatePaint();
				}
			}
		}

		public override void SetNotAvailableValue()
		{
			// Only the type changes; the old Int or String stays stored, but UpdatePaint shows NA
			// for this type.
			if (this.value.Type != ValueType.None)
			{
				this.value.Type   = ValueType.None;

				UpdatePaint();
			}
		}

		public override string ToString()
		{
			// Uses the cached text; a null caption concatenates as empty, e.g. " : NA".
			return this.caption + " : " + this.valueText;
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			// Switching views changes only the formatting mask, so valueText must be recomputed
			// before the repaint.
			this.rawView = !this.rawView;

			this.UpdatePaint();

			base.OnDoubleClick(e);
		}

		protected virtual void UpdatePaint()
		{
			// get value text
			if (this.value.Type == ValueType.Int)
			{
				// Example: with Length 8 and Bits at positions 0 and 3, mask is 9 in the normal
				// view and uint.MaxValue in the raw view.
				if (this.rawView)
					this.valueText = Configuration.GetValueStatusText(this.length, uint.MaxValue, this.value.Int);
				else
					this.valueText = Configuration.GetValueStatusText(this.length, this.mask, this.value.Int);
			}
			else if (this.value.Type == ValueType.String)
				this.valueText = this.value.String;
			else
			{
				this.valueText = "NA";
			}

			// update paint
			this.Invalidate();
		}

		/// <summary>
		/// Draws a one-pixel bevel, light on the top and left edges and dark on the right and
		/// bottom, then the caption, the cells and the value text, returning early at each step
		/// whose space is too small.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

			// get client rectangle
			Rectangle rect = this.ClientRectangle;

			// Too small to hold the border; nothing is drawn.
			if (rect.Width < 2 || rect.Height < 2)
				return;

			// create pen
			using (Pen pen = new Pen(SystemColors.ControlLightLight))
			{
				// paint bound rectangle
				Rectangle boundRect = new Rectangle(rect.Left + 1, rect.Top + 1, rect.Width - 2, rect.Height - 2);

				pe.Graphics.DrawLine(pen, boundRect.Left, boundRect.Bottom, boundRect.Left, boundRect.Top);
				pe.Graphics.DrawLine(pen, boundRect.Left, boundRect.Top, boundRect.Right, boundRect.Top);

				pen.Color = SystemColors.ControlDark;
				pe.Graphics.DrawLine(pen, boundRect.Right, boundRect.Top, boundRect.Right, boundRect.Bottom);
				pe.Graphics.DrawLine(pen, boundRect.Right, boundRect.Bottom, boundRect.Left, boundRect.Bottom);

				// calculate margins
				float leftMargin   = boundRect.Width * ZoneStatusIndicator.marginPer / 100;
				// Both margins use integer arithmetic that truncates before conversion to float: a
				// width of 98 gives 98*5/100 = 4.
				float topMargin    = boundRect.Height * ZoneStatusIndicator.marginPer / 100;

				if (boundRect.Height < 2 * topMargin || boundRect.Width < 2 * leftMargin)
					return;

				// calculate internal client rectangle
				RectangleF clientRect = new RectangleF(boundRect.Left + leftMargin, boundRect.Top + topMargin,
					boundRect.Width - 2 * leftMargin, boundRect.Height - 2 * topMargin);

				using (Brush textBrush = new SolidBrush(SystemColors.WindowText))
				{
					using (Font captionFont = new Font(this.Font.FontFamily, this.CaptionFontSize))
					using (StringFormat format = new StringFormat())
					using (GraphicsPath roundPath = new GraphicsPath())
					using (GraphicsPath lineTopPath = new GraphicsPath())
					using (GraphicsPath lineBottomPath = new GraphicsPath())
					using (Matrix matrix = new Matrix())
					{
						// measure caption size
						float captionHeight = pe.Graphics.MeasureString("X", captionFont).Height;
						// Caption height is that of one line of "X"; if even that does not fit,
						// the control shows only its border.
						if (clientRect.Height < captionHeight)
							return;

						format.Alignment     = StringAlignment.Center;
						format.LineAlignment = StringAlignment.Center;
						format.FormatFlags   = StringFormatFlags.NoWrap;
	   
						// paint caption rectangle
						RectangleF captionRect = new RectangleF(clientRect.Left, clientRect.Top, clientRect.Width, captionHeight);

						pe.Graphics.DrawString(this.caption, captionFont, textBrush, captionRect, format);

						// paint indicator rectangles
						int bitCount = (this.bits != null) ? this.bits.Length : 0;

						float textHeight = pe.Graphics.MeasureString("X", this.Font).Height;

						// The space below the caption and a gap of topMargin is split into one row
						// per bit plus a final row for the value text; e.g. 200 high, caption 15,
						// margin 5 and 3 bits give 180/4 = 45.
						float rowHeight = (clientRect.Height - captionRect.Height - topMargin) / (bitCount + 1);

						float cellHeight = ZoneStatusIndicator.bitHeightPer * textHeight / 100;
						float cellWidth  = ZoneStatusIndicator.bitWidthPer * clientRect.Width / 100;

						// The cell layout needs every row to fit a full cell height; otherwise
						// only the value text is drawn if one text line fits, and nothing below
						// the caption if not.
						if (clientRect.Height >= captionRect.Height + topMargin + (bitCount + 1) * cellHeight)
						{
							// calculate centered rectangle
							RectangleF centeredRect = new RectangleF(clientRect.Left + (clientRect.Width - cellWidth) / 2,
								clientRect.Top + captionRect.Height + topMargin + (rowHeight - cellHeight) / 2,
								cellWidth, cellHeight);

							// create rounded rectangle
							// Corner radius is 20% of the smaller cell side; e.g. a cell 14 high
							// and 100 wide gives a radius of 2.8.
							float cornerRadius = ZoneStatusIndicator.cornerRadiusPer * Math.Min(cellHeight, cellWidth) /  100;
							roundPath.AddArc(centeredRect.Left,                       centeredRect.Top,                        2 * cornerRadius, 2 * cornerRadius, 180, 90);
							roundPath.AddLine(centeredRect.Left + cornerRadius,       centeredRect.Top, centeredRect.Right - cornerRadius, centeredRect.Top);
							roundPath.AddArc(centeredRect.Right - 2 * cornerRadius,   centeredRect.Top,                        2 * cornerRadius, 2 * cornerRadius, 270, 90);
							roundPath.AddLine(centeredRect.Right,  centeredRect.Top + cornerRadius, centeredRect.Right, centeredRect.Bottom - cornerRadius);
							roundPath.AddArc(centeredRect.Right - 2 * cornerRadius,   centeredRect.Bottom - 2 * cornerRadius,  2 * cornerRadius, 2 * cornerRadius, 0, 90);
							roundPath.AddLine(centeredRect.Right - cornerRadius,      centeredRect.Bottom, centeredRect.Left + cornerRadius, centeredRect.Bottom);
							roundPath.AddArc(centeredRect.Left,                       centeredRect.Bottom - 2 * cornerRadius,  2 * cornerRadius, 2 * cornerRadius, 90, 90);
							roundPath.AddLine(centeredRect.Left, centeredRect.Bottom - cornerRadius, centeredRect.Left, centeredRect.Top + cornerRadius);

							// create rounded rectangle lines
							// The outline is split into two halves so the upper-left edge is drawn
							// dark and the lower-right edge light, giving a sunken look.
							lineTopPath.AddLine(centeredRect.Left, centeredRect.Bottom - cornerRadius, centeredRect.Left, centeredRect.Top + cornerRadius);
							lineTopPath.AddArc(centeredRect.Left,                       centeredRect.Top,                        2 * cornerRadius, 2 * cornerRadius, 180, 90);
							lineTopPath.AddLine(centeredRect.Left + cornerRadius,       centeredRect.Top, centeredRect.Right - cornerRadius, centeredRect.Top);
							lineTopPath.AddArc(centeredRect.Right - 2 * cornerRadius,   centeredRect.Top,                        2 * cornerRadius, 2 * cornerRadius, 270, 90);

							lineBottomPath.AddLine(centeredRect.Right,  centeredRect.Top + cornerRadius, centeredRect.Right, centeredRect.Bottom - cornerRadius);
							lineBottomPath.AddArc(centeredRect.Right - 2 * cornerRadius,   centeredRect.Bottom - 2 * cornerRadius,  2 * cornerRadius, 2 * cornerRadius, 0, 90);
							lineBottomPath.AddLine(centeredRect.Right - cornerRadius,      centeredRect.Bottom, centeredRect.Left + cornerRadius, centeredRect.Bottom);
							lineBottomPath.AddArc(centeredRect.Left,                       centeredRect.Bottom - 2 * cornerRadius,  2 * cornerRadius, 2 * cornerRadius, 90, 90);

							// create transforms
							// After each cell the paths move down by one row; centeredRect is
							// moved by the same amount, so after the loop it sits on the final row
							// where the value text goes.
							matrix.Translate(0, rowHeight);

							using (Brush inactiveBrush = new SolidBrush(Color.White))
							{
								using (Brush activeBrush = new SolidBrush(Color.Red))
								{
									for (int bitIndex = 0; bitIndex < bitCount; bitIndex++)
									{
										ZoneStatusBit bit = this.bits[bitIndex];

										// fill rectangle
										if (this.value.Type == ValueType.Int)
										{
											// A cell is red when its bit is set in the value and
											// white otherwise; with a non-Int value no fill is
											// drawn, so only the outline and label appear.
											Brush brush = (this.value.Int & (1 << bit.Index)) != 0 ? activeBrush : inactiveBrush;

											pe.Graphics.FillPath(brush, roundPath);
										}

										// draw lines
										pen.Color = SystemColors.ControlDark;
										pe.Graphics.DrawPath(pen, lineTopPath);

										pen.Color = SystemColors.ControlLightLight;
										pe.Graphics.DrawPath(pen, lineBottomPath);

										// paint string
										pe.Graphics.DrawString(bit.Description, this.Font, textBrush, centeredRect, format);

										centeredRect.Y += rowHeight;

										roundPath.Transform(matrix);
										lineTopPath.Transform(matrix);
										lineBottomPath.Transform(matrix);
									}
								}
							}

							// With no bits the loop does not run, and the value text takes the
							// first and only row.
							using (Font indicatorFont = new Font(this.Font, this.Font.Style | FontStyle.Bold))
							{
								pe.Graphics.DrawString(this.valueText, indicatorFont, textBrush, centeredRect, format);
							}
						}
						else if (clientRect.Height >= captionRect.Height + topMargin + textHeight)
						{
							using (Font indicatorFont = new Font(this.Font, this.Font.Style | FontStyle.Bold))
							{
								// paint indicator rectangles
								RectangleF indicatorRect = new RectangleF(clientRect.Left + (clientRect.Width - cellWidth) / 2,
									(clientRect.Top + captionRect.Height + topMargin + clientRect.Bottom - textHeight) / 2, cellWidth, textHeight);

								// The y value centres one text line between the top of the area
								// below the caption and the bottom of the inner rectangle.
								pe.Graphics.DrawString(this.valueText, indicatorFont, textBrush, indicatorRect, format);
							}
						}
					}
				}
			}
		}
	}
}
