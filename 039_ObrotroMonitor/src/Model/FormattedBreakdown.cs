using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// The code tables of the formatted breakdowns.
    /// </summary>
    public static class FormattedBreakdown
    {
        /// <summary>
        /// The broker's connection failure reasons, by name; the codes that report no failure are not among them.
        /// </summary>
        public static class ConnectionFailureReasonTypes
        {
            public static readonly IDictionary<string, SessionFailureCode> Types = Enum.GetValues(typeof(SessionFailureCode)).Cast<SessionFailureCode>()
                .Where(code => code != SessionFailureCode.None && code != SessionFailureCode.NoFailure)
                .ToDictionary(code => code.ToString(), code => code);
        }
    }
}
