#region Using Directives

using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

#endregion

namespace MonoScan.Scanners.Vag
{
    // Inside the namespace block, so the zone indicators bind to MonoScan.Indicators and not to
    // the older copies in namespace MonoScan.
    using MonoScan.Indicators;

    // Zones form class: the base of the windows that poll and show measurement zones //

    public class ZonesForm : ChildForm
    {
        #region Protected Fields

        protected IdleTimer idleTimer;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the idle timer, also for designer instances, but does not start it: the
        /// subclasses start it after stopping the scanner's idle polling.
        /// </summary>
        public ZonesForm()
        {
            this.idleTimer = new IdleTimer();
            // Polling runs back to back: the next tick comes as soon as the last one is done.
            this.idleTimer.Interval = 1;
            this.idleTimer.Tick += new EventHandler(idleTimer_Tick);
        }

        #endregion

        #region Protected Methods

        protected virtual void OnIdle()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.idleTimer.Dispose();

            // Do base processing
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the indicator a configuration node asks for: Zone gives a numeric indicator
        /// (Indicator="Bar" a bar, else an arrow), ZoneText a text indicator and ZoneStatus a status
        /// indicator with its Bits/Bit elements. Any other node (a comment, say) gives null.
        /// </summary>
        protected ZoneIndicator CreateZoneIndicator(XmlNode xmlNode)
        {
            if (xmlNode.NodeType != XmlNodeType.Element)
                return null;

            string codeText = Configuration.FindXmlNodeAttribute(xmlNode, "Code");
            int code = codeText != null ? int.Parse(codeText) : 0;
            string caption = Configuration.FindXmlNodeAttribute(xmlNode, "Caption");
            if (caption == null)
                caption = "Zone " + code.ToString();

            switch (xmlNode.Name)
            {
                case "Zone":
                {
                    ZoneNumericIndicator zoneIndicator;
                    if (Configuration.FindXmlNodeAttribute(xmlNode, "Indicator") == "Bar")
                        zoneIndicator = new ZoneBarIndicator();
                    else
                        zoneIndicator = new ZoneArrowIndicator();
                    zoneIndicator.Code = code;
                    zoneIndicator.Caption = caption;
                    // The scale and the normal band are in the zone's own units, as the unit sends
                    // them (before the type's Scale is applied).
                    string minText = Configuration.FindXmlNodeAttribute(xmlNode, "Min");
                    string maxText = Configuration.FindXmlNodeAttribute(xmlNode, "Max");
                    if (minText != null && maxText != null)
                        zoneIndicator.Range = new Range(int.Parse(minText), int.Parse(maxText));
                    string normalMinText = Configuration.FindXmlNodeAttribute(xmlNode, "NormalMin");
                    string normalMaxText = Configuration.FindXmlNodeAttribute(xmlNode, "NormalMax");
                    if (normalMinText != null && normalMaxText != null)
                        zoneIndicator.NormalRange = new Range(int.Parse(normalMinText), int.Parse(normalMaxText));
                    return zoneIndicator;
                }

                case "ZoneText":
                {
                    ZoneTextIndicator zoneIndicator = new ZoneTextIndicator();
                    zoneIndicator.Code = code;
                    zoneIndicator.Caption = caption;
                    return zoneIndicator;
                }

                case "ZoneStatus":
                {
                    ZoneStatusIndicator zoneIndicator = new ZoneStatusIndicator();
                    zoneIndicator.Code = code;
                    zoneIndicator.Caption = caption;
                    // Bit codes 0..7 are positions in the low byte of the zone value.
                    ArrayList bitList = new ArrayList();
                    XmlNodeList bitXmlNodeList = Configuration.FindXmlNodes(xmlNode, "Bits/Bit");
                    if (bitXmlNodeList != null)
                        foreach (XmlNode bitXmlNode in bitXmlNodeList)
                        {
                            int index = int.Parse(Configuration.GetXmlNodeAttribute(bitXmlNode, "Code"));
                            string description = Configuration.FindXmlNodeAttribute(bitXmlNode, "Caption");
                            bitList.Add(new ZoneStatusBit(index, description != null ? description : "Bit " + index.ToString()));
                        }
                    zoneIndicator.Bits = (ZoneStatusBit[])bitList.ToArray(typeof(ZoneStatusBit));
                    return zoneIndicator;
                }
            }

            return null;
        }

        /// <summary>
        /// Types a numeric indicator: 0xFE (a raw 16-bit value) and 0xFF (a raw byte) show the
        /// number as it is; any other type is looked up as ZoneType[@Code=type] under
        /// zoneTypesXmlNode, whose Scale gives the weight and Unit the unit. The range stays as
        /// the zone's configuration gave it. Other indicators need no type.
        /// </summary>
        protected void SetZoneIndicatorType(ZoneIndicator zoneIndicator, byte type, XmlNode zoneTypesXmlNode)
        {
            ZoneNumericIndicator zoneNumericIndicator = zoneIndicator as ZoneNumericIndicator;
            if (zoneNumericIndicator == null)
                return;

            XmlNode zoneTypeXmlNode = null;
            if (type != 0xFE && type != 0xFF)
                zoneTypeXmlNode = Configuration.FindXmlNode(zoneTypesXmlNode, "ZoneType[@Code=\"{0}\"]", type);
            string scaleText = Configuration.FindXmlNodeAttribute(zoneTypeXmlNode, "Scale");
            zoneNumericIndicator.Weight = scaleText != null ? int.Parse(scaleText) : 0;
            zoneNumericIndicator.Unit = Configuration.FindXmlNodeAttribute(zoneTypeXmlNode, "Unit");
        }

        protected ZoneNumeric CreateGraphZone(ZoneNumericIndicator zoneIndicator)
        {
            ZoneNumeric zone = new ZoneNumeric();
            zone.Code = zoneIndicator.Code;
            zone.Caption = zoneIndicator.Caption;
            SetGraphZoneType(zone, zoneIndicator);
            return zone;
        }

        protected void SetGraphZoneType(ZoneNumeric zone, ZoneNumericIndicator zoneIndicator)
        {
            zone.Unit = zoneIndicator.Unit;
            zone.Weight = zoneIndicator.Weight;
            zone.Range = zoneIndicator.Range;
            zone.NormalRange = zoneIndicator.NormalRange;
        }

        /// <summary>
        /// Shows a zone as the unit sent it: a string as text, type 0x25 through the string table,
        /// 0x10 and 0x88 as status bits (mask in the high byte, bits in the low byte), type 0 as not
        /// available and any other type as a number.
        /// </summary>
        protected void SetZoneIndicatorValue(ZoneIndicator zoneIndicator, ref MonoComm.Vag.Zone zone)
        {
            if (zone.String != null)
                zoneIndicator.SetStringValue(zone.String);
            else if (zone.Type == 0x25)
            {
                string text = Configuration.GetZoneStringText((ushort)zone.Int);
                zoneIndicator.SetStringValue(text != null ? text : "String " + zone.Int.ToString());
            }
            else if (zone.Type == 0x10 || zone.Type == 0x88)
                zoneIndicator.SetByteValue((byte)zone.Int);
            else if (zone.Type != 0)
                zoneIndicator.SetIntValue(zone.Int);
            else
                zoneIndicator.SetNotAvailableValue();
        }

        protected void SetGraphZoneValue(ZoneNumeric graphZone, out int value, ref MonoComm.Vag.Zone zone)
        {
            if (zone.String == null && zone.Type != 0 && zone.Type != 0x25 && zone.Type != 0x10 && zone.Type != 0x88)
                value = zone.Int;
            else
                value = int.MinValue;
        }

        /// <summary>
        /// Lays the indicators out in a grid over the rectangle: four columns when the rectangle is
        /// not wider than tall, else three, then the columns are rebalanced to the row count.
        /// </summary>
        protected void LayoutZoneIndicators(ZoneIndicator[] zoneIndicators, Rectangle rectangle)
        {
            if (zoneIndicators.Length == 0 || rectangle.Width <= 0 || rectangle.Height <= 0)
                return;

            int columns = rectangle.Width <= rectangle.Height ? 4 : 3;
            int rows = (zoneIndicators.Length + columns - 1) / columns;
            columns = (zoneIndicators.Length + rows - 1) / rows;

            int width = rectangle.Width / columns;
            int height = rectangle.Height / rows;
            for (int i = 0; i < zoneIndicators.Length; i++)
                zoneIndicators[i].SetBounds(rectangle.Left + (i % columns) * width, rectangle.Top + (i / columns) * height, width, height);
        }

        #endregion

        #region Private Event Handling Methods

        private void idleTimer_Tick(object sender, EventArgs e)
        {
            OnIdle();
        }

        #endregion
    }
}
