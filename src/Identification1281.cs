namespace MonoScan
{
	/// <summary>
	/// Index of a string in the identification a KW1281 control unit sends when connected. The
	/// first string is the control unit's part number, which selects its ControlUnit entry in
	/// MonoScan.xml.
	/// </summary>
	public enum Identification1281
	{
		ControlUnitNumber = 0
	}
}
