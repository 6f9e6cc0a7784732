/*
 * Declares the callback signatures through which CommandQueue hands broadcast messages and
 * synchronous request lists to plugins.
 */
using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    public delegate void MessageFromPluginEventHandler(String pluginName, PluginCommandQueueMessage message, bool urgent);

    public delegate void MessageFromBrokerEventHandler(PluginCommandQueueMessage message);

    public delegate PluginSynchronousMessageResponseList ProcessSynchronousMessageDelegate(PluginSynchronousMessageList messageList);
}
