/*
 * Shows an integer status word as a caption, one rounded box per described flag and a binary
 * string of its low Length bits. Boxes whose bit is set in Value are filled red, and the others
 * are filled white. UpdatePaint rebuilds the binary string when Value or Length changes, while
 * Caption and Bits only invalidate because OnPaint reads them directly. When the height cannot fit
 * every box, only the binary string is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan {
    /// <summary>
    /// Pairs a bit position in Value with the label drawn inside that flag's box.
    /// </summary>
    public struct ZoneStatusBit {
        public int Index;
        public string Description;

        public ZoneStatusBit(int index, string description) {
            Index = index;
            Description = description;
        }
    }

    public class ZoneStatusIndicator : ZoneIndicator {
        const int marginPer = 5;
        /// <summary>
        /// Corner radius as a percentage of the box's smaller side.
        /// </summary>
        const int cornerRadiusPer = 20;
        /// <summary>
        /// Box height as a percentage of one text line, so each box is 1.7 lines tall.
        /// </summary>
        const int bitHeightPer = 170;
        /// <summary>
        /// Box width as a percentage of the available width.
        /// </summary>
        const int bitWidthPer = 60;

        protected string caption;
        ZoneStatusBit[] bits;
        /// <summary>
        /// Number of low bits shown in the binary string, from 0 to 32; the default is 8.
        /// </summary>
        int length;
        protected int value;
        /// <summary>
        /// Cached binary text, built by UpdatePaint and read by OnPaint.
        /// </summary>
        string valueText;

        private System.ComponentModel.Container components = null;

        public ZoneStatusIndicator(): base() {
            InitializeComponent();

            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);

            // A null Bits array draws no boxes; the layout then reserves a single row for the
            // binary text.
            bits = null;
            length = 8;
            value = 0;

            UpdatePaint();
        }

        public string Caption {
            get { return caption; }
            set { if (value != caption) { caption = value; Invalidate(); } }
        }

        public ZoneStatusBit[] Bits {
            get { return bits; }
            set {
                // Index must stay in 0..31, because OnPaint tests 1 << Index against an int Value.
                // A null array means no flags.
                for (int i = 0; value != null && i < value.Length; i++) {
                    int index = value[i].Index;
                    if (index < 0 || index > 31) throw new ArgumentException("Invalid bits array");
                }
                // Only the array reference is stored, so later in-place edits are neither
                // validated nor repainted until the next Invalidate.
                bits = value; Invalidate();
            }
        }

        public int Length {
            get { return length; }
            set { 
                if (value != length) { 
                    // Limited to 32 because UpdatePaint walks a 32-bit mask.
                    if (value < 0 || value > 32) throw new ArgumentException("Invalid length");
                    length = value; UpdatePaint(); 
                }
            }
        }

        public override int Value {
            get { return value; }
            set { if (value != this.value) { this.value = value; UpdatePaint(); } }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
        }

        protected virtual void UpdatePaint() {
            System.Text.StringBuilder text = new System.Text.StringBuilder(32);
            // The shift binds after the subtraction, so the mask starts at bit length-1 and moves
            // right, writing the most significant bit first: length 8 and value 5 give "00000101".
            // Using an unsigned mask lets bit 31 shift down without sign extension.
            for (uint mask = 1u << length - 1; mask != 0; mask >>= 1) text.Append((value & mask) != 0 ? '1' : '0');
            valueText = text.ToString();

            Invalidate();  // Issue a redraw of the control
        }

        protected override void OnPaint(PaintEventArgs pe) {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
       
            // First we draw the control's background (the Opaque style leaves it to OnPaint)
            pe.Graphics.Clear(BackColor);
            Rectangle borderRectangle = ClientRectangle;

            if (borderRectangle.Width < 2 || borderRectangle.Height < 2) return;

            Rectangle clientRectangle = new Rectangle(borderRectangle.Left + 1, borderRectangle.Top + 1, borderRectangle.Width - 2, borderRectangle.Height - 2);

            using (Pen borderLightPen = new Pen(SystemColors.ControlLightLight)) {
                pe.Graphics.DrawLine(borderLightPen, clientRectangle.Left, clientRectangle.Bottom, clientRectangle.Left, clientRectangle.Top);
                pe.Graphics.DrawLine(borderLightPen, clientRectangle.Left, clientRectangle.Top, clientRectangle.Right, clientRectangle.Top);
            }

            using (Pen borderDarkPen = new Pen(SystemColors.ControlDark)) {
                pe.Graphics.DrawLine(borderDarkPen, clientRectangle.Right, clientRectangle.Top, clientRectangle.Right, clientRectangle.Bottom);
                pe.Graphics.DrawLine(borderDarkPen, clientRectangle.Right, clientRectangle.Bottom, clientRectangle.Left, clientRectangle.Bottom);
            }

            // Now we start painting the full control's visual area
            float hmargin = clientRectangle.Width * marginPer / 100;
            float vmargin = clientRectangle.Height * marginPer / 100;
            if (clientRectangle.Height < 2f * vmargin || clientRectangle.Width < 2f * hmargin) return;
            RectangleF availableRectangle = new RectangleF(clientRectangle.Left + hmargin, clientRectangle.Top + vmargin, clientRectangle.Width - 2f * hmargin, clientRectangle.Height - 2f * vmargin);

            // Caption
            using (Brush textBrush = new SolidBrush(SystemColors.WindowText))
            using (StringFormat centeredFormat = new StringFormat())
            using (GraphicsPath bitPath = new GraphicsPath())
            using (Matrix bitMatrix = new Matrix()) {
                float captionHeight = pe.Graphics.MeasureString("X", Font).Height;  // Seems to be a hack but it works
                if (availableRectangle.Height < captionHeight) return;
                centeredFormat.Alignment = StringAlignment.Center;
                centeredFormat.LineAlignment = StringAlignment.Center;
                centeredFormat.FormatFlags = StringFormatFlags.LineLimit;
                RectangleF captionRectangle = new RectangleF(availableRectangle.Left, availableRectangle.Top, availableRectangle.Width, captionHeight);
                pe.Graphics.DrawString(caption, Font, textBrush, captionRectangle, centeredFormat);
               
                // A null Bits array is treated as zero boxes.
                int bitCount = bits != null ? bits.Length : 0;

                // Remaining height area for painting the text below for the status words
                float bitSpacing = (availableRectangle.Height - captionHeight - vmargin) / (bitCount + 1);
                float bitHeight = bitHeightPer * captionHeight / 100;
                float bitWidth = bitWidthPer * availableRectangle.Width / 100;
                // The full layout is used only when every row can hold a whole box height.
                if (availableRectangle.Height >= (captionHeight + vmargin) + (bitCount + 1) * bitHeight) {  
                    // The first box is centred horizontally, and vertically within the first row.
                    RectangleF bitRectangle = new RectangleF(availableRectangle.Left + (availableRectangle.Width - bitWidth) / 2, availableRectangle.Top + (captionHeight + vmargin) + (bitSpacing - bitHeight) / 2, bitWidth, bitHeight);
                    float curveRadius = cornerRadiusPer * Math.Min(bitHeight, bitWidth) / 100; 
                    // Builds a clockwise rounded rectangle once, starting at the top-left corner;
                    // the loop then moves this same path down one row at a time.
                    bitPath.AddArc(bitRectangle.Left, bitRectangle.Top, 2*curveRadius, 2*curveRadius, 180, 90);
                    bitPath.AddLine(bitRectangle.Left+curveRadius, bitRectangle.Top, bitRectangle.Right-curveRadius,bitRectangle.Top);
                    bitPath.AddArc(bitRectangle.Right-2*curveRadius, bitRectangle.Top, 2*curveRadius, 2*curveRadius, 270, 90);
                    bitPath.AddLine(bitRectangle.Right, bitRectangle.Top+curveRadius,  bitRectangle.Right, bitRectangle.Bottom-curveRadius);
                    bitPath.AddArc(bitRectangle.Right-2*curveRadius, bitRectangle.Bottom-2*curveRadius, 2*curveRadius, 2*curveRadius, 0, 90);
                    bitPath.AddLine(bitRectangle.Right-curveRadius, bitRectangle.Bottom, bitRectangle.Left+curveRadius, bitRectangle.Bottom);
                    bitPath.AddArc(bitRectangle.Left, bitRectangle.Bottom-2*curveRadius, 2*curveRadius, 2*curveRadius, 90, 90);
                    bitPath.AddLine(bitRectangle.Left, bitRectangle.Bottom-curveRadius, bitRectangle.Left, bitRectangle.Top+curveRadius);
                    // Each Transform call shifts the path down by one row; together with
                    // bitRectangle.Y += bitSpacing, this keeps the fill, the outline and the label
                    // aligned.
                    bitMatrix.Translate(0, bitSpacing);
                    using (Pen borderPen = new Pen(SystemColors.ControlDark)) {
                         using (Brush falseBrush = new SolidBrush(Color.White)) {
                             using (Brush trueBrush = new SolidBrush(Color.Red)) {
                                 for (int i = 0; i < bitCount; i++) {
                                    ZoneStatusBit bit = bits[i];
                                    // 1 << Index is valid because the Bits setter limits Index to
                                    // 0..31.
                                    Brush colorBrush = (value & (1 << bit.Index)) != 0 ? trueBrush : falseBrush;
                                    pe.Graphics.FillPath(colorBrush, bitPath);
                                    pe.Graphics.DrawPath(borderPen, bitPath);
                                    pe.Graphics.DrawString(bit.Description, Font, textBrush, bitRectangle, centeredFormat);
                                    bitRectangle.Y += bitSpacing;
                                    bitPath.Transform(bitMatrix);
                                }
                            }
                        }
                    }

                    // Text values
                    using (Font boldFont = new Font(Font, Font.Style | FontStyle.Bold)) {
                        // After the loop, bitRectangle is in the last row, so the binary text goes
                        // below the final box.
                        pe.Graphics.DrawString(valueText, boldFont, textBrush, bitRectangle, centeredFormat);
                    }
                }
                else if (availableRectangle.Height >= (captionHeight + vmargin) + captionHeight) {
                    using (Font boldFont = new Font(Font, Font.Style | FontStyle.Bold)) {
                        // The text line starts at the midpoint between the area just below the top
                        // margin and the bottom of the available area.
                        RectangleF textRectangle = new RectangleF(availableRectangle.Left + (availableRectangle.Width - bitWidth) / 2, (availableRectangle.Top + vmargin + availableRectangle.Bottom) / 2, bitWidth, captionHeight);
                        pe.Graphics.DrawString(valueText, boldFont, textBrush, textRectangle, centeredFormat);   // No labels if there's not enough space
                    }
                }
            }
        }

        protected override void OnResize(EventArgs e) {
            Invalidate();
            base.OnResize(e);
        }
    }
}
