/*
 * Receives batches of serialized WMI requests from the command queue and returns one response per
 * message, in the same order. The command name's prefix picks the path. "WMISelect" deserializes a
 * WmiSelectPayload and runs a query. "WMICall" deserializes a WmiCallPayload and invokes a method.
 * The full command name is looked up in WmiCommandMappings to find the namespace, class and
 * method. Successful replies are DataContract XML. Error replies are UTF-16 text with a status
 * code. StartPlugin loads the mappings, registers the handler and then blocks until Dispose
 * signals the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.IO;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Diagnostics;
using System.Threading;

namespace Obrotro.WmiProxyPlugin
{
    public class WmiProxy : MarshalByRefObject, IDisposable
    {
       /// <summary>
       /// Shared by every class in the plugin for tracing, so it is created once, statically,
       /// before any handler runs.
       /// </summary>
       public static Trace cdfTrace = new Trace(typeof(CdfTrace));
       /// <summary>
       /// Holds StartPlugin's thread until StopPlugin or Dispose sets it.
       /// </summary>
       private ManualResetEvent terminatePluginEvent;

        public WmiProxy()
        {
            terminatePluginEvent = new ManualResetEvent(false);
        }

        public static PluginSynchronousMessageResponseList OnMessageReceived(PluginSynchronousMessageList message)
        {
            // When the trace is null, it is rebuilt and the mappings are reloaded here. Otherwise
            // the handler relies on StartPlugin having already called Initialize.
            if (cdfTrace == null)
            {
                cdfTrace = new Trace(typeof(CdfTrace));
                WmiCommandMappings.Initialize();
            }
            string respText;
            cdfTrace.TraceEntryExit("Received the list of messages");
            PluginSynchronousMessageResponseList responseList = new PluginSynchronousMessageResponseList();
            responseList.ResponseList = new List<PluginSynchronousMessageResponse>();

            // Each message is handled inside its own try, so one failing request turns into an
            // error response and the rest of the batch still runs.
            foreach(var msg in message.MessageList)
            {
                PluginSynchronousMessageResponse Response;
                try
                {
                    // Copies the raw bytes into a stream; each branch rewinds Position to 0 before
                    // deserializing, because the write leaves it at the end.
                    MemoryStream stream = new MemoryStream();
                    stream.Write(msg.Message, 0, msg.Message.Length);
                    stream.Flush();

                    string errMsg = "Failed";
                    cdfTrace.TraceMsg1("Received the command : " + msg.CommandName);
                    // The prefix test ignores case and only picks the payload type. The whole
                    // command name, such as a prefix plus a suffix, is still the key looked up in
                    // the mapping table.
                    if (msg.CommandName.StartsWith("WMISelect", StringComparison.OrdinalIgnoreCase))
                    {
                        DataContractSerializer ReadCommand = new DataContractSerializer(typeof(WmiSelectPayload));
                        stream.Position = 0;
                        WmiSelectPayload payloadObj = (WmiSelectPayload)ReadCommand.ReadObject(stream);
                        errMsg = "ERROR_SUCCESS";
                        Response = new PluginSynchronousMessageResponse
                            (PluginSynchronousMessageSuccessStatus.ERROR_SUCCESS, errMsg, SelectCommand(msg.CommandName, payloadObj));
                    }
                    else if (msg.CommandName.StartsWith("WMICall", StringComparison.OrdinalIgnoreCase))
                    {
                        DataContractSerializer ReadCommand = new DataContractSerializer(typeof(WmiCallPayload));
                        stream.Position = 0;
                        WmiCallPayload payloadObj = (WmiCallPayload)ReadCommand.ReadObject(stream);
                        errMsg = "ERROR_SUCCESS";
                        Response = new PluginSynchronousMessageResponse
                            (PluginSynchronousMessageSuccessStatus.ERROR_SUCCESS, errMsg, CallCommand(msg.CommandName, payloadObj));
                    }
                    else
                    {
                        errMsg = "Invalid Command :  " + msg.CommandName;
                        // Unrecognised prefixes never reach the mapping lookup; they get
                        // ERROR_INVALID_COMMAND with the message itself as the UTF-16 body.
                        Response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.ERROR_INVALID_COMMAND, errMsg, GetBytes(errMsg));
                    }
                }
                catch (KeyNotFoundException exp)
                {
                    // A KeyNotFoundException here comes from a command name with no entry in the
                    // XML mapping, so it is reported as an invalid command.
                    respText = "Invalid Command  : " + msg.CommandName + " " + exp.Message;
                    Response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.ERROR_INVALID_COMMAND, exp.Message, GetBytes(respText));
                    cdfTrace.TraceErr(respText + " " + exp.Message);
                }
                catch (System.Runtime.InteropServices.COMException exp)
                {
                    respText = "Com Exception  : " + msg.CommandName + " " + exp.Message;
                    Response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.ERROR_INVALID_COMMAND, exp.Message, GetBytes(respText));
                    cdfTrace.TraceErr(respText + " " + exp.Message);
                }
                catch (Exception exp)
                {
                    respText = "INVALID DATA : " + msg.CommandName + " " + exp.Message;
                    Response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.ERROR_INVALID_DATA, exp.Message, GetBytes(respText));
                    cdfTrace.TraceErr(respText + " " + exp.Message);
                }
                responseList.ResponseList.Add(Response);
            }
            cdfTrace.TraceEntryExit("Successfully handled all the messages and sending the respose back");
            return responseList;
        }
        public void StartPlugin()
        {
            try
            {
                WmiCommandMappings.Initialize();
                // Registers the static handler after the mappings are loaded, so no message can
                // arrive against empty tables.
                CommandQueue.RegisterProcessSynchronousMessageDelegate(WmiProxy.OnMessageReceived);
                cdfTrace.TraceMsg1("Plugin Started.");
                // Blocks this thread indefinitely; it returns only when Dispose sets the event.
                terminatePluginEvent.WaitOne(Timeout.Infinite);
            }
            catch (Exception exp) 
            {
                cdfTrace.TraceErr("Initialization failed with error - "+ exp.Message);
                // On a startup failure the plugin disposes itself instead of rethrowing, so the
                // caller only sees that StartPlugin returned.
                StopPlugin();
            }
        }
        public void StopPlugin()
        {
            cdfTrace.TraceMsg1("Plugin is Stopping.");
            Dispose();
        }

        //Called from WMI select command
        private static byte[] SelectCommand(String Command, WmiSelectPayload payload) 
        {
            // Builds a query from the mapped namespace and class plus the caller's where clause
            // and attributes, runs it, and serializes one reply per returned instance. Errors are
            // traced and rethrown to OnMessageReceived.
            cdfTrace.TraceEntryExit("Handling the wmi select command - " + Command);
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                WmiProxySelectPayload wmiSelectPayload = WmiCommandMappings.GetSelectCommandMapping(Command);
                // fill the Payload with parameters given from sdk
                wmiSelectPayload.WhereClause = payload.WhereClause;
                // These two fields are written onto the shared mapping object, so they persist on
                // that entry until the next select for the same command replaces them.
                wmiSelectPayload.Attributes = payload.Attributes;

                WmiSelectRequest WmiReq = new WmiSelectRequest(wmiSelectPayload);
                WmiReq.ExecuteQuery();

                // Writing the reply :
                List<WmiProxySelectReply> replyList = WmiReq.OutputResult();
                WmiReq.Dispose();

                // The reply dictionaries hold values as object, so array-typed WMI properties must
                // be declared as known types or the serializer rejects them.
                List<Type> knownTypes = new List<Type>();
                knownTypes.Add(typeof(string[]));
                knownTypes.Add(typeof(UInt16[]));

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<WmiProxySelectReply>), knownTypes);

                serializer.WriteObject(memoryStream, replyList);
            }
            catch (Exception exp)
            {
                
                cdfTrace.TraceErr(exp.Message);
                cdfTrace.TraceEntryExit("Handling of wmi select command failed");
                throw;
            }
            cdfTrace.TraceEntryExit("Handling of wmi select command " + Command + " is complete");
            // ToArray copies the whole buffer whatever the stream position, so no rewind is
            // needed.
            return memoryStream.ToArray();
        }
        //Called from WMI call command
        private static byte[] CallCommand(String Command, WmiCallPayload payload)
        {
            // Has no catch of its own. Lookup failures, a missing instance (UserException) and WMI
            // errors all reach OnMessageReceived's handlers.
            cdfTrace.TraceEntryExit("Handling the wmi call command - " + Command);
            // fetch the WMI call Payload parameters from XML config
            WmiProxyCallPayload wmiCallPayload = WmiCommandMappings.GetCallCommandMapping(Command);
            // fill the Payload with parameters given from sdk
            wmiCallPayload.callData = payload.callData;
            // Replaces the mapping entry's argument dictionary with the caller's; like the select
            // path, this mutates the shared mapping object.
            wmiCallPayload.InstancePath = payload.InstancePath;

            WmiCallRequest WmiReq = new WmiCallRequest(wmiCallPayload);
            WmiReq.DoMethodCall();

            // Writing the reply :
            WmiCallResultSet resultSet = WmiReq.OutputResult();
            MemoryStream memoryStream = new MemoryStream();

            List<Type> knownTypes = new List<Type>();
            knownTypes.Add(typeof(string[]));
            knownTypes.Add(typeof(UInt16[]));

            // Uses the same known types as the select path, because output parameters are also
            // stored as object.
            DataContractSerializer serializer = new DataContractSerializer(typeof(WmiCallResultSet), knownTypes);
            serializer.WriteObject(memoryStream, resultSet);

            cdfTrace.TraceEntryExit("Handling of wmi call command " + Command + " is complete.");
            return memoryStream.ToArray();
        }

        private static byte[] GetBytes(string str)
        {
            // UTF-16 little-endian, so an error body is twice as many bytes as the message has
            // characters.
            return Encoding.Unicode.GetBytes(str);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Setting before closing releases the WaitOne in StartPlugin, and StartPlugin then
            // returns.
            terminatePluginEvent.Set();
            terminatePluginEvent.Close();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
