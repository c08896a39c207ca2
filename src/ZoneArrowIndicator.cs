/*
 * Draws a dial gauge for an integer reading: a needle on a 270-degree arc, a min/max scale, an
 * optional shaded normal band and a text readout. Each property setter stores its raw value and
 * calls UpdatePaint. UpdatePaint can map values through the Points curve via GetPointedValue,
 * formats texts using Weight and Unit, and decides whether the reading is normal before
 * invalidating. OnPaint reads only those precomputed *Paint and *Text fields, so anything new that
 * changes the display must also go through UpdatePaint. Double-clicking toggles a raw mode that
 * skips both the curve and the weight formatting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan {
    public class ZoneArrowIndicator : ZoneIndicator {
        /// <summary>
        /// Margin on each side, as a percentage of the client width and height.
        /// </summary>
        const int marginPer = 5;
        /// <summary>
        /// Sweep of the dial in degrees, which leaves a 90-degree gap centred at the bottom; (360 -
        /// circleAngle) / 2 = 45 appears throughout OnPaint.
        /// </summary>
        const int circleAngle = 270;
        /// <summary>
        /// Radius of the needle hub, as a percentage of the dial radius.
        /// </summary>
        const int arrowRadiusPer = 5;
        /// <summary>
        /// Needle length, as a percentage of the dial radius.
        /// </summary>
        const int arrowLengthPer = 94;

        protected string caption;
        /// <summary>
        /// Raw input-space values; the *Paint fields below hold the same quantities after
        /// UpdatePaint has converted them for display.
        /// </summary>
        protected Range range;
        protected Range normalRange;
        int weight;
        protected string unit;
        protected Point[] points;
        /// <summary>
        /// Last Y minus first Y of the accepted Points; only its sign is used, to tell a rising
        /// curve from a falling one.
        /// </summary>
        protected int pointsDelta;
        protected int value;
        protected bool rawMode;
        /// <summary>
        /// Display-space scale with Min &lt;= Max even for a falling curve; GetValueAngle and the
        /// OVF test depend on that order.
        /// </summary>
        protected Range rangePaint;
        protected string minRangeText;
        protected string maxRangeText;
        protected Range normalRangePaint;
        protected string normalText;
        protected int valuePaint;
        protected string valueText;
        /// <summary>
        /// True when the reading is inside the normal band, is NotAvailableValue, or no band is
        /// set; when false, the caption is painted red.
        /// </summary>
        protected bool normalValue;

        private System.ComponentModel.Container components = null;

        public ZoneArrowIndicator(): base() {
            InitializeComponent();

            // Default scale 0..255; a normal range with equal ends means there is no band.
            range.Min = 0; range.Max = 255;
            normalRange.Min = 0; normalRange.Max = 0;
            weight = 0; unit = null; points = null;
            // UpdatePaint runs after all the fields are set, so the painted fields are valid
            // before the first OnPaint.
            value = 0; rawMode = false; UpdatePaint();

            // With Opaque set, the framework does not erase the background, so OnPaint clears it
            // itself.
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        public string Caption {
            get { return caption; }
            set { if (value != caption) { caption = value; Invalidate(); } }
        }

        public Range Range {
            get { return range; }
            set {
                if (value.Min != range.Min || value.Max != range.Max) {
                    // Min must be strictly below Max because GetValueAngle divides by the painted
                    // span.
                    if (value.Min >= value.Max) throw new ArgumentException("Invalid range");
                    range = value; UpdatePaint();
                }
            }
        }

        public Range NormalRange {
            get { return normalRange; }
            set {
                if (value.Min != normalRange.Min || value.Max != normalRange.Max) {
                    // Equal ends are allowed here and switch the band and its text off.
                    if (value.Min > value.Max) throw new ArgumentException("Invalid range");
                    normalRange = value; UpdatePaint();
                }
            }
        }

        /// <summary>
        /// Power of ten applied in GetValueText: Weight -1 shows a raw 123 as 12.3, and Weight 2
        /// shows 5 as 500.
        /// </summary>
        public int Weight {
            get { return weight; }
            set { if (value != weight) { weight = value; UpdatePaint(); } }
        }

        public string Unit {
            get { return unit; }
            set { if (value != unit) { unit = value; UpdatePaint(); } }
        }

        public Point[] Points {
            get { return points; }
            set {
                if (value == null || value.Length < 2) throw new ArgumentException("Invalid points array");
                // The X values must strictly increase and the Y steps must not change sign. A flat
                // segment (step 0) passes this check, but the curve as a whole must rise or fall.
                int delta = value[value.Length - 1].Y - value[0].Y;
                // For example, (0,10),(50,30),(100,10) has delta 0 and is rejected.
                if (delta == 0) throw new ArgumentException("Invalid points array");
                for (int i = 1; i < value.Length; i++) {
                     if (value[i].X - value[i - 1].X <= 0) throw new ArgumentException("Invalid points array");
                     // The product is negative only when a step runs against the overall
                     // direction: with delta 100, a step of -5 gives -500.
                     if ((value[i].Y - value[i - 1].Y) * delta < 0) throw new ArgumentException("Invalid points array");
                }
                // pointsDelta is kept so that UpdatePaint knows whether to swap the mapped ends.
                points = value; pointsDelta = delta; UpdatePaint();
            }
        }

        public override int Value {
            get { return this.value; }
            set { if (value != this.value) { this.value = value; UpdatePaint(); } }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
        }

        protected override void OnDoubleClick(EventArgs e) {
            // Raw mode shows the input numbers without the curve, weight or unit; toggling it
            // again restores the converted view.
            rawMode = !rawMode; UpdatePaint();
            base.OnDoubleClick(e);
        }

        /// <summary>
        /// Recomputes every field OnPaint uses from the raw properties, then requests a repaint;
        /// each setter that affects the display calls it.
        /// </summary>
        protected virtual void UpdatePaint() {
            if (!rawMode) {
                if (points != null) {
                    // Descending points are supported, so that others can have opposite direction
                    if (pointsDelta > 0) {
                        // On a rising curve the mapped ends keep their order.
                        rangePaint.Min = GetPointedValue(range.Min); rangePaint.Max = GetPointedValue(range.Max);
                        normalRangePaint.Min = GetPointedValue(normalRange.Min); normalRangePaint.Max = GetPointedValue(normalRange.Max);
                    }
                    else {
                        // On a falling curve, mapping Max gives the smaller Y, so the ends are
                        // swapped. For example, points (0,100),(255,0) turn range 0..255 into
                        // 100..0, which is stored as 0..100.
                        rangePaint.Min = GetPointedValue(range.Max); rangePaint.Max = GetPointedValue(range.Min);
                        normalRangePaint.Min = GetPointedValue(normalRange.Max); normalRangePaint.Max = GetPointedValue(normalRange.Min);
                    }
                    // GetPointedValue passes NotAvailableValue through unchanged, so the NA checks
                    // below still work.
                    valuePaint = GetPointedValue(value);
                }
                else {
                    rangePaint = range; normalRangePaint = normalRange; valuePaint = value;
                }

                minRangeText = GetValueText(rangePaint.Min);
                maxRangeText = GetValueText(rangePaint.Max);
                // The band text and the normal check exist only when the band has two different
                // ends.
                if (normalRangePaint.Min != normalRangePaint.Max) {
                    normalText = GetValueText(normalRangePaint.Min) + ".." + GetValueText(normalRangePaint.Max);
                    // A missing reading counts as normal, so the caption does not turn red just
                    // because no value has arrived.
                    normalValue = valuePaint == NotAvailableValue || (valuePaint >= normalRangePaint.Min && valuePaint <= normalRangePaint.Max);
                }
                else {
                    normalText = null; normalValue = true;
                }

                // NA is tested first. Out-of-range readings show OVF, while the needle stays
                // pinned at the nearest end stop by GetValueAngle.
                if (valuePaint == NotAvailableValue) valueText = "NA";
                else if (valuePaint < rangePaint.Min || valuePaint > rangePaint.Max) valueText = "OVF";
                else {
                    if (unit != null) valueText = GetValueText(valuePaint) + ' ' + unit;
                    else valueText = GetValueText(valuePaint);
                }
            }
            else {
                // Raw mode copies the input values as they are and formats them with plain
                // ToString, ignoring Weight and Unit.
                rangePaint = range; normalRangePaint = normalRange; valuePaint = value;
                minRangeText = rangePaint.Min.ToString(); maxRangeText = rangePaint.Max.ToString();
                if (normalRangePaint.Min != normalRangePaint.Max) {
                    normalText = normalRangePaint.Min.ToString() + ".." + normalRangePaint.Max.ToString();                   
                    normalValue = valuePaint == NotAvailableValue || (valuePaint >= normalRangePaint.Min && valuePaint <= normalRangePaint.Max);
                }
                else {
                    normalText = null; normalValue = true;
                }

                if (valuePaint == NotAvailableValue) valueText = "NA";
                else if (valuePaint < rangePaint.Min || valuePaint > rangePaint.Max) valueText = "OVF";
                else valueText = value.ToString();        
            }

            Invalidate();  // Issue a redraw of the control         
        }

        /// <summary>
        /// Paints, in order: a bevel border, the caption, the dial face with its band, outline and
        /// ticks, the needle, then the value and legend texts. Each stage returns early once the
        /// control is too small for it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe) {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
       
            // First we draw the control's background (the Opaque style leaves it to OnPaint)
            pe.Graphics.Clear(BackColor);
            Rectangle borderRectangle = ClientRectangle;

            // At least two pixels are needed for the one-pixel bevel inset.
            if (borderRectangle.Width < 2 || borderRectangle.Height < 2) return;

            // Inset by one pixel so that the bevel lines lie inside the client area.
            Rectangle clientRectangle = new Rectangle(borderRectangle.Left + 1, borderRectangle.Top + 1, borderRectangle.Width - 2, borderRectangle.Height - 2);

            using (Pen borderLightPen = new Pen(SystemColors.ControlLightLight)) {
                pe.Graphics.DrawLine(borderLightPen, clientRectangle.Left, clientRectangle.Bottom, clientRectangle.Left, clientRectangle.Top);
                pe.Graphics.DrawLine(borderLightPen, clientRectangle.Left, clientRectangle.Top, clientRectangle.Right, clientRectangle.Top);
            }

            using (Pen borderDarkPen = new Pen(SystemColors.ControlDark)) {
                pe.Graphics.DrawLine(borderDarkPen, clientRectangle.Right, clientRectangle.Top, clientRectangle.Right, clientRectangle.Bottom);
                pe.Graphics.DrawLine(borderDarkPen, clientRectangle.Right, clientRectangle.Bottom, clientRectangle.Left, clientRectangle.Bottom);
            }

            // Now we start painting the full control's visual area
            float hmargin = clientRectangle.Width * marginPer / 100;
            // The percentage is computed in integer arithmetic before the conversion to float, so
            // a width of 90 gives a margin of 4, not 4.5.
            float vmargin = clientRectangle.Height * marginPer / 100;
            if (clientRectangle.Height < 2f * vmargin || clientRectangle.Width < 2f * hmargin) return;
            RectangleF availableRectangle = new RectangleF(clientRectangle.Left + hmargin, clientRectangle.Top + vmargin, clientRectangle.Width - 2f * hmargin, clientRectangle.Height - 2f * vmargin);

            // And the caption
            float captionHeight = pe.Graphics.MeasureString("X", Font).Height;  // Seems to be a hack but it works
            // Stops when not even the caption row fits.
            if (availableRectangle.Height < captionHeight) return;
            StringFormat centeredFormat = new StringFormat();
            centeredFormat.Alignment = StringAlignment.Center;
            centeredFormat.FormatFlags = StringFormatFlags.LineLimit;
            RectangleF captionRectangle = new RectangleF(availableRectangle.Left, availableRectangle.Top, availableRectangle.Width, captionHeight);
            // The caption doubles as the alarm: it turns red when normalValue is false.
            using (Brush captionBrush = new SolidBrush(normalValue ? SystemColors.WindowText : Color.Red)) {
                pe.Graphics.DrawString(caption, Font, captionBrush, captionRectangle, centeredFormat);
            }

            // Remaining height area for painting the circle and text below for the value
            if (availableRectangle.Bottom - captionRectangle.Bottom < 3f * captionHeight) return;
            float radiusByWidth = availableRectangle.Width / 2f;
            // The dial block is radius * (1 + cos 45°) tall from the circle top to the chord, plus
            // 0.07 * radius for the legend gap. The remaining height, after the caption, a margin
            // and one text line, is divided by that factor of about 1.777, so 178 px gives a
            // radius of about 100.
            float radiusByHeight = (availableRectangle.Bottom - captionRectangle.Bottom - vmargin - captionHeight) / (1.07f + (float)Math.Cos(DegreesToRadians((360 - circleAngle) / 2)));
            float radius = Math.Min(radiusByWidth, radiusByHeight);
            // Centres that same block vertically in the leftover area, then adds radius to move
            // from the block top to the circle centre.
            PointF center = new PointF((availableRectangle.Left + availableRectangle.Right) / 2f, (captionRectangle.Bottom + vmargin + availableRectangle.Bottom - radius * (1.07f + (float)Math.Cos(DegreesToRadians((360 - circleAngle) / 2))) - captionHeight) / 2f + radius);

            // Path defining the dial circle and the arc together
            using (GraphicsPath circlePath = new GraphicsPath()) {
                RectangleF circleRectangle = new RectangleF(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
                // GDI+ angles run clockwise from +X with Y pointing down, so a start of 135° is
                // lower-left. The sweep of 270° passes over the top and ends lower-right.
                // CloseFigure joins the ends with a chord across the bottom.
                circlePath.AddArc(circleRectangle.Left, circleRectangle.Top, circleRectangle.Width, circleRectangle.Height, 90 + (360 - circleAngle) / 2, circleAngle);
                circlePath.CloseFigure();

                // Dial circle background
                using (Brush circleBrush = new SolidBrush(Color.White)) {
                    pe.Graphics.FillPath(circleBrush, circlePath);
                }

                // Normal range coloring
                float startAngle, finalAngle;
                // The band pie uses the same 135° base as the arc, offset by the 0..270 angles
                // that GetValueAngle returns for its ends.
                if (normalRangePaint.Min != normalRangePaint.Max) {
                    startAngle = GetValueAngle(normalRangePaint.Min);
                    finalAngle = GetValueAngle(normalRangePaint.Max);
                    using (Brush normalRangeBrush = new SolidBrush(Color.PaleTurquoise)) {
                        pe.Graphics.FillPie(normalRangeBrush, circleRectangle.Left, circleRectangle.Top, circleRectangle.Width, circleRectangle.Height, 90 + (360 - circleAngle) / 2 + startAngle, finalAngle - startAngle);
                    }
                }

                // Dial circle border
                using (Pen circlePen = new Pen(SystemColors.ControlDark)) {
                    // The outline is drawn after the band fill so that it stays visible on top.
                    pe.Graphics.DrawPath(circlePen, circlePath);
                }
     
                // Dial ticks
                using (Pen pen = new Pen(Color.Black)) {
                    // Precalculated values saving convulted calculations per tick per frame
                    float longTickRadius = radius * 0.88f;
                    // Long ticks reach further inward (to 0.88 of the radius) than short ones
                    // (0.94).
                    float shortTickRadius = radius * 0.94f;
                    // 21 ticks span 20 intervals over 270°, or 13.5° each.
                    float anglePart = (float)(DegreesToRadians(circleAngle) / 20);
                    // At 45°, the point (cx - r·sin a, cy + r·cos a) is lower-left, matching the
                    // start of the arc; a larger a moves clockwise across the screen, reaching the
                    // top at 180° and lower-right at 315°.
                    float radians = (float)(DegreesToRadians((360 - circleAngle) / 2));

                    // Ticks, alternating long and short
                    for (int i = 0; i < 21; i++) {
                        float tickRadius;
                        // Even-numbered ticks, including both end ticks, are the long ones.
                        if (i % 2 == 0) tickRadius = longTickRadius;
                        else tickRadius = shortTickRadius;
                        pe.Graphics.DrawLine(pen, center.X - radius * (float)Math.Sin(radians), center.Y + radius * (float)Math.Cos(radians), center.X - tickRadius * (float)Math.Sin(radians), center.Y + tickRadius * (float)Math.Cos(radians));
                        radians += anglePart;
                    }
                } 
            }

            // Needle
            if (valuePaint != NotAvailableValue) {
                // The needle is built pointing straight down from the centre. It tapers from the
                // hub width to a tip 2 px wide, and the upper half of the hub circle closes the
                // shape.
                using (GraphicsPath arrowPath = new GraphicsPath()) {
                    // Needle drawing
                    float angle = GetValueAngle(valuePaint);
                    float arrowRadius = radius * arrowRadiusPer / 100;  // Radius of the needle circle touching the circle at the bottom
                    float arrowLength = radius * arrowLengthPer / 100;
                    arrowPath.AddLine(center.X - arrowRadius, center.Y, center.X - 1, center.Y + arrowLength);
                    arrowPath.AddLine(center.X - 1, center.Y + arrowLength, center.X + 1, center.Y + arrowLength);
                    arrowPath.AddLine(center.X + 1, center.Y + arrowLength, center.X + arrowRadius, center.Y);
                    arrowPath.AddArc(center.X - arrowRadius, center.Y - arrowRadius, 2 * arrowRadius, 2 * arrowRadius, 180, 180);
                    using (Matrix pinMatrix = new Matrix()) {
                        // Pointing down is 90° in GDI+ terms and dial zero sits at 135°, so the
                        // rotation is 45° plus the value angle; a reading at the range minimum
                        // turns the needle to lower-left.
                        pinMatrix.RotateAt(90 - (360 - circleAngle) / 2 + angle, center);
                        arrowPath.Transform(pinMatrix);
                    }

                    // Needle painting
                    using (Brush redBrush = new SolidBrush(Color.Red)) {
                        pe.Graphics.FillPath(redBrush, arrowPath);
                    }
                }
            }

            // Texts
            using (Brush textBrush = new SolidBrush(SystemColors.WindowText)) {

                // Main value
                float legendMargin = radius * (float)Math.Cos(DegreesToRadians((360 - circleAngle) / 2));
                float sideLen = radius * (float)Math.Sin(DegreesToRadians((360 - circleAngle) / 2));
                using (Font boldFont = new Font(Font, Font.Style | FontStyle.Bold)) {
                    // The value readout is centred vertically between the centre and the chord.
                    RectangleF mainTextRectangle = new RectangleF(availableRectangle.Left, center.Y + (legendMargin - captionHeight) / 2f, availableRectangle.Width, captionHeight);
                    pe.Graphics.DrawString(valueText, boldFont, textBrush, mainTextRectangle, centeredFormat);
                }

                // Other values
                float valueRadius = Math.Min(availableRectangle.Width / 2f - sideLen, sideLen / 2);

                // Min range
                float legendTop = center.Y + legendMargin + 0.07f * radius;
                // The min label is centred under the chord's left end and the max label under its
                // right end, both just below the dial.
                RectangleF minTextRectangle = new RectangleF(center.X - sideLen - valueRadius, legendTop, 2 * valueRadius, captionRectangle.Height);
                pe.Graphics.DrawString(minRangeText, Font, textBrush, minTextRectangle, centeredFormat);

                // Max range
                RectangleF maxTextRectangle = new RectangleF(center.X + sideLen - valueRadius, legendTop, 2 * valueRadius, captionRectangle.Height);
                pe.Graphics.DrawString(maxRangeText, Font, textBrush, maxTextRectangle, centeredFormat);

                // Normal range
                if (normalText != null) {
                    // The band text fills the gap between the min and max labels.
                    RectangleF normalTextRectangle = new RectangleF(center.X - sideLen + valueRadius, legendTop, 2 * (sideLen - valueRadius), captionRectangle.Height);
                    pe.Graphics.DrawString(normalText, Font, textBrush, normalTextRectangle, centeredFormat);
                }
            }
        }

        protected override void OnResize(EventArgs e) {
            Invalidate();
            base.OnResize(e);
        }

        /// <summary>
        /// Interpolates linearly along the Points curve. Values left of the first X or right of the
        /// last X are extrapolated from the end segment. For points (0,0),(100,50), a value of 30
        /// gives 0 + 30·50/100 = 15, and 200 gives 100; integer division truncates.
        /// </summary>
        protected int GetPointedValue(int value) {
            if (value == NotAvailableValue) return NotAvailableValue;

            // Find the surrounding points

            int pos1, pos2;
            // The end checks also guarantee that the binary search below only runs when first X <
            // value < last X.
            if (value <= points[0].X) {
                pos1 = 0;
                pos2 = 1;
            }
            else if (value >= points[points.Length - 1].X) {
                pos1 = points.Length - 2;
                pos2 = points.Length - 1;
            }
            else {
                pos1 = 0;
                pos2 = points.Length - 1;
                // The search keeps points[pos1].X <= value < points[pos2].X and narrows until the
                // two indices are adjacent.
                while (pos2 - pos1 > 1) {
                    int posMiddle = (pos1 + pos2) / 2;
                    Point ptest = points[posMiddle];
                    if (value < ptest.X) {
                        pos2 = posMiddle;
                    }
                    else if (value > ptest.X) {
                        pos1 = posMiddle;
                    }
                    else {
                        // On an exact hit, the segment starting at that point is used, and the
                        // loop ends because the indices are adjacent. posMiddle + 1 stays in
                        // bounds because value is below the last X.
                        pos1 = posMiddle;
                        pos2 = posMiddle + 1;
                    }
                }
            }

            // Map between them according to the markers

            Point p1 = points[pos1];
            Point p2 = points[pos2];
            // The product is formed before the division, so precision is lost only once.
            return p1.Y + (value - p1.X) * (p2.Y - p1.Y) / (p2.X - p1.X);
        }

        protected string GetValueText(int value) {
            // String representation with respect to weight and unit logic
            if (weight != 0) {
                // A negative weight shows that many decimals; a zero or positive weight shows
                // none. For example, weight -2 turns 1234 into 12.34 using F2, with the current
                // culture's separator.
                string format = weight < 0 ? "F" + (-weight).ToString() : "F0";
                return (value * Math.Pow(10, weight)).ToString(format);
            }
            else return value.ToString();
        }

        /// <summary>
        /// Clamps to 0..circleAngle. Integer arithmetic truncates, so on a 0..100 range a value of
        /// 33 gives 8910 / 100 = 89 degrees.
        /// </summary>
        protected float GetValueAngle(int value) {
            float result; if (value <= rangePaint.Min) result = 0;
            else if (value >= rangePaint.Max) result = circleAngle;
            else result = ((value - rangePaint.Min) * circleAngle) / (rangePaint.Max - rangePaint.Min); return result;
        }

        protected double DegreesToRadians(double degrees) {
            return degrees * Math.PI / 180;
        }
    }
}
