/*
 * Shows a fixed About dialog with a title, a read-only scrolling history text loaded from the
 * form's resources, and two clickable links. Clicking a link asks the system to open a web page or
 * a new mail message, and any failure is passed to the main form's HandleException instead of
 * leaving the click handler. Enter closes the dialog with OK and Escape with Cancel, whichever
 * control has focus.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace MonoScan
{
  /// <summary>
  /// Summary description for AboutForm.
  /// </summary>
  public class AboutForm : DialogForm
  {
    private MainForm           mainForm;
    private System.Windows.Forms.TextBox historyTextBox;
    private System.Windows.Forms.LinkLabel wwwLinkLabel;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Label companyLabel;
    private System.Windows.Forms.LinkLabel mailLinkLabel;

    public AboutForm(MainForm mainForm)
    {
      // Kept so link failures can be reported through the main form.
      this.mainForm            = mainForm;

      InitializeComponent();

      // Leaves the caret at the start with no text selected.
      historyTextBox.SelectionStart = 0;
      historyTextBox.SelectionLength = 0;
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
      this.historyTextBox = new System.Windows.Forms.TextBox();
      this.titleLabel = new System.Windows.Forms.Label();
      this.wwwLinkLabel = new System.Windows.Forms.LinkLabel();
      this.companyLabel = new System.Windows.Forms.Label();
      this.mailLinkLabel = new System.Windows.Forms.LinkLabel();
      this.SuspendLayout();
      // 
      // historyTextBox
      // 
      this.historyTextBox.BackColor = System.Drawing.SystemColors.Control;
      this.historyTextBox.ForeColor = System.Drawing.SystemColors.WindowText;
      this.historyTextBox.Location = new System.Drawing.Point(6, 32);
      this.historyTextBox.Multiline = true;
      this.historyTextBox.Name = "historyTextBox";
      this.historyTextBox.ReadOnly = true;
      this.historyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.historyTextBox.Size = new System.Drawing.Size(444, 184);
      this.historyTextBox.TabIndex = 2;
      this.historyTextBox.Text = resources.GetString("historyTextBox.Text");
      // 
      // titleLabel
      // 
      this.titleLabel.AutoSize = true;
      this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.titleLabel.ForeColor = System.Drawing.SystemColors.ActiveCaption;
      this.titleLabel.Location = new System.Drawing.Point(3, 5);
      this.titleLabel.Name = "titleLabel";
      this.titleLabel.Size = new System.Drawing.Size(154, 18);
      this.titleLabel.TabIndex = 0;
      this.titleLabel.Text = "MonoScan 2.0 beta";
      // 
      // wwwLinkLabel
      // 
      this.wwwLinkLabel.ActiveLinkColor = System.Drawing.SystemColors.WindowText;
      this.wwwLinkLabel.AutoSize = true;
      this.wwwLinkLabel.ForeColor = System.Drawing.SystemColors.WindowText;
      this.wwwLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
      this.wwwLinkLabel.LinkColor = System.Drawing.SystemColors.WindowText;
      this.wwwLinkLabel.Location = new System.Drawing.Point(5, 228);
      this.wwwLinkLabel.Name = "wwwLinkLabel";
      this.wwwLinkLabel.Size = new System.Drawing.Size(125, 13);
      this.wwwLinkLabel.TabIndex = 3;
      this.wwwLinkLabel.TabStop = true;
      this.wwwLinkLabel.Text = "www.carclub.example";
      this.wwwLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.wwwLinkLabel_LinkClicked);
      // 
      // companyLabel
      // 
      this.companyLabel.AutoSize = true;
      this.companyLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.companyLabel.ForeColor = System.Drawing.SystemColors.ActiveCaption;
      this.companyLabel.Location = new System.Drawing.Point(364, 5);
      this.companyLabel.Name = "companyLabel";
      this.companyLabel.Size = new System.Drawing.Size(93, 18);
      this.companyLabel.TabIndex = 1;
      this.companyLabel.Text = "Example Works";
      this.companyLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // mailLinkLabel
      // 
      this.mailLinkLabel.ActiveLinkColor = System.Drawing.SystemColors.WindowText;
      this.mailLinkLabel.AutoSize = true;
      this.mailLinkLabel.ForeColor = System.Drawing.SystemColors.WindowText;
      this.mailLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
      this.mailLinkLabel.LinkColor = System.Drawing.SystemColors.WindowText;
      this.mailLinkLabel.Location = new System.Drawing.Point(348, 228);
      this.mailLinkLabel.Name = "mailLinkLabel";
      this.mailLinkLabel.Size = new System.Drawing.Size(97, 13);
      this.mailLinkLabel.TabIndex = 5;
      this.mailLinkLabel.TabStop = true;
      this.mailLinkLabel.Text = "support@mail.example";
      this.mailLinkLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
      this.mailLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mailLinkLabel_LinkClicked);
      // 
      // AboutForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.ClientSize = new System.Drawing.Size(456, 254);
      this.Controls.Add(this.mailLinkLabel);
      this.Controls.Add(this.companyLabel);
      this.Controls.Add(this.wwwLinkLabel);
      this.Controls.Add(this.titleLabel);
      this.Controls.Add(this.historyTextBox);
      this.Name = "AboutForm";
      this.Text = " About";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #region OnKeys handling

    /// <summary>
    /// Runs before the focused control, so Enter and Escape close the dialog even while the history
    /// box has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      if (keyData == Keys.Return)
      {
        // When the form is shown with ShowDialog, setting DialogResult closes it, and returning
        // true keeps the key from also reaching the focused control.
        DialogResult                           = DialogResult.OK;
        return true;
      }
      else if (keyData == Keys.Escape)
      {
        DialogResult                           = DialogResult.Cancel;
        return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    private void wwwLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
    {
      try
      {
        historyTextBox.Focus();
        // Process.Start is given the address rather than a program, and any exception from
        // starting a handler for it goes to the catch below.
        System.Diagnostics.Process.Start("http://www.carclub.example/forum/index.php?showtopic=51356");
      }
      catch (Exception ex)
      {
        // Reported here so the exception does not leave the click handler.
        mainForm.HandleException("Could not start internet browser", ex);
      }
    }

    private void mailLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
    {
      try
      {
        historyTextBox.Focus();
        // The mailto address asks the system to open its mail handler, following the same pattern
        // as the web link.
        System.Diagnostics.Process.Start("mailto:support@mail.example");
      }
      catch (Exception ex)
      {
        mainForm.HandleException("Could not start mail editor", ex);
      }
    }

    #endregion



  }
}
