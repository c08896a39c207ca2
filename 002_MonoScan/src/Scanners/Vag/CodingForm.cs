using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Modal dialog that asks for the new coding of a control unit. The workshop code is only
	/// shown; the caller sends it with the coding.
	/// </summary>
	public class CodingForm : DialogForm
	{
		private Label workshopCodeLabel;
		private TextBox workshopCodeTextBox;
		private Label codingLabel;
		private NumericUpDown codingNumericUpDown;
		private Button okButton;
		private Button cancelButton;

		public CodingForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			workshopCodeLabel = new Label();
			workshopCodeTextBox = new TextBox();
			codingLabel = new Label();
			codingNumericUpDown = new NumericUpDown();
			okButton = new Button();
			cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(codingNumericUpDown)).BeginInit();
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
			// codingLabel
			//
			codingLabel.AutoSize = true;
			codingLabel.Location = new Point(12, 43);
			codingLabel.Name = "codingLabel";
			codingLabel.TabIndex = 2;
			codingLabel.Text = "Coding";
			//
			// codingNumericUpDown
			//
			// KW1281 codings are 15-bit numbers of up to five digits.
			codingNumericUpDown.Location = new Point(110, 40);
			codingNumericUpDown.Maximum = new decimal(32767);
			codingNumericUpDown.Name = "codingNumericUpDown";
			codingNumericUpDown.Size = new Size(90, 20);
			codingNumericUpDown.TabIndex = 3;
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
			// CodingForm
			//
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(224, 110);
			Controls.Add(workshopCodeLabel);
			Controls.Add(workshopCodeTextBox);
			Controls.Add(codingLabel);
			Controls.Add(codingNumericUpDown);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			Name = "CodingForm";
			Text = "Recode";
			((System.ComponentModel.ISupportInitialize)(codingNumericUpDown)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		public uint WorkshopCode
		{
			set { workshopCodeTextBox.Text = value.ToString("D5"); }
		}

		public ushort Coding
		{
			get { return (ushort)codingNumericUpDown.Value; }
		}
	}
}
