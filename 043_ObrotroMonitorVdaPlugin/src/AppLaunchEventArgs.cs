using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.Common;
using System;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
        /// This class provides properties for application launch event
    /// </summary>
    public class AppLaunchEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the value of SessionKey
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Gets or sets the value of BrowserName
        /// </summary>
        public string BrowserName { get; set; }
    }
}
