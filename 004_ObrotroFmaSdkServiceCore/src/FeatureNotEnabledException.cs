/*
 * Defines an exception type whose message, when one is given, is the feature string.
 */
using System;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public class FeatureNotEnabledException : Exception
    {
        public FeatureNotEnabledException(string feature) : base(feature)
        {
        }
        /// <summary>
        /// Without a feature, the message falls back to the base Exception default.
        /// </summary>
        public FeatureNotEnabledException()
        {
        }
    }
}
