namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Modal dialog that asks for the pass code that logs in to a control unit.
	/// </summary>
	public class LoginForm : CodeForm
	{
		// Login pass codes are 16-bit numbers of up to five digits.
		public LoginForm() : base(" Login", "Pass Code", 65535)
		{
		}

		public ushort PassCode
		{
			get { return Code; }
		}
	}
}
