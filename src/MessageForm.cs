/*
 * Builds a modal message box from a caption, a text, an icon choice and a button choice, then
 * sizes the window to fit the text. The constructor picks a system icon, gives each button its
 * label and DialogResult, and sets AcceptButton and CancelButton. Only then does it call
 * LayoutControls, which needs the final text and the button count.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonoScan
{
	/// <summary>
	/// The program's message box: a caption, a text, an icon and the buttons Ok, OkCancel or
	/// YesNo. Escape presses Cancel, No or the single OK; closing the window gives Cancel.
	/// </summary>
	public class MessageForm : DialogForm
	{
		private PictureBox iconPictureBox;
		private Label textLabel;
		private Button firstButton;
		private Button secondButton;

		public MessageForm(string caption, string text, MessageFormIcon icon, MessageFormButtons buttons)
		{
			InitializeComponent();

			// Null caption or text become empty, so the label and its measured size stay defined.
			Text = caption != null ? caption : "";
			textLabel.Text = text != null ? text : "";

			Icon formIcon;
			switch (icon)
			{
				case MessageFormIcon.Hand:
					formIcon = SystemIcons.Hand;
					break;
				case MessageFormIcon.Question:
					formIcon = SystemIcons.Question;
					break;
				case MessageFormIcon.Exclamation:
					formIcon = SystemIcons.Exclamation;
					break;
				// Any other icon value falls back to the asterisk icon.
				default:
					formIcon = SystemIcons.Asterisk;
					break;
			}
			// ToBitmap makes a new bitmap that this form owns and frees in Dispose.
			iconPictureBox.Image = formIcon.ToBitmap();

			switch (buttons)
			{
				case MessageFormButtons.OkCancel:
					SetButton(firstButton, "OK", DialogResult.OK);
					SetButton(secondButton, "Cancel", DialogResult.Cancel);
					AcceptButton = firstButton;
					CancelButton = secondButton;
					break;
				case MessageFormButtons.YesNo:
					SetButton(firstButton, "&Yes", DialogResult.Yes);
					SetButton(secondButton, "&No", DialogResult.No);
					AcceptButton = firstButton;
					CancelButton = secondButton;
					break;
				default:
					// A single OK button, which Escape also presses.
					secondButton.Visible = false;
					SetButton(firstButton, "OK", DialogResult.OK);
					AcceptButton = firstButton;
					CancelButton = firstButton;
					break;
			}

			LayoutControls(buttons == MessageFormButtons.Ok ? 1 : 2);
		}

		private void InitializeComponent()
		{
			this.iconPictureBox = new PictureBox();
			this.textLabel = new Label();
			this.firstButton = new Button();
			this.secondButton = new Button();
			this.SuspendLayout();
			// 
			// iconPictureBox
			// 
			this.iconPictureBox.Location = new Point(12, 12);
			this.iconPictureBox.Name = "iconPictureBox";
			this.iconPictureBox.Size = new Size(32, 32);
			this.iconPictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
			this.iconPictureBox.TabStop = false;
			// 
			// textLabel
			// 
			this.textLabel.Location = new Point(56, 12);
			this.textLabel.Name = "textLabel";
			this.textLabel.TabIndex = 0;
			// 
			// firstButton
			// 
			this.firstButton.Name = "firstButton";
			this.firstButton.Size = new Size(75, 23);
			this.firstButton.TabIndex = 1;
			// 
			// secondButton
			// 
			this.secondButton.Name = "secondButton";
			this.secondButton.Size = new Size(75, 23);
			this.secondButton.TabIndex = 2;
			// 
			// MessageForm
			// 
			this.Controls.Add(this.iconPictureBox);
			this.Controls.Add(this.textLabel);
			this.Controls.Add(this.firstButton);
			this.Controls.Add(this.secondButton);
			this.Name = "MessageForm";
			this.ResumeLayout(false);
		}

		private static void SetButton(Button button, string text, DialogResult dialogResult)
		{
			button.Text = text;
			button.DialogResult = dialogResult;
		}

		/// <summary>
		/// Sizes the label to its text (wrapped at 400 pixels) and puts the buttons centred below.
		/// </summary>
		private void LayoutControls(int buttonCount)
		{
			Size textSize = TextRenderer.MeasureText(textLabel.Text, textLabel.Font, new Size(400, 0), TextFormatFlags.WordBreak);
			textLabel.Size = new Size(textSize.Width + 4, Math.Max(textSize.Height, 32));

			// Worked example: text measuring 200 by 20 gives a label of 204 by 32 at x 56, so its
			// right edge is 260. Two buttons take 158, so the width is 272, the buttons start at x
			// 57 and y 60, and the client area is 272 by 95.
			int buttonsWidth = buttonCount * firstButton.Width + (buttonCount - 1) * 8;
			int width = Math.Max(textLabel.Right + 12, buttonsWidth + 24);
			int buttonsTop = Math.Max(textLabel.Bottom, iconPictureBox.Bottom) + 16;
			int left = (width - buttonsWidth) / 2;
			firstButton.Location = new Point(left, buttonsTop);
			secondButton.Location = new Point(left + firstButton.Width + 8, buttonsTop);
			ClientSize = new Size(width, buttonsTop + firstButton.Height + 12);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (iconPictureBox.Image != null)
					iconPictureBox.Image.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
