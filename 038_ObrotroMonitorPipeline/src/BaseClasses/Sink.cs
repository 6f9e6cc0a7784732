namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using Common;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// Basic functionality for Pipeline sinks.
    /// </summary>
    public abstract class Sink : IPipelineSink
    {
        /// <summary>
        /// Generic method to handle an event from the upstream provider.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="payload">The data payload.</param>
        protected abstract void OnEvent(object sender, IDataContainer payload);

        /// <summary>
        /// Gets the event handler for this provider.
        /// </summary>
        /// <returns>
        /// The ProviderHandler delegate.
        /// </returns>
        public ProviderHandler EventHandler
        {
            // Each read returns a new delegate that compares equal to the others, which is what
            // lets Provider find a failing sink by its handler.
            get { return this.OnEvent; }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { 
            get
            {
                return string.IsNullOrWhiteSpace(this._name) ? "[Unnamed]" : this._name;
            }

            set
            {
                this._name = value;
            }
        }

        private string _name;

        /// <summary>
        /// Gets or sets the report debug message handler.
        /// </summary>
        /// <value>
        /// The report debug message handler.
        /// </value>
        public Logger MessageLogger { get; set; }

        /// <summary>
        /// Gets or sets the report debug error handler.
        /// </summary>
        /// <value>
        /// The report debug error handler.
        /// </value>
        public Logger ErrorLogger { get; set; }

        /// <summary>
        /// Gets or sets the VirtualSiteContextBase.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
    }
}
