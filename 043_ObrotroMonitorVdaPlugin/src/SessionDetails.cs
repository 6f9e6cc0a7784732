using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Session Details Class.
    /// </summary>
    /// <exclude/>
    public class SessionDetails
    {
        /// <summary>
        /// Guid session key, in the format used for process SessionId values.
        /// </summary>
        public Guid SessionKey { get; set; }
        public List<string> BrowserNames { get; set; }
    }
}
