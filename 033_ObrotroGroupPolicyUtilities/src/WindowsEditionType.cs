namespace Obrotro.GroupPolicy.Utilities
{
    using System;

    /// <summary>
    /// Enum for windows editions type
    /// </summary>
    public enum WindowsEditionType
    {
        MultiSession,
        SingleSession,
        /// <summary>
        /// Both is its own value rather than a flag combination, unlike Phase.Both.
        /// </summary>
        Both
    }
}
