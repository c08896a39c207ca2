/*
 * Edits the program's settings through controls built in code, one row per setting, and exposes
 * each setting as a typed property that converts between the control and the setting's type. The
 * combo boxes hold the boxed enum values themselves, so the getters cast SelectedItem straight
 * back. The NumericUpDown maxima keep the getters' casts from decimal to int or uint in range.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// Tools > Options: the program's settings on four pages (General, KW2000, KW1281, Adapter
	/// and Display). MainForm sets every property before showing it and reads them back on OK.
	/// </summary>
	public class OptionsForm : DialogForm
	{
		private TabControl tabControl;
		private TabPage generalTabPage;
		private TabPage kw2000TabPage;
		private TabPage kw1281TabPage;
		private TabPage adapterTabPage;
		private Button okButton;
		private Button cancelButton;

		private ComboBox protocolComboBox;
		private ComboBox messageLevelComboBox;
		private NumericUpDown logCapacityNumericUpDown;
		private NumericUpDown workshopCodeNumericUpDown;

		private ComboBox startCommTypeComboBox;
		private NumericUpDown isoBlockTimeoutNumericUpDown;
		private NumericUpDown isoByteTimeoutNumericUpDown;
		private NumericUpDown isoConnectAttemptCountNumericUpDown;
		private NumericUpDown serviceAttemptCountNumericUpDown;
		private TextBox scannerAddressTextBox;

		private TextBox baudRatesTextBox;
		private NumericUpDown vagBlockTimeoutNumericUpDown;
		private NumericUpDown vagByteTimeoutNumericUpDown;
		private NumericUpDown vagConnectAttemptCountNumericUpDown;
		private NumericUpDown sendAttemptCountNumericUpDown;
		private NumericUpDown breakAttemptCountNumericUpDown;

		private NumericUpDown portNumericUpDown;
		private CheckBox enableDtrCheckBox;
		private CheckBox graphBlackBackgroundCheckBox;
		private ComboBox graphCursorTypeComboBox;
		private NumericUpDown graphCapacityNumericUpDown;

		public OptionsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The row helpers add each control to its page as they make it. The log capacity maximum
		/// of int.MaxValue / 1000 keeps the count in characters, that value times 1000, within an
		/// int.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl = new TabControl();
			this.generalTabPage = new TabPage();
			this.kw2000TabPage = new TabPage();
			this.kw1281TabPage = new TabPage();
			this.adapterTabPage = new TabPage();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();
			// 
			// generalTabPage
			// 
			this.generalTabPage.Text = "General";
			this.protocolComboBox = AddComboBox(this.generalTabPage, 0, "Protocol", Enum.GetValues(typeof(Protocol)));
			this.messageLevelComboBox = AddComboBox(this.generalTabPage, 1, "Messages level", Enum.GetValues(typeof(MonoComm.MessageLevel)));
			this.logCapacityNumericUpDown = AddNumericUpDown(this.generalTabPage, 2, "Log capacity (thousands of characters)", 0, int.MaxValue / 1000);
			this.workshopCodeNumericUpDown = AddNumericUpDown(this.generalTabPage, 3, "Workshop code", 0, uint.MaxValue);
			// 
			// kw2000TabPage
			// 
			this.kw2000TabPage.Text = "KW2000";
			this.startCommTypeComboBox = AddComboBox(this.kw2000TabPage, 0, "Start communication", Enum.GetValues(typeof(StartCommType)));
			this.isoBlockTimeoutNumericUpDown = AddNumericUpDown(this.kw2000TabPage, 1, "Block timeout (ms)", 0, uint.MaxValue);
			this.isoByteTimeoutNumericUpDown = AddNumericUpDown(this.kw2000TabPage, 2, "Byte timeout (ms)", 0, uint.MaxValue);
			this.isoConnectAttemptCountNumericUpDown = AddNumericUpDown(this.kw2000TabPage, 3, "Connect attempts", 0, uint.MaxValue);
			this.serviceAttemptCountNumericUpDown = AddNumericUpDown(this.kw2000TabPage, 4, "Service attempts", 0, uint.MaxValue);
			this.scannerAddressTextBox = AddTextBox(this.kw2000TabPage, 5, "Scanner address (hex)");
			// 
			// kw1281TabPage
			// 
			this.kw1281TabPage.Text = "KW1281";
			this.baudRatesTextBox = AddTextBox(this.kw1281TabPage, 0, "Baud rates (in try order)");
			this.vagBlockTimeoutNumericUpDown = AddNumericUpDown(this.kw1281TabPage, 1, "Block timeout (ms)", 0, uint.MaxValue);
			this.vagByteTimeoutNumericUpDown = AddNumericUpDown(this.kw1281TabPage, 2, "Byte timeout (ms)", 0, uint.MaxValue);
			this.vagConnectAttemptCountNumericUpDown = AddNumericUpDown(this.kw1281TabPage, 3, "Connect attempts", 0, uint.MaxValue);
			this.sendAttemptCountNumericUpDown = AddNumericUpDown(this.kw1281TabPage, 4, "Send attempts", 0, uint.MaxValue);
			this.breakAttemptCountNumericUpDown = AddNumericUpDown(this.kw1281TabPage, 5, "Break attempts", 0, uint.MaxValue);
			// 
			// adapterTabPage
			// 
			this.adapterTabPage.Text = "Adapter and Display";
			this.portNumericUpDown = AddNumericUpDown(this.adapterTabPage, 0, "COM port", 0, int.MaxValue);
			this.enableDtrCheckBox = AddCheckBox(this.adapterTabPage, 1, "Enable DTR");
			this.graphBlackBackgroundCheckBox = AddCheckBox(this.adapterTabPage, 2, "Graph black background");
			this.graphCursorTypeComboBox = AddComboBox(this.adapterTabPage, 3, "Graph cursor", Enum.GetValues(typeof(ZoneGraphCursorType)));
			this.graphCapacityNumericUpDown = AddNumericUpDown(this.adapterTabPage, 4, "Graph capacity (values)", 0, int.MaxValue);
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.generalTabPage);
			this.tabControl.Controls.Add(this.kw2000TabPage);
			this.tabControl.Controls.Add(this.kw1281TabPage);
			this.tabControl.Controls.Add(this.adapterTabPage);
			this.tabControl.Location = new Point(8, 8);
			this.tabControl.Name = "tabControl";
			this.tabControl.Size = new Size(424, 226);
			this.tabControl.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(276, 242);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(357, 242);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// OptionsForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(440, 274);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Name = "OptionsForm";
			this.Text = " Options";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Row r puts the label at y 14 + 30r, four pixels below the editor at 10 + 30r, so its
		/// text lines up with the editor's; row 2, for example, gives 74 and 70.
		/// </summary>
		private static Label AddLabel(TabPage tabPage, int row, string text)
		{
			Label label = new Label();
			label.AutoSize = true;
			label.Location = new Point(8, 14 + row * 30);
			label.Text = text;
			tabPage.Controls.Add(label);
			return label;
		}

		private static ComboBox AddComboBox(TabPage tabPage, int row, string text, Array items)
		{
			AddLabel(tabPage, row, text);
			ComboBox comboBox = new ComboBox();
			// DropDownList allows only the listed items, so any selection is one of the enum
			// values. With nothing selected, SelectedItem is null and the getters' enum casts
			// throw, so the setters must run first.
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox.Location = new Point(250, 10 + row * 30);
			comboBox.Size = new Size(150, 21);
			comboBox.TabIndex = row;
			foreach (object item in items)
				comboBox.Items.Add(item);
			tabPage.Controls.Add(comboBox);
			return comboBox;
		}

		private static NumericUpDown AddNumericUpDown(TabPage tabPage, int row, string text, decimal minimum, decimal maximum)
		{
			AddLabel(tabPage, row, text);
			NumericUpDown numericUpDown = new NumericUpDown();
			numericUpDown.Location = new Point(250, 10 + row * 30);
			numericUpDown.Size = new Size(150, 20);
			numericUpDown.Minimum = minimum;
			numericUpDown.Maximum = maximum;
			numericUpDown.TabIndex = row;
			tabPage.Controls.Add(numericUpDown);
			return numericUpDown;
		}

		private static TextBox AddTextBox(TabPage tabPage, int row, string text)
		{
			AddLabel(tabPage, row, text);
			TextBox textBox = new TextBox();
			textBox.Location = new Point(250, 10 + row * 30);
			textBox.Size = new Size(150, 20);
			textBox.TabIndex = row;
			tabPage.Controls.Add(textBox);
			return textBox;
		}

		/// <summary>
		/// A check box fills its row itself at x 8 and needs no separate label.
		/// </summary>
		private static CheckBox AddCheckBox(TabPage tabPage, int row, string text)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.AutoSize = true;
			checkBox.Location = new Point(8, 12 + row * 30);
			checkBox.Text = text;
			checkBox.TabIndex = row;
			tabPage.Controls.Add(checkBox);
			return checkBox;
		}

		public Protocol Protocol
		{
			get { return (Protocol)protocolComboBox.SelectedItem; }
			set { protocolComboBox.SelectedItem = value; }
		}

		public MonoComm.MessageLevel MessageLevel
		{
			get { return (MonoComm.MessageLevel)messageLevelComboBox.SelectedItem; }
			set { messageLevelComboBox.SelectedItem = value; }
		}

		/// <summary>
		/// Thousands of characters.
		/// </summary>
		public int LogCapacity
		{
			get { return (int)logCapacityNumericUpDown.Value; }
			// NumericUpDown throws when given a value outside Minimum..Maximum, so a negative
			// value here, or one above int.MaxValue / 1000, throws.
			set { logCapacityNumericUpDown.Value = value; }
		}

		public uint WorkshopCode
		{
			get { return (uint)workshopCodeNumericUpDown.Value; }
			// The control's range is 0..uint.MaxValue, so the cast back to uint cannot overflow.
			set { workshopCodeNumericUpDown.Value = value; }
		}

		public StartCommType StartCommType
		{
			get { return (StartCommType)startCommTypeComboBox.SelectedItem; }
			set { startCommTypeComboBox.SelectedItem = value; }
		}

		public uint IsoBlockTimeout
		{
			get { return (uint)isoBlockTimeoutNumericUpDown.Value; }
			set { isoBlockTimeoutNumericUpDown.Value = value; }
		}

		public uint IsoByteTimeout
		{
			get { return (uint)isoByteTimeoutNumericUpDown.Value; }
			set { isoByteTimeoutNumericUpDown.Value = value; }
		}

		public uint IsoConnectAttemptCount
		{
			get { return (uint)isoConnectAttemptCountNumericUpDown.Value; }
			set { isoConnectAttemptCountNumericUpDown.Value = value; }
		}

		public uint ServiceAttemptCount
		{
			get { return (uint)serviceAttemptCountNumericUpDown.Value; }
			set { serviceAttemptCountNumericUpDown.Value = value; }
		}

		/// <summary>
		/// Shown in hex; text that is not a hex byte throws when read.
		/// </summary>
		public byte ScannerAddress
		{
			// Parses the trimmed text as hex digits without a 0x prefix: "1f" gives 31, while
			// "0x1F", empty text or "100" (256) throw.
			get { return byte.Parse(scannerAddressTextBox.Text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture); }
			// Two uppercase hex digits, so 241 shows as F1 and 5 as 05.
			set { scannerAddressTextBox.Text = value.ToString("X2"); }
		}

		/// <summary>
		/// Shown as a comma-separated list in try order; text that is not a list of numbers throws
		/// when read.
		/// </summary>
		public uint[] BaudRates
		{
			get
			{
				// Commas and spaces both separate, and empty pieces are dropped: "10400,
				// 9600,,4800" gives 10400, 9600 and 4800, and empty text gives an empty array.
				string[] texts = baudRatesTextBox.Text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				uint[] baudRates = new uint[texts.Length];
				for (int i = 0; i < texts.Length; i++)
				{
					baudRates[i] = uint.Parse(texts[i], CultureInfo.InvariantCulture);
				}
				return baudRates;
			}
			set
			{
				string[] texts = new string[value.Length];
				for (int i = 0; i < value.Length; i++)
				{
					texts[i] = value[i].ToString(CultureInfo.InvariantCulture);
				}
				// Joined with a comma and a space, which the getter splits again, so 10400 and
				// 9600 round-trip through "10400, 9600".
				baudRatesTextBox.Text = string.Join(", ", texts);
			}
		}

		public uint VagBlockTimeout
		{
			get { return (uint)vagBlockTimeoutNumericUpDown.Value; }
			set { vagBlockTimeoutNumericUpDown.Value = value; }
		}

		public uint VagByteTimeout
		{
			get { return (uint)vagByteTimeoutNumericUpDown.Value; }
			set { vagByteTimeoutNumericUpDown.Value = value; }
		}

		public uint VagConnectAttemptCount
		{
			get { return (uint)vagConnectAttemptCountNumericUpDown.Value; }
			set { vagConnectAttemptCountNumericUpDown.Value = value; }
		}

		public uint SendAttemptCount
		{
			get { return (uint)sendAttemptCountNumericUpDown.Value; }
			set { sendAttemptCountNumericUpDown.Value = value; }
		}

		public uint BreakAttemptCount
		{
			get { return (uint)breakAttemptCountNumericUpDown.Value; }
			set { breakAttemptCountNumericUpDown.Value = value; }
		}

		/// <summary>
		/// The COM port number.
		/// </summary>
		public int Port
		{
			// The control allows 0..int.MaxValue, so the cast back to int stays in range.
			get { return (int)portNumericUpDown.Value; }
			set { portNumericUpDown.Value = value; }
		}

		public bool EnableDtr
		{
			get { return enableDtrCheckBox.Checked; }
			set { enableDtrCheckBox.Checked = value; }
		}

		public bool GraphBlackBackground
		{
			get { return graphBlackBackgroundCheckBox.Checked; }
			set { graphBlackBackgroundCheckBox.Checked = value; }
		}

		public ZoneGraphCursorType GraphCursorType
		{
			get { return (ZoneGraphCursorType)graphCursorTypeComboBox.SelectedItem; }
			set { graphCursorTypeComboBox.SelectedItem = value; }
		}

		public int GraphCapacity
		{
			get { return (int)graphCapacityNumericUpDown.Value; }
			set { graphCapacityNumericUpDown.Value = value; }
		}
	}
}
