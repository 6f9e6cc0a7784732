/*
 * Checks that VDA payloads survive a round trip through their string serialization. A sink derived
 * from CommandQueueSink receives a VdaDataContainer and splits session payloads from the rest. It
 * serializes each payload, parses the string back, and compares the ToString forms of the original
 * and the copy. Session payloads that match go to the base cache; mismatches of either kind are
 * only logged. Logon-duration payloads are also parsed back as VdaLogonDuration commands: a
 * default instance once at construction, then each payload that is sent. Errors in event handling
 * are logged and passed to the inherited asynchronous exception handler.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System.Linq;
using Obrotro.Monitor.Diagnostics.Exceptions;

namespace Obrotro.Monitor.VdaPlugin
{
    public class CommandQueueSinkTest : CommandQueueSink
    {
        public CommandQueueSinkTest() : base()
        {
            // Runs during construction with no try block, so any exception from parsing the
            // default payload propagates out of the constructor.
            ProcessEmptyVdaLogonPayload();
        }

        /// <summary>
        /// handles data from queue for selected data type(s).
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="payload">payload to be sent to the queue</param>
        protected override void OnEvent(object sender, IDataContainer payload)
        {
            try
            {
                VdaDataContainer container = payload as VdaDataContainer;
                if (container != null)
                {
                    // Holds the inherited eventLockObject for the whole container, so concurrent
                    // events are checked and cached one container at a time.
                    lock (eventLockObject)
                    {
                        //split data : sessions from others
                        IEnumerable<VdaSessionPayload> sessionPayloads = container.Payloads.OfType<VdaSessionPayload>();
                        // Except uses the payloads' own equality and, as a set operation, also
                        // yields each remaining payload only once.
                        IEnumerable<VdaEventPayload> otherPayloads = container.Payloads.Except(sessionPayloads);


                        foreach (VdaSessionPayload data in sessionPayloads)
                        {
                            string sessionId = data.SessionId;

                            if (!string.IsNullOrEmpty(sessionId))
                            {
                                // A null or empty SessionId leaves whatever SessionKey the payload
                                // already carried.
                                data.SessionKey = GetSessionKey(sessionId);
                            }

                            //session key lookup fails
                            if (data.SessionKey.Equals(Guid.Empty))
                            {
                                PluginLog.TraceMsg("{0} session key is empty for session ", CommandQueueName);
                            }

                            // The re-parsed copy, not the incoming object, is what gets cached
                            // when the two match.
                            VdaSessionPayload dataTest = VdaEventPayload.StringToVdaPayload(data.VdaPayloadToString()) as VdaSessionPayload;

                            if (!data.ToString().Equals(dataTest.ToString()))
                            {
                                PluginLog.TraceMsg("{0} xml serialization failed, {1}", CommandQueueName, data.GetType().Name);
                            }
                            else
                            {
                                AddPayloadToCache(dataTest);
                            }
                        }

                        // Non-session payloads are checked the same way but never cached here.
                        foreach (VdaEventPayload data in otherPayloads)
                        {
                            VdaEventPayload dataTest = VdaEventPayload.StringToVdaPayload(data.VdaPayloadToString());

                            if (!data.ToString().Equals(dataTest.ToString()))
                            {
                                PluginLog.TraceMsg("{0} xml serialization failed, {1}", CommandQueueName, data.GetType().Name);
                            }
                        }
                    }
                }
                else
                {
                    // Thrown inside the try, so it is caught below and goes through the logging
                    // and exception-handler path rather than escaping to the caller.
                    throw new BadConfigurationException("{0} is not configured to handle data of type {1}", CommandQueueName, this.GetType().Name, payload.GetType().Name);
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("{0} exception, {1}", CommandQueueName, ex.Message);

                // Hands the exception to the handler delegate with BeginInvoke and calls EndInvoke
                // in the completion callback, so OnEvent returns without waiting for the handler.
                _exceptionHandler.BeginInvoke(this, ex,
                    (result) =>
                    {
                        _exceptionHandler.EndInvoke(result);
                    }, _exceptionHandler);
            }
        }

        protected void ProcessEmptyVdaLogonPayload()
        {
            string payloadString = new VdaLogonDuration().VdaPayloadToString();
            PluginLog.TraceErr("{0} empty VdaLogonDuration payload : {1}", CommandQueueName, payloadString);

            VdaLogonDuration vdaLogonDuration;
            VdaCommandSerializer.StringToVdaCommand(payloadString, out vdaLogonDuration);
        }

        /// <summary>
        /// serialize the payload and deserialize it as VdaLogonDuration
        /// </summary>
        /// <param name="eventPayload">event payload to check</param>
        protected override void SendPayload(VdaEventPayload eventPayload)
        {
            try
            {
                // Written with TraceErr even when nothing fails, so every payload reaching this
                // method appears in the error trace.
                string sPayload = eventPayload.VdaPayloadToString();
                PluginLog.TraceErr("{0} VdaLogonDuration payload : {1}", CommandQueueName, sPayload);

                // deserialize
                VdaLogonDuration vdaLogonDuration = new VdaLogonDuration();
                // The out parameter replaces the instance created above; any exception from this
                // parse is logged and rethrown to the caller.
                VdaCommandSerializer.StringToVdaCommand(sPayload, out vdaLogonDuration);
            }
            catch (Exception ex)
            {
                PluginLog.TraceMsg("{0} exception, {1}", CommandQueueName, ex.Message);
                throw;
            }
        }
    }
}
