using System;
using System.Drawing;

namespace MonoScan
{
	/// <summary>
	/// One series of a ZoneGraph: how a zone's raw values are scaled and labelled. Changed is
	/// raised only when a property really changes, because the graph then drops that series'
	/// history.
	/// </summary>
	public class ZoneNumeric
	{
		private string caption;
		private int code;
		private bool signed;
		private Range range;
		private Range normalRange;
		private int weight;
		private string unit;
		private Point[] points;

		public event EventHandler Changed;

		public ZoneNumeric()
		{
			range = new Range(0, 255);
		}

		public string Caption
		{
			get { return caption; }
			set { if (value != caption) { caption = value; OnChanged(); } }
		}

		public int Code
		{
			get { return code; }
			set { if (value != code) { code = value; OnChanged(); } }
		}

		public bool Signed
		{
			get { return signed; }
			set { if (value != signed) { signed = value; OnChanged(); } }
		}

		public Range Range
		{
			get { return range; }
			set { if (value.Min != range.Min || value.Max != range.Max) { range = value; OnChanged(); } }
		}

		public Range NormalRange
		{
			get { return normalRange; }
			set { if (value.Min != normalRange.Min || value.Max != normalRange.Max) { normalRange = value; OnChanged(); } }
		}

		public int Weight
		{
			get { return weight; }
			set { if (value != weight) { weight = value; OnChanged(); } }
		}

		public string Unit
		{
			get { return unit; }
			set { if (value != unit) { unit = value; OnChanged(); } }
		}

		/// <summary>
		/// Conversion table from raw to shown values, or null for none.
		/// </summary>
		public Point[] Points
		{
			get { return points; }
			set { if (value != points) { points = value; OnChanged(); } }
		}

		protected virtual void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
	}
}
