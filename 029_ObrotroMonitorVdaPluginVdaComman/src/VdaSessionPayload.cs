/*
 * Adds a string session id and a Guid session key to VdaEventPayload for payloads tied to one
 * session. The properties wrap protected fields that subclasses can also set directly.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    [XmlInclude(typeof(VdaSessionPayload))]
    public abstract class VdaSessionPayload : VdaEventPayload
    {
        protected String sessionIdField;
        protected Guid sessionKeyField;

        public String SessionId 
        {
            get
            {
                return this.sessionIdField;
            }
            set
            {
                this.sessionIdField = value;
            }
        }

        /// <summary>
        /// An unset key stays Guid.Empty; VdaLogonDuration copies it from each merged payload.
        /// </summary>
        public Guid SessionKey
        {
            get
            {
                return this.sessionKeyField;
            }
            set
            {
                this.sessionKeyField = value;
            }
        }
    }
}
