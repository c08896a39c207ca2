#region Using Directives

using System;
using System.Xml;

#endregion

namespace MonoScan.Scanners.Vag
{
    // Actuators test class: steps a KW1281 unit through its actuators //

    public class ActuatorsTest : IDisposable
    {
        #region Private Fields

        private Scanner scanner;

        private XmlNode xmlNode;

        private int statusMessageId;

        #endregion

        #region Constructors

        /// <summary>
        /// The actuators node may be null; its Actuator[@Code] elements give the captions shown in
        /// the status bar.
        /// </summary>
        public ActuatorsTest(Scanner scanner, XmlNode xmlNode)
        {
            this.scanner = scanner;
            this.xmlNode = xmlNode;
            this.statusMessageId = -1;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Switches the first actuator on. False means the unit has no actuator to test.
        /// </summary>
        public bool Start()
        {
            return Next();
        }

        /// <summary>
        /// Switches the current actuator off and the next one on. False means the last actuator is
        /// done.
        /// </summary>
        public bool Next()
        {
            ushort actuatorCode;
            MonoComm.Status status = MonoComm.Vag.TestActuator(out actuatorCode);
            if (status != MonoComm.Status.Success)
                throw new MonoComm.Exception(status);

            // Show the running actuator in the status bar
            PopStatusMessage();
            if (actuatorCode == 0)
                return false;
            string caption = Configuration.FindXmlNodeAttribute(Configuration.FindXmlNode(this.xmlNode, "Actuator[@Code=\"{0}\"]", actuatorCode), "Caption");
            if (caption == null)
                caption = "Actuator " + actuatorCode.ToString();
            this.statusMessageId = this.scanner.MainForm.PushStatusMessage(caption);

            return true;
        }

        public void Dispose()
        {
            PopStatusMessage();
        }

        #endregion

        #region Private Methods

        private void PopStatusMessage()
        {
            if (this.statusMessageId >= 0)
            {
                this.scanner.MainForm.PopStatusMessage(this.statusMessageId);
                this.statusMessageId = -1;
            }
        }

        #endregion
    }
}
