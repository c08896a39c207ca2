using System.ComponentModel;
using System.Windows.Forms;

namespace MonoScan
{
    /// <summary>
    /// This is a display control for one zone value.
    /// </summary>
    public class ZoneIndicator : System.Windows.Forms.Control
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// This sentinel marks a zone with no reading. int.MinValue is chosen because it cannot
        /// collide with a real byte-sized zone value.
        /// </summary>
        public const int NotAvailableValue = int.MinValue;

        public ZoneIndicator()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        /// <summary>
        /// Subclasses override this property to store and render the value.
        /// </summary>
        public virtual int Value
        {
            get
            {
                return 0;
            }

            set
            {
            }
        }
    }
}
