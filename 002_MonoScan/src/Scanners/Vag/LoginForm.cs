using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Modal dialog that asks for the pass code that logs in to a control unit. The workshop code
	/// is only shown; the caller sends it with the pass code.
	/// </summary>
	public class LoginForm : DialogForm
	{
		private Label workshopCodeLabel;
		private TextBox workshopCodeTextBox;
		private Label passCodeLabel;
		private NumericUpDown passCodeNumericUpDown;
		private Button okButton;
		private Button cancelButton;

		public LoginForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			workshopCodeLabel = new Label();
			workshopCodeTextBox = new TextBox();
			passCodeLabel = new Label();
			passCodeNumericUpDown = new NumericUpDown();
			okButton = new Button();
			cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(passCodeNumericUpDown)).BeginInit();
			SuspendLayout();
			//
			// workshopCodeLabel
			//
			workshopCodeLabel.AutoSize = true;
			workshopCodeLabel.Location = new Point(12, 15);
			workshopCodeLabel.Name = "workshopCodeLabel";
			workshopCodeLabel.TabIndex = 0;
			workshopCodeLabel.Text = "Workshop Code";
			//
			// workshopCodeTextBox
			//
			workshopCodeTextBox.Location = new Point(110, 12);
			workshopCodeTextBox.Name = "workshopCodeTextBox";
			workshopCodeTextBox.ReadOnly = true;
			workshopCodeTextBox.Size = new Size(90, 20);
			workshopCodeTextBox.TabIndex = 1;
			workshopCodeTextBox.TabStop = false;
			//
			// passCodeLabel
			//
			passCodeLabel.AutoSize = true;
			passCodeLabel.Location = new Point(12, 43);
			passCodeLabel.Name = "passCodeLabel";
			passCodeLabel.TabIndex = 2;
			passCodeLabel.Text = "Pass Code";
			//
			// passCodeNumericUpDown
			//
			// Login pass codes are 16-bit numbers of up to five digits.
			passCodeNumericUpDown.Location = new Point(110, 40);
			passCodeNumericUpDown.Maximum = new decimal(65535);
			passCodeNumericUpDown.Name = "passCodeNumericUpDown";
			passCodeNumericUpDown.Size = new Size(90, 20);
			passCodeNumericUpDown.TabIndex = 3;
			//
			// okButton
			//
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(32, 75);
			okButton.Name = "okButton";
			okButton.Size = new Size(75, 23);
			okButton.TabIndex = 4;
			okButton.Text = "OK";
			//
			// cancelButton
			//
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(117, 75);
			cancelButton.Name = "cancelButton";
			cancelButton.Size = new Size(75, 23);
			cancelButton.TabIndex = 5;
			cancelButton.Text = "Cancel";
			//
			// LoginForm
			//
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(224, 110);
			Controls.Add(workshopCodeLabel);
			Controls.Add(workshopCodeTextBox);
			Controls.Add(passCodeLabel);
			Controls.Add(passCodeNumericUpDown);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			Name = "LoginForm";
			Text = "Login";
			((System.ComponentModel.ISupportInitialize)(passCodeNumericUpDown)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		public uint WorkshopCode
		{
			set { workshopCodeTextBox.Text = value.ToString("D5"); }
		}

		public ushort PassCode
		{
			get { return (ushort)passCodeNumericUpDown.Value; }
		}
	}
}
