/*
 * Paints a round dial gauge: a bevelled frame, a caption, a 270-degree scale open at the bottom
 * with a shaded normal band and 21 ticks, a needle, and text for the value and the range ends. The
 * whole layout is recomputed from the client rectangle on each paint, and each stage returns early
 * when space runs out, so the lower parts are dropped first. GetValueAngle turns a value into
 * degrees along the scale, and both the normal band and the needle use it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
	public class ZoneArrowIndicator : ZoneNumericIndicator
	{
		/// <summary>
		/// Margin inside the frame, as a percent of the frame's width and height.
		/// </summary>
		private const int marginPer = 5;
		/// <summary>
		/// Sweep of the scale in degrees; the remaining 90 degrees form the open gap at the bottom.
		/// </summary>
		private const int circleAngle = 270;
		/// <summary>
		/// The needle's hub half-width and its length, as percents of the tick radius.
		/// </summary>
		private const int arrowRadiusPer = 5;
		private const int arrowLengthPer = 94;

		public ZoneArrowIndicator()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			Rectangle rectPaint = ClientRectangle;
			// GDI+ draws nothing useful below 2 pixels, and the inset frame below would get a
			// negative size.
			if (rectPaint.Width < 2 || rectPaint.Height < 2)
				return;

			using (Pen pen = new Pen(SystemColors.ControlLightLight))
			{
				// frame

				Rectangle rectBorder = new Rectangle(
					rectPaint.Left + 1,
					rectPaint.Top + 1,
					rectPaint.Width - 2,
					rectPaint.Height - 2
					);

				// Light top and left edges with dark right and bottom edges give a raised frame;
				// the dial outline further down reverses this to look sunken.
				pe.Graphics.DrawLine(pen, rectBorder.Left, rectBorder.Bottom, rectBorder.Left, rectBorder.Top);
				pe.Graphics.DrawLine(pen, rectBorder.Left, rectBorder.Top, rectBorder.Right, rectBorder.Top);

				pen.Color = SystemColors.ControlDark;
				pe.Graphics.DrawLine(pen, rectBorder.Right, rectBorder.Top, rectBorder.Right, rectBorder.Bottom);
				pe.Graphics.DrawLine(pen, rectBorder.Right, rectBorder.Bottom, rectBorder.Left, rectBorder.Bottom);

				// Integer percent is computed before the float conversion, so the margin is
				// truncated: width 98 gives 490 / 100 = 4, not 4.9.
				float marginHorizontal = rectBorder.Width * marginPer / 100;
				float marginVertical = rectBorder.Height * marginPer / 100;
				if (rectBorder.Height < 2 * marginVertical || rectBorder.Width < 2 * marginHorizontal)
					return;

				RectangleF rectIn = new RectangleF(
					rectBorder.Left + marginHorizontal,
					rectBorder.Top + marginVertical,
					rectBorder.Width - 2 * marginHorizontal,
					rectBorder.Height - 2 * marginVertical
					);

				// caption

				using (Font fontCaption = new Font(Font.FontFamily, CaptionFontSize))
				using (StringFormat strFormat = new StringFormat())
				{
					float captionHeight = pe.Graphics.MeasureString("X", fontCaption).Height;
					// Measuring "X" gives one line height for the caption font; the caption takes
					// that full height at the top of the inner area.
					if (rectIn.Height < captionHeight)
						return;

					strFormat.Alignment = StringAlignment.Center;
					strFormat.FormatFlags = StringFormatFlags.NoWrap;

					RectangleF rectCaption = new RectangleF(
						rectIn.Left, 
						rectIn.Top, 
						rectIn.Width, 
						captionHeight
						);

					// The caption turns red when normalValue is false.
					using (Brush brushText = new SolidBrush(normalValue ? SystemColors.WindowText : Color.Red))
					{
						pe.Graphics.DrawString(caption, fontCaption, brushText, rectCaption, strFormat);
					}

					// footer

					float footerHeight = pe.Graphics.MeasureString("X", Font).Height;
					// At least three footer lines must fit below the caption, or nothing is drawn
					// beneath it.
					if (rectIn.Bottom - rectCaption.Bottom < 3 * footerHeight)
						return;

					// arrow

					float radiusByWidth = rectIn.Width / 2;
					// The gauge block is radius above the center, cos45·radius down to the chord,
					// 0.07·radius of gap and one footer line. With 177.7 pixels free the radius is
					// 177.7 / 1.777 ≈ 100.
					float radiusByHeight = 
						(rectIn.Bottom - rectCaption.Bottom - marginVertical - footerHeight) / 
						(1.07f + (float)Math.Cos(DegreesToRadians(45)));

					float radius = Math.Min(radiusByWidth, radiusByHeight);
					float chordDistance = radius * (float)Math.Cos(DegreesToRadians(45));

					float halfChordLength = radius * (float)Math.Sin(DegreesToRadians(45));

					// Centres the gauge block vertically in the space below the caption: top +
					// (free height − block height) / 2 + radius.
					PointF centerOfCircle = new PointF(
						(rectIn.Left + rectIn.Right) / 2,
						(rectCaption.Bottom + marginVertical + rectIn.Bottom - radius * (1.07f + (float)Math.Cos(DegreesToRadians(45))) - footerHeight) / 2 + radius
						);

					RectangleF rectCircle = new RectangleF(
						centerOfCircle.X - radius,
						centerOfCircle.Y - radius,
						radius * 2, 
						radius * 2
						);

					// Without a value, the white face, the normal band and the needle are skipped,
					// leaving only the outline, ticks and text.
					if (valuePaint != NotAvailable)
					using (GraphicsPath pathCircle = new GraphicsPath())
					{
						// clear circle area

						pathCircle.AddArc(rectCircle.Left, rectCircle.Top, rectCircle.Width, rectCircle.Height, 135, 270);
						// GDI+ angles run clockwise from the positive x axis, so 135 is lower
						// left. A 270-degree sweep reaches lower right, and closing the figure
						// adds the bottom chord.
						pathCircle.CloseFigure();

						using (Brush brushClear = new SolidBrush(Color.White))
						{
							pe.Graphics.FillPath(brushClear, pathCircle);
						}

						// range area

						if (normalRangePaint.Min != normalRangePaint.Max)
						{
							float startAngle = GetValueAngle(normalRangePaint.Min);
							float endAngle = GetValueAngle(normalRangePaint.Max);

							using (Brush brushNormalArea = new SolidBrush(Color.PaleTurquoise))
							{
								// A pie from the center, shifted by 135 so that an angle of 0
								// lands on the start of the scale.
								pe.Graphics.FillPie(brushNormalArea, rectCircle.Left, rectCircle.Top, rectCircle.Width, rectCircle.Height, 135 + startAngle, endAngle - startAngle);
							}
						}
					}

					pen.Color = SystemColors.ControlDark;
					// Dark arc over the upper left, from 135 to 325, then a light arc from 325 to
					// 45 and a light chord, for a sunken look.
					pe.Graphics.DrawArc(pen, rectCircle.Left, rectCircle.Top, rectCircle.Width, rectCircle.Height, 135, 190);

					pen.Color = SystemColors.ControlLightLight;
					pe.Graphics.DrawArc(pen, rectCircle.Left, rectCircle.Top, rectCircle.Width, rectCircle.Height, 325, 80f);

					pe.Graphics.DrawLine(
						pen,
						centerOfCircle.X - halfChordLength,
						centerOfCircle.Y + chordDistance,
						centerOfCircle.X + halfChordLength,
						centerOfCircle.Y + chordDistance
						);

					// ticks

					radius -= 1;

					// Pulls the ticks 1 pixel inside the outline. Even ticks reach in to 90% of
					// the radius, and odd ones only to 95%.
					float longTickRadius = radius * 0.9f;
					float shortTickRadius = radius * 0.95f;

					// 20 steps of 13.5 degrees give 21 ticks. At 45 degrees, (−sin, +cos) points
					// lower left, the same place as GDI's 135, and larger angles move clockwise
					// over the top.
					float tickStepRadians = (float)(DegreesToRadians(circleAngle) / 20);
					float tickAngleRad = (float)DegreesToRadians(45);
					
					pen.Color = SystemColors.ControlDark;

					for (int i = 0; i <= 20; i++)
					{
						float r = i % 2 == 0 ? longTickRadius : shortTickRadius;
						pe.Graphics.DrawLine(
							pen,
							centerOfCircle.X - radius * (float)Math.Sin(tickAngleRad),
							centerOfCircle.Y + radius * (float)Math.Cos(tickAngleRad),
							centerOfCircle.X - r * (float)Math.Sin(tickAngleRad),
							centerOfCircle.Y + r * (float)Math.Cos(tickAngleRad)
							);

						tickAngleRad += tickStepRadians;
					}

					// arrow

					if (valuePaint != NotAvailable)
					using (GraphicsPath path = new GraphicsPath())
					using (Matrix m = new Matrix())
					{
						float valueAngle = GetValueAngle(valuePaint);
						float arrowRadius = radius * arrowRadiusPer / 100;
						float arrowLength = radius * arrowLengthPer / 100;

						// The needle is built pointing straight down, a taper from the hub to a
						// 2-pixel tip, capped by a half circle on the upper side.
						path.AddLine(
							centerOfCircle.X - arrowRadius, 
							centerOfCircle.Y, 
							centerOfCircle.X - 1, 
							centerOfCircle.Y + arrowLength
							);

						path.AddLine(
							centerOfCircle.X - 1, 
							centerOfCircle.Y + arrowLength, 
							centerOfCircle.X + 1, 
							centerOfCircle.Y + arrowLength
							);

						path.AddLine(
							centerOfCircle.X + 1, 
							centerOfCircle.Y + arrowLength, 
							centerOfCircle.X + arrowRadius, 
							centerOfCircle.Y
							);

						path.AddArc(centerOfCircle.X - arrowRadius, centerOfCircle.Y - arrowRadius, 2 * arrowRadius, 2 * arrowRadius, 180, 180);
						
						// Pointing down is GDI's 90 degrees; adding 45 brings an angle of 0 to
						// 135, the start of the scale.
						m.RotateAt(45 + valueAngle, centerOfCircle);
						path.Transform(m);

						using (Brush brush = new SolidBrush(Color.Red))
						{
							pe.Graphics.FillPath(brush, path);
						}
					}

					// values

					using (Brush brushText = new SolidBrush(SystemColors.WindowText))
					{
						using (Font fontFooterBold = new Font(Font, Font.Style | FontStyle.Bold))
						{
							// The value line is centred vertically between the circle's center and
							// the chord.
							RectangleF rectValue = new RectangleF(
								rectIn.Left,
								centerOfCircle.Y + (chordDistance - footerHeight) / 2,
								rectIn.Width,
								footerHeight);

							pe.Graphics.DrawString(valueText, fontFooterBold, brushText, rectValue, strFormat);
						}

						// Each end label is centred on a chord end. Its half-width is capped by
						// the room to the side edge and by half of the half-chord, so the middle
						// label keeps at least one half-chord of width.
						float maxMinWidth = Math.Min(rectIn.Width / 2 - halfChordLength, halfChordLength / 2);
						float minValuesTop = centerOfCircle.Y + chordDistance + 0.07f * radius;

						// min range text

						RectangleF rectMinRange = new RectangleF(
							centerOfCircle.X - halfChordLength - maxMinWidth,
							minValuesTop,
							2 * maxMinWidth,
							footerHeight);

						pe.Graphics.DrawString(minRangeText, Font, brushText, rectMinRange, strFormat);

						// max range text

						RectangleF rectMaxRange = new RectangleF(
							centerOfCircle.X + halfChordLength - maxMinWidth,
							minValuesTop,
							2 * maxMinWidth,
							footerHeight);

						pe.Graphics.DrawString(maxRangeText, Font, brushText, rectMaxRange, strFormat);

						// normal range text

						if (normalText != null)
						{
							// The normal text fills the span between the two end labels, centred
							// on the dial.
							RectangleF rectNormalRange = new RectangleF(
								centerOfCircle.X - halfChordLength + maxMinWidth,
								minValuesTop,
								2 * (halfChordLength - maxMinWidth),
								footerHeight);

							pe.Graphics.DrawString(normalText, Font, brushText, rectNormalRange, strFormat);
						}
					}
				}
			}
		}

		/// <summary>
		/// Clamps to 0 to 270 and maps linearly: with range 0 to 100, a value of 50 gives 135. When
		/// Max equals Min, every value hits one of the clamps, so the division is never reached.
		/// </summary>
		protected float GetValueAngle(int value)
		{
			if (value <= rangePaint.Min)
				return 0;

			if (value >= rangePaint.Max)
				return circleAngle;

			return (value - rangePaint.Min) * (float)circleAngle / (rangePaint.Max - rangePaint.Min);
		}

		protected double DegreesToRadians(double degrees)
		{
			// Used for the trigonometry of the layout and the ticks; the GDI+ drawing calls take
			// degrees directly.
			return degrees * Math.PI / 180;
		}
	}
}
