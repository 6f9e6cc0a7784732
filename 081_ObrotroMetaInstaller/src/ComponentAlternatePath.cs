/*
 * Reads per-component alternate paths from an XML file and round-trips single entries as XML.
 * ParseXmlFile loads the file, walks each child of the root element, gathers its
 * FullyQualifiedName, x86Path and x64Path elements, and keeps one entry per named component,
 * choosing the path that matches the machine's architecture. WriteXml and ReadXml use the
 * ComponentName and AlternatePath elements, in that order.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Alternate path configuration of a component, serializable to and from XML.
    /// </summary>
    [Serializable]
    public class ComponentAlternatePath : IXmlSerializable
    {
        /// <summary>
        /// Element names are compared ordinally, so their case must match exactly.
        /// </summary>
        private const string FullyQualifiedName = "FullyQualifiedName";
		private const string X86Path = "x86Path";
		private const string X64Path = "x64Path";

        /// <summary>
        /// Fully qualified name of the component.
        /// </summary>
        public string ComponentName { get; private set; }

        public string AlternatePath { get; private set; }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ComponentName", ComponentName);
            writer.WriteElementString("AlternatePath", AlternatePath);
        }

        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            // Captured before ReadStartElement moves past the start tag; an empty element such as
            // <X/> has no end tag, so ReadEndElement is skipped and both properties stay null.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (!isEmptyElement)
            {
                // ReadElementString needs these two elements in exactly this order, matching
                // WriteXml.
                ComponentName = reader.ReadElementString("ComponentName");
                AlternatePath = reader.ReadElementString("AlternatePath");
                reader.ReadEndElement();
            }
        }

        public XmlSchema GetSchema()
        {
            // No schema is supplied for this type.
            return null;
        }

        /// <summary>
        /// Parse XML element to ComponentAlternatePath
        /// </summary>
        public static Collection<ComponentAlternatePath> ParseXmlFile(string filePath)
        {
            var doc = new XmlDocument();
            // With a null resolver, no external DTD or entity referenced by the file is fetched.
            doc.XmlResolver = null;
            try
            {
                doc.Load(filePath);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Unable to read alternate path xml from '{0}'. {1}", filePath, ex.Message);
                // The exception is rethrown unchanged after logging, so callers still see it.
                throw;
            }

            var alternatePaths = new Collection<ComponentAlternatePath>();
            XmlNodeList nodes = doc.DocumentElement.ChildNodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNodeList childNodes = nodes[i].ChildNodes;
                string componentName = string.Empty;
                string x86AlternatePath = string.Empty;
                string x64AlternatePath = string.Empty;

                for (int j = 0; j < childNodes.Count; j++)
                {
                    // If a child name appears more than once, the last occurrence wins.
                    if (string.Compare(childNodes[j].Name, FullyQualifiedName, StringComparison.Ordinal) == 0)
                    {
                        componentName = childNodes[j].InnerText.Trim();
                    }

                    if (string.Compare(childNodes[j].Name, X86Path, StringComparison.Ordinal) == 0)
                    {
                        x86AlternatePath = childNodes[j].InnerText.Trim();
                    }

                    if (string.Compare(childNodes[j].Name, X64Path, StringComparison.Ordinal) == 0)
                    {
                        x64AlternatePath = childNodes[j].InnerText.Trim();
                    }
                }

                // Entries without a component name are dropped; a missing path element leaves an
                // empty string, so on x64 an entry with only x86Path yields an empty
                // AlternatePath.
                if (!string.IsNullOrEmpty(componentName))
                {
                    var componentAlternatePath = new ComponentAlternatePath();
                    componentAlternatePath.ComponentName = componentName;
                    componentAlternatePath.AlternatePath = InstallationEnvironment.IsX64() ? x64AlternatePath : x86AlternatePath;
                    alternatePaths.Add(componentAlternatePath);
                }
            }

            return alternatePaths;
        }
    }
}
