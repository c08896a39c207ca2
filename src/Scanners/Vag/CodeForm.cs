/*
 * Builds a dialog with a read-only workshop code box and a numeric code field. The constructor
 * sets the title, the caption and the upper limit once InitializeComponent has created the
 * controls. Subclasses read the entered value through Code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan.Scanners.Vag
{
	/// <summary>
	/// Modal dialog that asks for one code for the control unit (the base of CodingForm and
	/// LoginForm). The workshop code is only shown; the caller sends it with the code.
	/// </summary>
	public class CodeForm : DialogForm
	{
		private Label workshopCodeLabel;
		private TextBox workshopCodeTextBox;
		private Label codeLabel;
		private NumericUpDown codeNumericUpDown;
		private Button okButton;
		private Button cancelButton;

		protected CodeForm(string text, string codeText, int maximum)
		{
			InitializeComponent();

			Text = text;
			codeLabel.Text = codeText;
			codeNumericUpDown.Maximum = maximum;
		}

		private void InitializeComponent()
		{
			workshopCodeLabel = new Label();
			workshopCodeTextBox = new TextBox();
			codeLabel = new Label();
			codeNumericUpDown = new NumericUpDown();
			okButton = new Button();
			cancelButton = new Button();
			((System.ComponentModel.ISupportInitialize)(codeNumericUpDown)).BeginInit();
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
			// codeLabel
			//
			codeLabel.AutoSize = true;
			codeLabel.Location = new Point(12, 43);
			codeLabel.Name = "codeLabel";
			codeLabel.TabIndex = 2;
			//
			// codeNumericUpDown
			//
			codeNumericUpDown.Location = new Point(110, 40);
			codeNumericUpDown.Name = "codeNumericUpDown";
			codeNumericUpDown.Size = new Size(90, 20);
			codeNumericUpDown.TabIndex = 3;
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
			// CodeForm
			//
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(224, 110);
			Controls.Add(workshopCodeLabel);
			Controls.Add(workshopCodeTextBox);
			Controls.Add(codeLabel);
			Controls.Add(codeNumericUpDown);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			Name = "CodeForm";
			((System.ComponentModel.ISupportInitialize)(codeNumericUpDown)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		public uint WorkshopCode
		{
			// D5 pads to five digits, so 42 shows as 00042.
			set { workshopCodeTextBox.Text = value.ToString("D5"); }
		}

		protected ushort Code
		{
			get { return (ushort)codeNumericUpDown.Value; }
		}
	}
}
