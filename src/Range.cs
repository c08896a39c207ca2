namespace MonoScan
{
	/// <summary>
	/// An inclusive span of raw values. Min and Max are its only fields, so callers may fill a
	/// local one field by field.
	/// </summary>
	public struct Range
	{
		public int Min;
		public int Max;

		public Range(int min, int max)
		{
			Min = min;
			Max = max;
		}
	}
}
