namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Class that holds version information on a ETW Provider's event.
    /// </summary>
    public struct OpEventVersionInfo
    {
        private string name;

        private int version;

        private Func<object, IVirtualSiteFeatureCheck, EventPayload> opEvent;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        /// <summary>
        /// Gets or sets the op event function
        /// </summary>
        /// <value>The op event.</value>
        public Func<object, IVirtualSiteFeatureCheck, EventPayload> OpEvent
        {
            get { return this.opEvent; }
            set { this.opEvent = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OpEventVersionInfo"/> struct.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="version">The version.</param>
        /// <param name="opEvent">The op event.</param>
        public OpEventVersionInfo(string name, int version, Func<object, IVirtualSiteFeatureCheck, EventPayload> opEvent) 
        {
            this.name = name;
            this.version = version;
            this.opEvent = opEvent;
        }
    }
}
