/*
 * Paints a numeric reading as a caption above a horizontal bar, building the whole client area in
 * an off-screen bitmap that is copied to the screen at the end. The caption turns red when
 * normalValue is false. The bar's size and position follow from the client rectangle and the
 * caption font height. Its fill is split into colored segments whose edges GetValuePos maps from
 * inherited values (valuePaint, normalRangePaint, rangePaint) to pixels. Resizing forces a full
 * repaint because every size scales with the client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
    public class ZoneBarIndicator : ZoneNumericIndicator
    {
        /// <summary>
        /// Margin on each side as a percentage of the client width (horizontal) or height
        /// (vertical); a 200x60 control gets marginX 10 and marginY 3.
        /// </summary>
        private const int marginPer = 5; // percent
        /// <summary>
        /// Smallest bar height, as a percentage of the caption height; with a 15-pixel caption the
        /// bar needs at least 21 pixels or it is not drawn.
        /// </summary>
        private const int heightMinPer = 140; // percent

        /// <summary>
        /// Share of the spare height above the minimum that is added to the bar, so the bar grows
        /// slowly as the control gets taller.
        /// </summary>
        private const int heightFactorPer = 20; // percent

        public ZoneBarIndicator()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Left empty so the base class does not erase the control; OnPaint covers the whole client
        /// area itself by clearing the bitmap to BackColor.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Rectangle rc = ClientRectangle;
            // The bitmap from Application.CreateBitmap is drawn into in full, and the finally
            // block copies it to the control in one call and passes it to
            // Application.DestroyBitmap.
            Bitmap bmp = Application.CreateBitmap(
                rc.Width, rc.Height);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(BackColor);
                    int marginX = (rc.Width * marginPer) / 100;
                    int marginY = (rc.Height * marginPer) / 100;
                    // Each early return here and below leaves only the cleared background, which
                    // the finally block still copies to the screen.
                    if (rc.Height < 2 * marginY || rc.Width < 2 * marginX) return;
                    Rectangle rcMargined = new Rectangle(
                        rc.Left + marginX, rc.Top + marginY,
                        rc.Width - 2 * marginX, rc.Height - 2 * marginY);
                    using (Brush br = new SolidBrush(SystemColors.WindowText))
                    using (StringFormat fmt = new StringFormat())
                    {
                        // Caption height is taken from the height of "X" in the control font; if
                        // the margined area is shorter than that, nothing but the background is
                        // shown.
                        int heightCaption = (int)(pe.Graphics.MeasureString("X", Font).Height);
                        if (rcMargined.Height < heightCaption) return;
                        fmt.Alignment = StringAlignment.Center;
                        fmt.LineAlignment = StringAlignment.Center;
                        fmt.FormatFlags = StringFormatFlags.NoWrap;
                        Rectangle rcCaption = new Rectangle(
                            rcMargined.Left, rcMargined.Top,
                            rcMargined.Width, heightCaption);
                        if (normalValue == false)
                        {
                            using (Brush brSolid = new SolidBrush(System.Drawing.Color.Red))
                            {
                                g.DrawString(caption, Font, brSolid, rcCaption, fmt);
                            }
                        }
                        else
                        {
                            g.DrawString(caption, Font, br, rcCaption, fmt);
                        }
                        // The bar is drawn only if the margined area holds the caption, a marginY
                        // gap and heightMin. Example: area 54 high, caption 15, marginY 3,
                        // heightMin 21; 54 >= 39, so the bar is drawn.
                        int heightMin = (heightMinPer * heightCaption) / 100;
                        if (rcMargined.Height >= heightCaption + marginY + heightMin)
                        {
                            int heightBack = rcMargined.Height - heightCaption - marginY;
                            // Continuing the example: heightBack is 54 - 15 - 3 = 36, so heightBar
                            // is 21 + 20 * 15 / 100 = 24.
                            int heightBar = heightMin + (heightFactorPer * (heightBack - heightMin)) / 100;
                            Rectangle rcBar = new Rectangle(
                                rcMargined.Left,
                                (rcMargined.Top + heightCaption + marginY + rcMargined.Bottom - heightBar) / 2,
                                rcMargined.Width, heightBar);
                            // With no value available the bar keeps the background color and only
                            // gets the outline and the value text below.
                            if (valuePaint != NotAvailable)
                            {
                                if (normalRangePaint.Min != normalRangePaint.Max)
                                {
                                    using (Brush brRed = new SolidBrush(Color.Red))
                                    {
                                        using (Brush brWhite = new SolidBrush(Color.White))
                                        {
                                            using (Brush brPaleTurquoise = new SolidBrush(Color.PaleTurquoise))
                                            {
                                                using (Brush brOrangeRed = new SolidBrush(Color.OrangeRed))
                                                {
                                                    // Each segment ends at an absolute pixel position
                                                    // from GetValuePos, and its width is that position
                                                    // minus the segment's X, so segments touch without
                                                    // gaps and the last one always reaches rcBar.Right.
                                                    Rectangle rcSec = new Rectangle();
                                                    rcSec.Y = rcBar.Y;
                                                    rcSec.Height = rcBar.Height;
                                                    // Value below the normal range: red up to the value,
                                                    // white up to the normal minimum, pale turquoise
                                                    // across the normal range, white to the end.
                                                    if (valuePaint < normalRangePaint.Min)
                                                    {
                                                        rcSec.X = rcBar.X;
                                                        rcSec.Width = GetValuePos(rcBar.Width, valuePaint);
                                                        g.FillRectangle(brRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Min) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brWhite, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Max) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brPaleTurquoise, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = rcBar.Right - rcSec.X;
                                                        g.FillRectangle(brWhite, rcSec);
                                                    }
                                                    else if (valuePaint < normalRangePaint.Max)
                                                    {
                                                        rcSec.X = rcBar.X;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Min);
                                                        g.FillRectangle(brRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, valuePaint) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brOrangeRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Max) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brPaleTurquoise, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = rcBar.Right - rcSec.X;
                                                        g.FillRectangle(brWhite, rcSec);
                                                    }
                                                    else
                                                    {
                                                        rcSec.X = rcBar.X;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Min);
                                                        g.FillRectangle(brRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, normalRangePaint.Max) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brOrangeRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = GetValuePos(rcBar.Width, valuePaint) + rcBar.X - rcSec.X;
                                                        g.FillRectangle(brRed, rcSec);
                                                        rcSec.X = rcSec.X + rcSec.Width;
                                                        rcSec.Width = rcBar.Right - rcSec.X;
                                                        g.FillRectangle(brWhite, rcSec);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // When the normal range is empty, the bar is a single red fill
                                    // up to the value with white after it.
                                    using (Brush brRed = new SolidBrush(Color.Red))
                                    {
                                        using (Brush brWhite = new SolidBrush(Color.White))
                                        {
                                            int valuePos = GetValuePos(rcBar.Width, valuePaint);
                                            g.FillRectangle(brRed, rcBar.Left, rcBar.Top, valuePos, rcBar.Height);
                                            g.FillRectangle(brWhite, rcBar.Left + valuePos, rcBar.Top, rcBar.Width - valuePos, rcBar.Height);
                                        }
                                    }
                                }
                            }
                            // The outline and the bold value text are drawn whether or not a value
                            // is available.
                            using (Pen penOutline = new Pen(Color.Black))
                            {
                                g.DrawRectangle(penOutline, rcBar);
                            }
                            using (Font fontBold = new Font(
                                Font.Name, Font.Size, Font.Style | FontStyle.Bold))
                            {
                                g.DrawString(valueText, fontBold, br, rcBar, fmt);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions, so what was drawn
                // (at least the cleared background) reaches the screen before the bitmap is
                // released.
                pe.Graphics.DrawImage(bmp, rc, rc, GraphicsUnit.Pixel);
                Application.DestroyBitmap(bmp);
            }
        }

        /// <summary>
        /// Maps a value to a pixel offset within width using rangePaint, clamping to 0 at or below
        /// Min and to width at or above Max. Example: range 0..100, width 180, value 25 gives 45.
        /// The division runs only when Min &lt; value &lt; Max, so its divisor is always positive,
        /// and the long cast keeps the product from overflowing int.
        /// </summary>
        protected int GetValuePos(int width, int value)
        {
            int xValue;
            if (value <= rangePaint.Min)
                xValue = 0;
            else if (value >= rangePaint.Max)
                xValue = width;
            else
            {
                xValue = (int)(((long)(value - rangePaint.Min)) * width / (rangePaint.Max - rangePaint.Min));
            }
            return xValue;
        }

        protected override void OnResize(EventArgs e)
        {
            // Every size in OnPaint is derived from the client rectangle, so the whole control is
            // repainted after a resize.
            Invalidate();
            base.OnResize(e);
        }
    }
}
