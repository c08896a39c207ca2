using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
    /// <summary>
    /// Base of the numeric gauges (arrow, bar). It keeps the reading and its scaling, and works out
    /// what the subclasses paint: the mapped value, ranges and texts. Values pass through the
    /// optional Points curve before display, and double-click toggles to raw values.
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
        protected Point[] points;
        protected int pointsDelta;
        protected bool signed;
        protected int code;
        protected Value value;
        protected bool rawMode;
        protected Range rangePaint;
        protected string minRangeText;
        protected string maxRangeText;
        protected Range normalRangePaint;
        protected string normalText;
        protected int valuePaint;
        protected string valueText;
        protected bool normalValue;

        public ZoneNumericIndicator()
        {
            range.Min = 0; range.Max = 255;
            normalRange.Min = 0; normalRange.Max = 0;
            code = -1;
            value = Value.Null;
            UpdatePaint();
        }

        public string Caption
        {
            get { return caption; }
            set { if (value != caption) { caption = value; Invalidate(); } }
        }

        public Range Range
        {
            get { return range; }
            set
            {
                if (value.Min != range.Min || value.Max != range.Max)
                {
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

        /// <summary>
        /// Conversion table from raw to shown values, or null for none. X must strictly increase
        /// and every Y step must go the same way.
        /// </summary>
        public Point[] Points
        {
            get { return points; }
            set
            {
                if (value == null) { points = null; pointsDelta = 0; UpdatePaint(); return; }
                if (value.Length < 2) throw new ArgumentException("Invalid points array");
                int delta = value[value.Length - 1].Y - value[0].Y;
                for (int i = 1; i < value.Length; i++)
                {
                    if (value[i].X - value[i - 1].X <= 0) throw new ArgumentException("Invalid points array");
                    if ((value[i].Y - value[i - 1].Y) * delta < 0) throw new ArgumentException("Invalid points array");
                }
                points = value; pointsDelta = delta; UpdatePaint();
            }
        }

        /// <summary>
        /// Signed zones read bytes and words as two's complement.
        /// </summary>
        public bool Signed
        {
            get { return signed; }
            set { signed = value; }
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
            Value newValue = Value.Null;
            newValue.Type = ValueType.Int;
            newValue.Int = value;
            Value = newValue;
        }

        public override void SetShortValue(ushort value)
        {
            SetIntValue(signed ? (int)(short)value : value);
        }

        public override void SetByteValue(byte value)
        {
            SetIntValue(signed ? (int)(sbyte)value : value);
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
            rawMode = !rawMode; UpdatePaint();
            base.OnDoubleClick(e);
        }

        protected virtual void UpdatePaint()
        {
            int rawValue = value.Type == ValueType.Int ? value.Int : NotAvailable;
            if (!rawMode)
            {
                if (points != null)
                {
                    // Descending points are supported, so the painted range is swapped for them.
                    if (pointsDelta > 0)
                    {
                        rangePaint.Min = GetPointedValue(range.Min); rangePaint.Max = GetPointedValue(range.Max);
                        normalRangePaint.Min = GetPointedValue(normalRange.Min); normalRangePaint.Max = GetPointedValue(normalRange.Max);
                    }
                    else
                    {
                        rangePaint.Min = GetPointedValue(range.Max); rangePaint.Max = GetPointedValue(range.Min);
                        normalRangePaint.Min = GetPointedValue(normalRange.Max); normalRangePaint.Max = GetPointedValue(normalRange.Min);
                    }
                    valuePaint = GetPointedValue(rawValue);
                }
                else
                {
                    rangePaint = range; normalRangePaint = normalRange; valuePaint = rawValue;
                }
                minRangeText = Configuration.GetValueNumericText(weight, rangePaint.Min);
                maxRangeText = Configuration.GetValueNumericText(weight, rangePaint.Max);
                if (normalRangePaint.Min != normalRangePaint.Max)
                    normalText = Configuration.GetValueNumericText(weight, normalRangePaint.Min) + ".." + Configuration.GetValueNumericText(weight, normalRangePaint.Max);
                else
                    normalText = null;
            }
            else
            {
                rangePaint = range; normalRangePaint = normalRange; valuePaint = rawValue;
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

            if (value.Type == ValueType.String) valueText = value.String;
            else if (valuePaint == NotAvailable) valueText = "NA";
            else if (valuePaint < rangePaint.Min || valuePaint > rangePaint.Max) valueText = "OVF";
            else if (rawMode) valueText = valuePaint.ToString();
            else if (unit != null) valueText = Configuration.GetValueNumericText(weight, valuePaint) + ' ' + unit;
            else valueText = Configuration.GetValueNumericText(weight, valuePaint);

            Invalidate();
        }

        private int GetPointedValue(int value)
        {
            if (value == NotAvailable) return NotAvailable;
            return Configuration.GetPointedValue(points, value);
        }
    }
}
