using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;

namespace MonoScan
{
    /// <summary>
    /// These are static helpers for reading and writing the settings file. The Find methods return
    /// null when something is absent, and the Get methods throw instead.
    /// </summary>
    public class Configuration
    {
        // The shared description tables, filled by Read: code -> text.
        private static Hashtable faultDescriptions = new Hashtable();
        private static Hashtable subFaultDescriptions = new Hashtable();
        private static Hashtable zoneStrings = new Hashtable();

        private Configuration()
        {
        }

        public static string Path
        {
            get
            {
                // The settings file always sits next to the executable, not in a per-user folder.
                return Application.StartupPath + "\\MonoScan.xml";
            }
        }

        public static XmlNodeList FindXmlNodes(XmlNode baseXmlNode, string path, params object[] args)
        {
            if (baseXmlNode == null)
                return null;

            // The path is only formatted when arguments are given. Without arguments, braces in
            // the path are passed through as literal XPath.
            if (args != null && args.Length > 0)
                path = string.Format(path, args);

            return baseXmlNode.SelectNodes(path);
        }

        public static XmlNode FindXmlNode(XmlNode baseXmlNode, string path, params object[] args)
        {
            if (baseXmlNode == null)
                return null;

            if (args != null && args.Length > 0)
                path = string.Format(path, args);

            return baseXmlNode.SelectSingleNode(path);
        }

        public static XmlNode GetXmlNode(XmlNode baseXmlNode, string path, params object[] args)
        {
            // The path is formatted before the null check so the error message shows the path that
            // was actually resolved.
            if (args != null && args.Length > 0)
                path = string.Format(path, args);

            if (baseXmlNode == null)
                throw new System.Exception(string.Format("Couldn't find XML node '{0}'", path));

            XmlNode node = baseXmlNode.SelectSingleNode(path);
            if (node == null)
                throw new System.Exception(string.Format("Couldn't find XML node '{0}'", path));

            return node;
        }

        public static string FindXmlNodeAttribute(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
                return null;

            XmlAttribute xmlAttribute = xmlNode.Attributes[attributeName];
            if (xmlAttribute == null)
                return null;

            return xmlAttribute.Value;
        }

        public static string GetXmlNodeAttribute(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
                throw new System.Exception(string.Format("Couldn't find XML attribute '{0}'", attributeName));

            XmlAttribute xmlAttribute = xmlNode.Attributes[attributeName];
            if (xmlAttribute == null)
                throw new System.Exception(string.Format("Couldn't find XML attribute '{0}'", attributeName));

            return xmlAttribute.Value;
        }

        public static string GetXmlNodeValue(XmlNode xmlNode)
        {
            if (xmlNode == null)
                throw new System.Exception("Couldn't find XML node value");

            return xmlNode.InnerText;
        }

        /// <summary>
        /// This reuses an existing child with the same name but clears its children and attributes,
        /// so each save overwrites the section instead of appending to it.
        /// </summary>
        public static XmlNode CreateChildXmlNode(XmlNode parentXmlNode, string nodeName)
        {
            XmlNode childXmlNode = parentXmlNode.SelectSingleNode(nodeName);
            if (childXmlNode == null)
            {
                childXmlNode = parentXmlNode.OwnerDocument.CreateElement(nodeName);
                parentXmlNode.AppendChild(childXmlNode);
            }
            else
                childXmlNode.RemoveAll();

            return childXmlNode;
        }

        /// <summary>
        /// Unlike CreateChildXmlNode, this always appends a new element. It is meant for repeated
        /// entries, so calling it twice gives two siblings.
        /// </summary>
        public static XmlNode CreateChildXmlNodes(XmlNode parentXmlNode, string nodeName)
        {
            XmlNode childXmlNode = parentXmlNode.OwnerDocument.CreateElement(nodeName);
            parentXmlNode.AppendChild(childXmlNode);

            return childXmlNode;
        }

        /// <summary>
        /// This overwrites an attribute's value if it exists and adds it otherwise, so there are
        /// never duplicate attributes.
        /// </summary>
        public static void CreateXmlNodeAttribute(XmlNode xmlNode, string attributeName, string attributeValue)
        {
            XmlAttribute xmlAttribute = xmlNode.Attributes[attributeName];
            if (xmlAttribute == null)
            {
                xmlAttribute = xmlNode.OwnerDocument.CreateAttribute(attributeName);
                xmlAttribute.Value = attributeValue;
                xmlNode.Attributes.SetNamedItem(xmlAttribute);
            }
            else
                xmlAttribute.Value = attributeValue;
        }

        public static void CreateXmlNodeValue(XmlNode xmlNode, string value)
        {
            // Setting InnerText replaces any child elements of the node with a single text node.
            xmlNode.InnerText = value;
        }

        /// <summary>
        /// Creates the document element and appends it to the document.
        /// </summary>
        public static XmlNode CreateRootXmlNode(XmlDocument xmlDocument, string nodeName)
        {
            XmlNode rootXmlNode = xmlDocument.CreateElement(nodeName);
            xmlDocument.AppendChild(rootXmlNode);

            return rootXmlNode;
        }

        /// <summary>
        /// Creates an element that belongs to the document but is not yet in it; the caller
        /// appends it later.
        /// </summary>
        public static XmlNode CreateXmlNode(XmlDocument xmlDocument, string nodeName)
        {
            return xmlDocument.CreateElement(nodeName);
        }

        public static void CreateChildXmlComment(XmlNode parentXmlNode, string text)
        {
            parentXmlNode.AppendChild(parentXmlNode.OwnerDocument.CreateComment(text));
        }

        /// <summary>
        /// Loads the shared description tables from MonoScan.xml (the MonoScan element):
        ///   Vag/Faults/Fault[@Code,@Description]          fault code -> description
        ///   Vag/SubFaults/SubFault[@Code,@Description]    sub fault code -> description
        ///                                                 (ISO sub codes are stored as 128 + code)
        ///   Vag/ZoneStrings/ZoneString[@Code,@Text]       string zone value -> text
        /// Codes are decimal. A missing table leaves that lookup empty.
        /// </summary>
        public static void Read(XmlNode monoScanXmlNode)
        {
            faultDescriptions = ReadTable(monoScanXmlNode, "Vag/Faults/Fault", "Description");
            subFaultDescriptions = ReadTable(monoScanXmlNode, "Vag/SubFaults/SubFault", "Description");
            zoneStrings = ReadTable(monoScanXmlNode, "Vag/ZoneStrings/ZoneString", "Text");
        }

        private static Hashtable ReadTable(XmlNode monoScanXmlNode, string path, string textAttributeName)
        {
            Hashtable table = new Hashtable();
            XmlNodeList xmlNodes = FindXmlNodes(monoScanXmlNode, path);
            if (xmlNodes != null)
            {
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    int code = int.Parse(GetXmlNodeAttribute(xmlNode, "Code"), CultureInfo.InvariantCulture);
                    table[code] = GetXmlNodeAttribute(xmlNode, textAttributeName);
                }
            }

            return table;
        }

        /// <summary>
        /// The shared description of a fault code, or null when it is unknown.
        /// </summary>
        public static string GetFaultDescription(int code)
        {
            return (string)faultDescriptions[code];
        }

        public static string GetSubFaultDescription(int subCode)
        {
            return (string)subFaultDescriptions[subCode];
        }

        public static string GetZoneStringText(int code)
        {
            return (string)zoneStrings[code];
        }

        /// <summary>
        /// The low 'length' bits of value, most significant first: '1' set, '0' clear, and '-'
        /// for a bit outside mask. For example (4, 0xE, 0x5) gives "010-".
        /// </summary>
        public static string GetValueStatusText(int length, uint mask, int value)
        {
            char[] text = new char[length];
            for (int bit = 0; bit < length; bit++)
            {
                int index = length - 1 - bit;
                if (bit < 32 && (mask & (1u << bit)) == 0)
                    text[index] = '-';
                else if (bit < 32 && (value & (1 << bit)) != 0)
                    text[index] = '1';
                else
                    text[index] = '0';
            }

            return new string(text);
        }

        /// <summary>
        /// value * 10^weight as text. A negative weight keeps that many decimals (-2 turns 1234
        /// into 12.34); a positive weight multiplies and prints no decimals.
        /// </summary>
        public static string GetValueNumericText(int weight, int value)
        {
            if (weight != 0)
            {
                string format = weight < 0 ? "F" + (-weight).ToString() : "F0";
                return (value * Math.Pow(10, weight)).ToString(format);
            }
            else
                return value.ToString();
        }

        /// <summary>
        /// Piecewise linear conversion along the points (X strictly increasing). Values outside
        /// the X span extrapolate from the first or last segment, and integer division truncates
        /// toward zero: with (0,0) and (10,100), 3 gives 30.
        /// </summary>
        public static int GetPointedValue(Point[] points, int value)
        {
            int low, high;
            if (value <= points[0].X)
            {
                low = 0;
                high = 1;
            }
            else if (value >= points[points.Length - 1].X)
            {
                low = points.Length - 2;
                high = points.Length - 1;
            }
            else
            {
                // Binary search that keeps points[low].X <= value < points[high].X.
                low = 0;
                high = points.Length - 1;
                while (high - low > 1)
                {
                    int middle = (low + high) / 2;
                    if (value < points[middle].X)
                        high = middle;
                    else
                        low = middle;
                }
            }

            Point point1 = points[low];
            Point point2 = points[high];
            return point1.Y + (int)((long)(value - point1.X) * (point2.Y - point1.Y) / (point2.X - point1.X));
        }
    }
}
