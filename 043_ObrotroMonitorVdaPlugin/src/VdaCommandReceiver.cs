/*
 * Answers synchronous commands from the command queue, returning the hotfix inventory as a UTF-8
 * payload. OnSynchronousCommand walks the messages in order and adds a response only for
 * CollectHotfixInformation, reading the static hotfix analysis held by HotfixDataProvider; any
 * other command name is logged and skipped without a response.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Obrotro.RalveVan;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Monitor.HotfixInventory;
    using Obrotro.Monitor.VdaPlugin.VdaCommands;
    
    /// <summary>
    /// This module receives messages from the Obrotro Messaging Framework.
    /// </summary>
    public class VdaCommandReceiver : CommandReceiver
    {
        /// <summary>
        /// Handles synchronous commands.
        /// </summary>
        /// <param name="messageList">
        /// The message List.
        /// </param>
        /// <returns>
        /// The response of synchronous command
        /// </returns>
        public override PluginSynchronousMessageResponseList OnSynchronousCommand(PluginSynchronousMessageList messageList)
        {
            // Responses do not line up one-to-one with messages: three messages of which one is
            // CollectHotfixInformation yield a single response. An empty message list returns an
            // empty response list.
            PluginSynchronousMessageResponseList responseList = new PluginSynchronousMessageResponseList();

            foreach (PluginSynchronousMessage message in messageList.MessageList)
            {
                PluginLog.TraceMsg("Received Message:  [CommandName=" + message.CommandName + ", Message=" + message.Message + "]");

                switch (message.CommandName)
                {
                    case "CollectHotfixInformation":
                        // A null analysis means the hotfix provider is not set up yet; the request
                        // then gets a failure response with an empty payload instead of an
                        // exception.
                        if (HotfixDataProvider.hotfixAnalysis != null)
                        {
                            // Cast throws InvalidCastException if any returned item is not a
                            // HotfixRecord, and that exception propagates out of
                            // OnSynchronousCommand.
                            VdaHotfixData hotfixData = new VdaHotfixData() { HotfixData = new List<HotfixRecord>(HotfixDataProvider.hotfixAnalysis.GetHotfixes().Cast<HotfixRecord>()) };
                            string payloadMessage = hotfixData.VdaPayloadToString();
                            byte[] returnPayload = Encoding.UTF8.GetBytes(payloadMessage);
                            
                            responseList.ResponseList.Add(new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.success, string.Empty, returnPayload));
                            // The full serialized payload is written to the trace log.
                            PluginLog.TraceMsg("{0} synchronously sent {1} payload : {2}", "VDA", hotfixData.GetType().Name, payloadMessage);

                        }
                        else
                        {
                            byte[] returnPayload = Encoding.UTF8.GetBytes("");
                            responseList.ResponseList.Add(new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.failure, "Hotfix provider not initialized", returnPayload));
                            PluginLog.TraceMsg("Hotfix library not initialized, hotfixes not returned.");
                        }
                        
                        break;
                    default:
                        break;
                }
            }

            return responseList;
        }
    }
}
