/*
 * Collects the outcome of an image preparation run and writes it out as XML. It holds an overall
 * status, per-step status text, per-third-party status text, a free-text log and a cycle count
 * that starts at 1. Callers fill the dictionaries and append to the log, then serialize the
 * object. Reading the XML back in is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Obrotro.MachineCreation.ImagePreparation
{
    /// <summary>
    /// The results for Image Prep.
    /// Will be serialized to XML.
    /// </summary>
    public class PreparationResults : IXmlSerializable
    {
        public PreparationResults()
        {
            StepStatus = new Dictionary<String, String>();
            ThirdPartyStatus = new Dictionary<String, String>();
            Log = new StringBuilder();
            CycleCount = 1;
        }

        public PreparationStatus Status { get; set; }

        public Dictionary<String, String> StepStatus { get; private set; }

        public Dictionary<String, String> ThirdPartyStatus { get; private set; }

        public StringBuilder Log { get; private set; }

        public int CycleCount { get; set; }


        #region IXmlSerializable Interface

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The type can only be written, so any attempt to deserialize it fails with
        /// NotSupportedException.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            throw new NotSupportedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes its own root element, followed by Status, CycleCount, StepStatus,
            // ThirdPartyStatus and Log, in that fixed order.
            writer.WriteStartElement("PreparationResults");
            writer.WriteElementString("Status", Status.ToString());
            // Invariant culture keeps the digits the same whatever the machine's locale is.
            writer.WriteElementString("CycleCount", CycleCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("StepStatus");
            // Each step key becomes an element name, so a key that is not a valid XML name makes
            // the writer throw.
            foreach (String step in StepStatus.Keys)
            {
                writer.WriteElementString(step, StepStatus[step]);
            }
            writer.WriteEndElement();
            writer.WriteStartElement("ThirdPartyStatus");
            // Here names go into an attribute and values into text, so any string works as a name.
            foreach (var thirdPartyStep in ThirdPartyStatus.Keys)
            {
                writer.WriteStartElement("ThirdPartyAction");
                writer.WriteAttributeString("Name", thirdPartyStep);
                writer.WriteString(ThirdPartyStatus[thirdPartyStep]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Log");
            writer.WriteString(Log.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        #endregion
    }
}
