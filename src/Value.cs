namespace MonoScan
{
	/// <summary>
	/// Kind of reading a zone indicator holds. None and NotAvailable are one value.
	/// </summary>
	public enum ValueType
	{
		None = 0,
		NotAvailable = None,
		Int,
		String
	}

	/// <summary>
	/// A zone reading: a number (or status bit-word), a text, or nothing. It is a struct so that
	/// the indicators can change their own copy field by field.
	/// </summary>
	public struct Value
	{
		public static readonly Value Null = new Value();

		public ValueType Type;
		public int Int;
		public string String;

		public static bool operator ==(Value value1, Value value2)
		{
			if (value1.Type != value2.Type)
				return false;
			if (value1.Type == ValueType.Int)
				return value1.Int == value2.Int;
			if (value1.Type == ValueType.String)
				return value1.String == value2.String;
			return true;
		}

		public static bool operator !=(Value value1, Value value2)
		{
			return !(value1 == value2);
		}

		public override bool Equals(object obj)
		{
			return obj is Value && this == (Value)obj;
		}

		public override int GetHashCode()
		{
			if (Type == ValueType.Int)
				return Int;
			if (Type == ValueType.String && String != null)
				return String.GetHashCode();
			return (int)Type;
		}
	}
}
