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
    }
}
