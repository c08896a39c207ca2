namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Modal dialog that asks for the new coding of a control unit.
	/// </summary>
	public class CodingForm : CodeForm
	{
		// KW1281 codings are 15-bit numbers of up to five digits.
		public CodingForm() : base(" Recode", "Coding", 32767)
		{
		}

		public ushort Coding
		{
			get { return Code; }
		}
	}
}
