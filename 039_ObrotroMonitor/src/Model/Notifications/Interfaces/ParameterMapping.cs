using System.Runtime.Serialization;

namespace Obrotro.Monitor.Model.Notifications.Interfaces
{
    /// <summary>
    /// Maps between two parameter identifiers
    /// </summary>
    [DataContract]
    public class ParameterMapping
    {
        /// <summary>
        /// Backing fields. Only the properties carry DataMember, so the properties are what get
        /// serialized.
        /// </summary>
        private string _sourceId;
        private string _targetId;

        /// <summary>
        /// Constructs a ParameterMapping
        /// </summary>
        /// <param name="sourceId">Identifier of the source</param>
        /// <param name="targetId">Identifier of the target</param>
        public ParameterMapping(string sourceId, string targetId)
        {
            // The properties are assigned through their setters, so null identifiers are allowed.
            SourceId = sourceId;
            TargetId = targetId;
        }

        /// <summary>
        /// Identifier of the source
        /// </summary>
        [DataMember]
        public string SourceId 
        { 
            get { return _sourceId; }
            set { _sourceId = value; }
        }

        /// <summary>
        /// Identifier of the target
        /// </summary>
        [DataMember]
        public string TargetId 
        { 
            // The setter stays public so the serializer and callers can change it after
            // construction.
            get { return _targetId; }
            set { _targetId = value; }
        }
    }
}
