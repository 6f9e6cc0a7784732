using System;


namespace Obrotro.Console.Common
{
    /// <summary>
    /// A common interface for components to provide information about their contents
    /// and which is consumable and requestable via the Unity container
    /// </summary>
    /// <remarks>
    /// All methods and attributes look internal because they are but they "look" external
    /// to Unity.  This mimimalism is simply a convenience since many components only need our
    /// external interface
    /// </remarks>
    sealed class ComponentInfo : IComponentInfo
    {
        /// <summary>
        /// All three values are required. Null or an empty string throws ArgumentNullException,
        /// even for the empty case.
        /// </summary>
        internal ComponentInfo(string version, string componentName, string errorIdPrefix)
        {
            if (string.IsNullOrEmpty(version))
                throw new ArgumentNullException("version");

            if (string.IsNullOrEmpty(componentName))
                throw new ArgumentNullException("componentName");

            if (string.IsNullOrEmpty(errorIdPrefix))
                throw new ArgumentNullException("errorIdPrefix");

            Version = version;
            ComponentName = componentName;
            ErrorIdPrefix = errorIdPrefix;
        }

        /// <summary>
        /// Set only by the constructor, so the registered instance keeps its values for its whole
        /// lifetime.
        /// </summary>
        public string Version { get; private set; }
        public string ComponentName { get; private set; }
        public string ErrorIdPrefix { get; private set; }
    }
}
