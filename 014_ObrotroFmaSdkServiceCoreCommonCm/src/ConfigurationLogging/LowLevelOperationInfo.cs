namespace Obrotro.ConfigurationLogging.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>An operation to log: its text, parameters and targets, and who called it from where.</summary>
    public class LowLevelOperationInfo
    {
        public Guid? HighLevelOperationUid { get; set; }

        public Func<string> Text { get; set; }

        public Dictionary<string, object> Parameters { get; set; }

        public string[] TargetTypes { get; set; }

        public string CallerId { get; set; }

        public string InvalidBearerTokenMessage { get; set; }

        public int AdminType { get; set; }

        public string ClientIPAddress { get; set; }
    }
}
