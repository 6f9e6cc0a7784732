/*
 * Forms the common base for every VDA payload: it stamps creation time in UTC, carries an urgency
 * flag, and turns itself into UTF-8 XML for an IVdaPayloadSender. Serialization uses the type
 * returned by GetSerializationType, which by default is this abstract base. The XmlInclude list
 * therefore decides which subtypes can be written, and each is written as a base root element with
 * an xsi:type attribute naming the subtype. Parsing goes the other way, resolving a type from the
 * root element name and letting XmlSerializer rebuild the concrete subtype.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Every subtype serialized through the base type must be listed here, or XmlSerializer throws
    /// when it meets the unknown derived type.
    /// </summary>
    [XmlInclude(typeof(VdaUpmLogon))]
    [XmlInclude(typeof(VdaEuemLogonClientStartup))]
    [XmlInclude(typeof(VdaEuemLogonServerStartup))]
    [XmlInclude(typeof(VdaLogonDuration))]
    [XmlInclude(typeof(VdaHotfixData))]
    [XmlInclude(typeof(VdaHashKey))]
    [XmlInclude(typeof(LogonMetricsData))]
    [XmlInclude(typeof(VdaProcessData))]
    [XmlInclude(typeof(VdaEuemAutoReconnectsContainer))]
    [XmlInclude(typeof(VdaDiskOperationData))]
    [XmlInclude(typeof(VdaEuemSessionAutoReconnect))]
    [XmlInclude(typeof(VdaAnalyticsData))]
    [XmlInclude(typeof(VdaResourceData))]
    [XmlInclude(typeof(ApplicationLaunchFailureData))]
    public abstract class VdaEventPayload : EventPayload
    {
        [Flags]
        public enum PayloadFlags
        {
            Urgent = 0x01
        }

        public enum PayloadMsgType : int
        {
            MSG_PAYLOAD_SENT = 1,
        }

        /// <summary>
        /// Backs Urgent, which is serialized as an element and defaults to false.
        /// </summary>
        protected bool urgentField;

        /// <summary>
        /// Derived constructors run this, so each payload gets a UTC EventTime at construction.
        /// </summary>
        protected VdaEventPayload() : base()
        {
            this.EventTime = DateTime.UtcNow;
        }

        public bool Urgent
        {
            get
            {
                return this.urgentField;
            }
            set
            {
                this.urgentField = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps workerSid out of the XML, so it does not survive a serialize and parse
        /// round trip.
        /// </summary>
        [XmlIgnore]
        public string workerSid { get; set; }

        /// <summary>
        /// Serializes first and sends only non-blank text. The urgent argument goes to the sender
        /// and is separate from the Urgent property, which travels inside the XML.
        /// </summary>
        public void SendPayload(IVdaPayloadSender sender, string commandName, bool urgent = false)
        {
            var serialized = VdaPayloadToString();
            if (!string.IsNullOrWhiteSpace(serialized))
                sender.SendCommand(commandName, serialized, urgent);
        }

        /// <summary>
        /// Returns null when the root name matches no type in this namespace.
        /// </summary>
        public static VdaEventPayload StringToVdaPayload(string xmlData)
        {
            VdaEventPayload foundObject = null;
            
            var stream = new StringReader(xmlData);
            var reader = XmlReader.Create(stream);

            // The name of the second node read decides the type, so the text is expected to start
            // with one node, such as an XML declaration, before the root element.
            if (reader.Read() && reader.Read())
            {
                // Type.GetType with a namespace-qualified name only finds types in this assembly
                // or the core library, so the root name must equal a class name here, for example
                // VdaEventPayload or VdaLogonDuration.
                Type t = Type.GetType(typeof(VdaEventPayload).Namespace + "." + reader.LocalName);

                if (t != null)
                {
                    var deserializer = new XmlSerializer(t);
                    // A fresh reader over the whole text is needed because the first reader has
                    // already consumed the opening nodes.
                    var streamStr = new StringReader(xmlData);
                    foundObject = (VdaEventPayload) deserializer.Deserialize(streamStr);
                }
            }

            reader.Close();
            stream.Close();
            return foundObject;
        }

        public string VdaPayloadToString()
        {
            // GetSerializationType, not GetType, picks the serializer, so subtypes that do not
            // override it are written under the base element with xsi:type.
            var serializer = new XmlSerializer(GetSerializationType());
            var msResult = new MemoryStream();
            var bomUTF8 = new UTF8Encoding(false);

            using (XmlTextWriter xmlWriter = new XmlTextWriter(msResult, bomUTF8))
            {
                serializer.Serialize(xmlWriter, this);
                xmlWriter.Close();
            }

            msResult.Close();

            return (Encoding.UTF8.GetString(msResult.ToArray()));
        }

        /// <summary>
        /// Any message type other than MSG_PAYLOAD_SENT yields an empty string.
        /// </summary>
        public virtual string FormatTraceMsg(PayloadMsgType msgType, string providerName)
        {
            switch (msgType)
            {
                case PayloadMsgType.MSG_PAYLOAD_SENT:
                    return $"{providerName} sent {this.GetType().Name} payload";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Override to make the subtype the root element; VdaLogonDuration does so.
        /// </summary>
        protected virtual Type GetSerializationType()
        {
            return typeof(VdaEventPayload);
        }
    }
}
