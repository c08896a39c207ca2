/*
 * Keeps one reading of a numeric gauge with its scale, normal band, weight and unit, and turns
 * them into ready-made paint fields that the subclasses only read. The Range, NormalRange, Weight,
 * Unit and Value setters call UpdatePaint only when the new value differs. UpdatePaint recomputes
 * every paint field together and invalidates the control. The Set*Value methods build a Value and
 * go through the Value setter, so they share that path. Double-click flips rawMode, which switches
 * every text between Configuration's weight-scaled numbers and plain integers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
    /// <summary>
    /// Base of the numeric gauges (arrow, bar). It keeps the reading and its scaling, and works out
    /// what the subclasses paint: the value, ranges and texts. Double-click toggles to raw values.
    /// </summary>
    public class ZoneNumericIndicator : ZoneIndicator
    {
        /// <summary>
        /// The painted value of a reading that is not available.
        /// </summary>
        protected const int NotAvailable = int.MinValue;

        protected string caption;
        protected Range range;
        protected Range normalRange;
        protected int weight;
        protected string unit;
        protected int code;
        protected Value value;
        protected bool rawMode;
        /// <summary>
        /// From here on, outputs of UpdatePaint, rebuilt together on each call from the fields
        /// above.
        /// </summary>
        protected Range rangePaint;
        protected string minRangeText;
        protected string maxRangeText;
        protected Range normalRangePaint;
        protected string normalText;
        /// <summary>
        /// The reading as an int, or NotAvailable when its type is not Int, which covers both
        /// Value.Null and string readings.
        /// </summary>
        protected int valuePaint;
        protected string valueText;
        protected bool normalValue;

        public ZoneNumericIndicator()
        {
            // Default scale 0..255 and an empty normal band (Min equal to Max), which UpdatePaint
            // treats as no band. UpdatePaint then runs so the paint fields already hold the NA
            // text before the first paint.
            range.Min = 0; range.Max = 255;
            normalRange.Min = 0; normalRange.Max = 0;
            code = -1;
            value = Value.Null;
            UpdatePaint();
        }

        public string Caption
        {
            get { return caption; }
            // Only a repaint is needed, since no paint field depends on the caption.
            set { if (value != caption) { caption = value; Invalidate(); } }
        }

        public Range Range
        {
            get { return range; }
            set
            {
                if (value.Min != range.Min || value.Max != range.Max)
                {
                    // The scale must have Min strictly below Max; the check sits inside the change
                    // test, so assigning the current range again never throws.
                    if (value.Min >= value.Max) throw new ArgumentException("Invalid range");
                    range = value; UpdatePaint();
                }
            }
        }

        public Range NormalRange
        {
            get { return normalRange; }
            set
            {
                if (value.Min != normalRange.Min || value.Max != normalRange.Max)
                {
                    // Unlike Range, Min equal to Max is allowed here and means no normal band.
                    if (value.Min > value.Max) throw new ArgumentException("Invalid range");
                    normalRange = value; UpdatePaint();
                }
            }
        }

        public int Weight
        {
            get { return weight; }
            set { if (value != weight) { weight = value; UpdatePaint(); } }
        }

        public string Unit
        {
            get { return unit; }
            set { if (value != unit) { unit = value; UpdatePaint(); } }
        }

        public override int Code
        {
            get { return code; }
            set { code = value; }
        }

        public override Value Value
        {
            get { return value; }
            set { if (value != this.value) { this.value = value; UpdatePaint(); } }
        }

        public override void SetIntValue(int value)
        {
            // Starting from Value.Null leaves every field but Type and Int as they are in Null.
            Value newValue = Value.Null;
            newValue.Type = ValueType.Int;
            newValue.Int = value;
            Value = newValue;
        }

        public override void SetShortValue(ushort value)
        {
            SetIntValue(value);
        }

        public override void SetByteValue(byte value)
        {
            SetIntValue(value);
        }

        public override void SetStringValue(string value)
        {
            Value newValue = Value.Null;
            newValue.Type = ValueType.String;
            newValue.String = value;
            Value = newValue;
        }

        public override void SetNotAvailableValue()
        {
            Value = Value.Null;
        }

        public override string ToString()
        {
            return caption + " : " + valueText;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // The mode flips and the texts are rebuilt before base raises DoubleClick, so its
            // handlers already see the new texts.
            rawMode = !rawMode; UpdatePaint();
            base.OnDoubleClick(e);
        }

        protected virtual void UpdatePaint()
        {
            rangePaint = range; normalRangePaint = normalRange;
            valuePaint = value.Type == ValueType.Int ? value.Int : NotAvailable;
            if (!rawMode)
            {
                minRangeText = Configuration.GetValueNumericText(weight, rangePaint.Min);
                maxRangeText = Configuration.GetValueNumericText(weight, rangePaint.Max);
                // Band text only when Min differs from Max; for example a band of 0..0 leaves
                // normalText null, which also makes every value count as normal below.
                if (normalRangePaint.Min != normalRangePaint.Max)
                    normalText = Configuration.GetValueNumericText(weight, normalRangePaint.Min) + ".." + Configuration.GetValueNumericText(weight, normalRangePaint.Max);
                else
                    normalText = null;
            }
            else
            {
                minRangeText = rangePaint.Min.ToString(); maxRangeText = rangePaint.Max.ToString();
                if (normalRangePaint.Min != normalRangePaint.Max)
                    normalText = normalRangePaint.Min.ToString() + ".." + normalRangePaint.Max.ToString();
                else
                    normalText = null;
            }

            // An empty normal band means no band, and a reading that is not available never marks
            // the gauge abnormal.
            normalValue = normalText == null || valuePaint == NotAvailable ||
                (valuePaint >= normalRangePaint.Min && valuePaint <= normalRangePaint.Max);

            // The order decides the text: a string reading shows as it is, then NA, then OVF for a
            // value outside the scale, even in raw mode. For example with scale 0..255, an Int of
            // 300 shows OVF, while 100 shows "100" in raw mode, or Configuration's text for the
            // weight and 100, a space and the unit otherwise.
            if (value.Type == ValueType.String) valueText = value.String;
            else if (valuePaint == NotAvailable) valueText = "NA";
            else if (valuePaint < rangePaint.Min || valuePaint > rangePaint.Max) valueText = "OVF";
            else if (rawMode) valueText = valuePaint.ToString();
            else if (unit != null) valueText = Configuration.GetValueNumericText(weight, valuePaint) + ' ' + unit;
            else valueText = Configuration.GetValueNumericText(weight, valuePaint);

            Invalidate();
        }
    }
}
