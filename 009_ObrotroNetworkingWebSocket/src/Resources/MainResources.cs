/*
 * Exposes the library's exception message texts as static properties. Each property looks up its
 * name through one ResourceManager, which is created lazily over this assembly's embedded
 * MainResources resource. The lookup uses the Culture chosen by the caller.
 */
using System.Globalization;
using System.Resources;

namespace Obrotro.Networking.WebSocket.Resources
{
    /// <summary>
    /// The library's message strings, read from MainResources.resx.
    /// </summary>
    internal class MainResources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // The manager is built on the first access and reused by every property after
                // that.
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Obrotro.Networking.WebSocket.Resources.MainResources", typeof(MainResources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// While this stays null, ResourceManager.GetString uses the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Every text property reads its value again on each access. GetString returns null when
        /// the resource has no entry of that name.
        /// </summary>
        internal static string DatagramClient_Exception_AlreadyStarted { get { return ResourceManager.GetString("DatagramClient_Exception_AlreadyStarted", Culture); } }
        internal static string DatagramClient_Exception_StopAsyncInProgress { get { return ResourceManager.GetString("DatagramClient_Exception_StopAsyncInProgress", Culture); } }
        internal static string WebSocketDispatcher_Exception_DuplicateOperationContractAttributeNameProperty { get { return ResourceManager.GetString("WebSocketDispatcher_Exception_DuplicateOperationContractAttributeNameProperty", Culture); } }
        internal static string WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty { get { return ResourceManager.GetString("WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty", Culture); } }
        internal static string WebSocketDynamicProxyFactory_Exception_OverloadWithSameNumberOfParametersNotSupportedByDynamicProxy { get { return ResourceManager.GetString("WebSocketDynamicProxyFactory_Exception_OverloadWithSameNumberOfParametersNotSupportedByDynamicProxy", Culture); } }
    }
}
