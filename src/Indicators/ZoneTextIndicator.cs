/*
 * Shows a caption above a value inside a rounded, sunken box on a raised panel, as a Windows Forms
 * control derived from ZoneIndicator. The Value property and the Set...Value methods store a new
 * value and call UpdatePaint only when something differs. UpdatePaint caches the display text in
 * valuePaint and invalidates the control, and OnPaint later draws that cached text. Every change
 * to the value or caption must therefore pass through UpdatePaint for the screen to follow. Layout
 * sizes are percentages of the client area or of font heights, set by the constants at the top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
  /// <summary>
  /// Summary description for ZoneTextIndicator.
  /// </summary>
  public class ZoneTextIndicator : ZoneIndicator
  {
    /// <summary>
    /// Layout percentages used in OnPaint: the margin is 5% of the border size, the corner radius
    /// 20% of the smaller box side, the box height 170% of the control font's text height and the
    /// box width 70% of the inner width.
    /// </summary>
    private const      int           marginPer       = 5;
    private const      int           cornerRadiusPer = 20;
    private const      int           heightPer       = 170;
    private const      int           widthPer        = 70;
    protected          string        caption;
    protected          int           code;
    /// <summary>
    /// Current value; valuePaint holds its display text as last computed by UpdatePaint.
    /// </summary>
    private            Value         value;
    private            string        valuePaint;

    public ZoneTextIndicator()
    {
      InitializeComponent();

      code         = -1;
      caption      = null;
      value        = Value.Null;

      // Computes valuePaint once here so the first paint has text to draw.
      UpdatePaint();
    }

    private void InitializeComponent()
    {
    }

    [System.ComponentModel.DefaultValue(null)]
    public string Caption
    {
      get { return caption; }
      set
      {
        // Repaints only on an actual change; the string != operator compares content, so an equal
        // string does not repaint.
        if (value != caption)
        {
          caption             = value;
          UpdatePaint();
        }
      }
    }

    [System.ComponentModel.DefaultValue(-1)]
    public override int Code
    {
      get { return code; }
      set
      {
        // Code is not drawn by OnPaint, so setting it does not call UpdatePaint.
        code                 = value;
      }
    }

    public override Value Value
    {
      get { return value; }
      set
      {
        if (value != this.value)
        {
          this.value           = value;
          UpdatePaint();
        }
      }
    }

    public override void SetIntValue(int value)
    {
      // A change of type always repaints, even when the stored Int already matches; within the Int
      // type, only a different number repaints.
      if (this.value.Type != ValueType.Int)
      {
        this.value.Type      = ValueType.Int;
        this.value.Int       = value;
        UpdatePaint();
      }
      else if (value != this.value.Int)
      {
        this.value.Int       = value;
        UpdatePaint();
      }
    }

    public override void SetShortValue(ushort value)
    {
      // The ushort is widened into the same Int member used by SetIntValue, so a short 7 after an
      // int 7 counts as unchanged and does not repaint.
      if (this.value.Type != ValueType.Int)
      {
        this.value.Type      = ValueType.Int;
        this.value.Int       = value;
        UpdatePaint();
      }
      else if (value != this.value.Int)
      {
        this.value.Int       = value;
        UpdatePaint();
      }
    }

    public override void SetByteValue(byte value)
    {
      // Same widening into the Int member as SetShortValue, so byte, ushort and int values compare
      // against one another.
      if (this.value.Type != ValueType.Int)
      {
        this.value.Type      = ValueType.Int;
        this.value.Int       = value;
        UpdatePaint();
      }
      else if (value != this.value.Int)
      {
        this.value.Int       = value;
        UpdatePaint();
      }
    }

    public override void SetStringValue(string value)
    {
      // Switching to String always repaints; after that, only a string with different content
      // does.
      if (this.value.Type != ValueType.String)
      {
        this.value.Type      = ValueType.String;
        this.value.String    = value;
        UpdatePaint();
      }
      else if (value != this.value.String)
      {
        this.value.String    = value; 
        UpdatePaint();
      }
    }

    public override void SetNotAvailableValue()
    {
      // Only the type changes; the stored Int or String stays in the value, but UpdatePaint now
      // shows NA.
      if (value.Type != ValueType.NotAvailable)
      {
        value.Type           = ValueType.NotAvailable;
        UpdatePaint();
      }
    }

    public override string ToString()
    {
      // Uses the cached valuePaint, so a not-available value reads NA here just as on screen.
      return caption + " : " + valuePaint;
    }


    protected void UpdatePaint()
    {
      // Every type other than Int and NotAvailable is shown through the String member.
      if (value.Type == ValueType.Int) valuePaint   = value.Int.ToString();
      else if (value.Type == ValueType.NotAvailable) valuePaint = "NA";
      else valuePaint = value.String;
      // Invalidate only schedules a repaint; OnPaint draws valuePaint later.
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
      pe.Graphics.SmoothingMode                = SmoothingMode.AntiAlias;

      Rectangle      lrect                     = ClientRectangle;

      // Below 2 pixels the border, inset by 1 pixel on each side, would have no width or height.
      if (lrect.Width < 2 || lrect.Height < 2) return;

      using (Pen lpen = new Pen(SystemColors.ControlLightLight))
      {
        /// draw 3D border

        Rectangle    lborder                   = new Rectangle(lrect.Left + 1, lrect.Top + 1, lrect.Width - 2, lrect.Height - 2);

        // Light top and left edges with dark right and bottom edges give the panel a raised look.
        pe.Graphics.DrawLine(lpen, lborder.Left, lborder.Bottom, lborder.Left, lborder.Top);
        pe.Graphics.DrawLine(lpen, lborder.Left, lborder.Top, lborder.Right, lborder.Top);

        lpen.Color                             = SystemColors.ControlDark;
        pe.Graphics.DrawLine(lpen, lborder.Right, lborder.Top, lborder.Right, lborder.Bottom);
        pe.Graphics.DrawLine(lpen, lborder.Right, lborder.Bottom, lborder.Left, lborder.Bottom);

        /// draw inside

        float        lmarginx                  = lborder.Width * marginPer / 100;
        // The multiply and divide run in int before the result becomes float, so the margin is
        // truncated: a border 98 wide gives 490 / 100 = 4 pixels.
        float        lmarginy                  = lborder.Height * marginPer / 100;

        if (lborder.Height < 2 * lmarginy || lborder.Width < 2 * lmarginx) return;

        RectangleF   linner                    = new RectangleF(lborder.Left + lmarginx, lborder.Top + lmarginy, lborder.Width - 2 * lmarginx, lborder.Height - 2 * lmarginy);

        using (Brush lbrush    = new SolidBrush(SystemColors.WindowText))
        using (Font  lcaptionFont = new Font(this.Font.FontFamily, CaptionFontSize))
        using (StringFormat lformat = new StringFormat())
        {

        // The caption strip is as tall as one measured character in the caption font.
        SizeF            lsize                 = pe.Graphics.MeasureString(@"X", lcaptionFont);

        float            lcaptionHeight        = lsize.Height;

        if (linner.Height < lcaptionHeight) return;

        lformat.Alignment                      = StringAlignment.Center;
        lformat.LineAlignment                  = StringAlignment.Center;
        lformat.FormatFlags                    = StringFormatFlags.NoWrap;
        
        // The caption sits in a strip across the top of the inner area, centered on one line by
        // lformat.
        RectangleF       lcaptionRect          = new RectangleF(linner.Left, linner.Top, linner.Width, lcaptionHeight);

        pe.Graphics.DrawString(caption, lcaptionFont, lbrush, lcaptionRect, lformat);

        float            ltextHeight           = pe.Graphics.MeasureString(@"X", this.Font).Height;
        // Box height follows the control font rather than the caption font: a text height of 20
        // gives a 34-pixel box.
        float            lboxHeight            = heightPer * ltextHeight / 100;
        float            lboxWidth             = widthPer * linner.Width / 100;

        // Stops before the box when the caption, one margin and the box do not fit; the caption
        // has already been drawn.
        if (linner.Height < lcaptionHeight + lmarginy + lboxHeight) return;

        // The box is centered horizontally, and vertically in the space below the caption and
        // margin: with inner top 10, caption 15, margin 5, bottom 100 and box height 20, top = (10
        // + 15 + 5 + 100 - 20) / 2 = 55, leaving 25 pixels above (from 30) and 25 below (to 100).
        RectangleF       lboxRect              = new RectangleF(linner.Left + (linner.Width - lboxWidth) / 2, (linner.Top + lcaptionHeight + lmarginy + linner.Bottom - lboxHeight) / 2, lboxWidth, lboxHeight);
        // A box 70 by 34 gives a radius of 20% of 34, which is 6.8.
        float            lcornerRadius         = cornerRadiusPer * Math.Min(lboxWidth, lboxHeight) / 100;
        
        // Only string values get the white fill; other types are drawn without one.
        if (value.Type == ValueType.String)
        using (GraphicsPath lpath = new GraphicsPath())
        {
          // Builds a closed rounded rectangle clockwise from the top-left corner, each corner a
          // quarter arc of diameter 2 * radius.
          lpath.AddArc(lboxRect.Left, lboxRect.Top, 2 * lcornerRadius, 2 * lcornerRadius, 180, 90);
          lpath.AddLine(lboxRect.Left + lcornerRadius, lboxRect.Top, lboxRect.Right - lcornerRadius, lboxRect.Top);
          lpath.AddArc(lboxRect.Right - 2 * lcornerRadius, lboxRect.Top, 2 * lcornerRadius, 2 * lcornerRadius, 270, 90);
          lpath.AddLine(lboxRect.Right, lboxRect.Top + lcornerRadius, lboxRect.Right, lboxRect.Bottom - lcornerRadius);
          lpath.AddArc(lboxRect.Right - 2 * lcornerRadius, lboxRect.Bottom - 2 * lcornerRadius, 2 * lcornerRadius, 2 * lcornerRadius, 0, 90);
          lpath.AddLine(lboxRect.Right - lcornerRadius, lboxRect.Bottom, lboxRect.Left + lcornerRadius, lboxRect.Bottom);
          lpath.AddArc(lboxRect.Left, lboxRect.Bottom - 2 * lcornerRadius, 2 * lcornerRadius, 2 * lcornerRadius, 90, 90);
          lpath.AddLine(lboxRect.Left, lboxRect.Bottom - lcornerRadius, lboxRect.Left, lboxRect.Top + lcornerRadius);

          using (Brush lwhiteBrush = new SolidBrush(Color.White))
            pe.Graphics.FillPath(lwhiteBrush, lpath);
        }

        // The outline is drawn for every value type with the border pen; dark left and top edges
        // with light right and bottom edges reverse the panel's shading, so the box looks sunken.
        lpen.Color           = SystemColors.ControlDark;
        pe.Graphics.DrawLine(lpen, lboxRect.Left, lboxRect.Bottom - lcornerRadius, lboxRect.Left, lboxRect.Top + lcornerRadius);
        pe.Graphics.DrawArc(lpen, lboxRect.Left, lboxRect.Top, 2 * lcornerRadius, 2 * lcornerRadius, 180, 90);
        pe.Graphics.DrawLine(lpen, lboxRect.Left + lcornerRadius, lboxRect.Top, lboxRect.Right - lcornerRadius, lboxRect.Top);
        pe.Graphics.DrawArc(lpen, lboxRect.Right - 2 * lcornerRadius, lboxRect.Top, 2 * lcornerRadius, 2 * lcornerRadius, 270, 90);
        lpen.Color           = SystemColors.ControlLightLight;
        pe.Graphics.DrawLine(lpen, lboxRect.Right, lboxRect.Top + lcornerRadius, lboxRect.Right, lboxRect.Bottom - lcornerRadius);
        pe.Graphics.DrawArc(lpen, lboxRect.Right - 2 * lcornerRadius, lboxRect.Bottom - 2 * lcornerRadius, 2 * lcornerRadius, 2 * lcornerRadius, 0, 90);
        pe.Graphics.DrawLine(lpen, lboxRect.Right - lcornerRadius, lboxRect.Bottom, lboxRect.Left + lcornerRadius, lboxRect.Bottom);
        pe.Graphics.DrawArc(lpen, lboxRect.Left, lboxRect.Bottom - 2 * lcornerRadius, 2 * lcornerRadius, 2 * lcornerRadius, 90, 90);

        // The value is drawn in a bold copy of the control font, centered in the box on one line
        // by the same StringFormat as the caption.
        using (Font  lvalueFont   = new Font(this.Font, this.Font.Style | FontStyle.Bold))
          pe.Graphics.DrawString(valuePaint, lvalueFont, lbrush, lboxRect, lformat);

        }
      }
    }

  }
}
