/*
 * Base class for indicator controls. It paints itself with double buffering and repaints fully
 * whenever it is resized. It exposes virtual Code, Value and typed setter members that do nothing
 * here and return 0 and Value.Null, so derived indicators override only the ones they display.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan.Indicators
{
    public class ZoneIndicator : Control
    {
        public ZoneIndicator()
        {
            InitializeComponent();
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            ResizeRedraw = true; // Mono ignores the class styles CS_HREDRAW/CS_VREDRAW (CreateParams)
        }

        private void InitializeComponent()
        {
            TabStop = false;
        }

        public virtual int Code { get { return 0; } set {} }

        public virtual Value Value { get { return Value.Null; } set {} }

        public virtual void SetIntValue(int value)
        {
        }

        public virtual void SetShortValue(ushort value)
        {
        }

        public virtual void SetByteValue(byte value)
        {
        }

        public virtual void SetStringValue(string value)
        {
        }

        public virtual void SetNotAvailableValue()
        {
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds the horizontal and vertical redraw class styles so Windows invalidates the
                // whole control when its width or height changes.
                cp.ClassStyle |= Win32.CS_VREDRAW | Win32.CS_HREDRAW;
                return cp;
            }
        }

        protected float CaptionFontSize
        {
            get
            {
                // The caption is two points larger than the control's font; for example, a 9-point
                // font gives an 11-point caption.
                return Font.Size + 2f;
            }
        }
    }
}
