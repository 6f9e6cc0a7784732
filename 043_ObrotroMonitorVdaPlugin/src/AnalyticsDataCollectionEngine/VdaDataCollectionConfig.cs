/*
 * Starts and restarts the plugin's data collection from parsed settings, keeping its state in
 * static fields that other classes read. Initialize first stops and drops any running invokers. If
 * the feature flag is on, it adds a timer invoker for WmiDataScheduler and an event invoker for
 * WmiDataEventWatcher as their settings allow, plus a data-sender invoker only when one of those
 * exists. The invokers are executed in list order. If any fails, all are stopped and the list is
 * cleared, so true is returned only when every Execute succeeded.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public static class VdaDataCollectionConfig
    {
        /// <summary>
        /// Running invokers in start order, collectors first and the data sender last. The list is
        /// emptied on re-initialization and on rollback.
        /// </summary>
        public static List<Invoker> collectioninvokers = new List<Invoker>();

        /// <summary>
        /// Payload chunk limit in KB. It stays at 5 unless a settings value above zero replaces it,
        /// and a replaced value survives later Initialize calls whose settings carry zero.
        /// </summary>
        public static int maxPayloadSizeinKb = 5;

        public static bool Initialize(ParsedConfigData Settings, bool isFeatureEnabled, bool isAutomationTestMode)
        {
            try
            {
                // Re-initialization stops every running invoker before anything new is built, so a
                // call with the flag off leaves collection stopped.
                if (IsInitialized)
                {
                    PluginLog.TraceMsg("Re-Initialize, Current Invoker Count: {0}", collectioninvokers.Count);
                    foreach (var invoker in collectioninvokers)
                    {
                        PluginLog.TraceMsg("Stopping  invoker of type  {0}", invoker.InvokerType);
                        invoker.Stop();
                    }
                    collectioninvokers.Clear();
                    IsInitialized = false;
                }

                if (isFeatureEnabled)
                {
                    isAutomation = isAutomationTestMode;
                    PluginLog.TraceMsg("Generic Vda Data Collection Feature  Flag is ON");
                    PluginLog.TraceMsg("Generic Vda Data Collectio Automation status {0}", isAutomation);
                    if (Settings.PayloadChunkSizeKB > 0)
                    {
                        maxPayloadSizeinKb = Settings.PayloadChunkSizeKB;
                    }
                    if (!String.IsNullOrEmpty(Settings.ConfigVersion))
                    {
                        configversion = Settings.ConfigVersion;
                    }
                    else
                    {
                        PluginLog.TraceErr("Config Version not Found");
                    }
                    if (Settings.TimerConfigData.Count > 0)
                    {
                        var collectorObj = new WmiDataScheduler(Settings.TimerConfigData, Settings.MaxThreads);
                        collectioninvokers.Add(new Invoker(collectorObj, InvokerType.Timer));
                    }
                    else
                    {
                        PluginLog.TraceMsg("No Timer based collection configuration found");
                    }
                    if (Settings.EventConfigData.Count > 0)
                    {
                        collectioninvokers.Add(new Invoker(new WmiDataEventWatcher(Settings.EventConfigData), InvokerType.Event));
                    }
                    else
                    {
                        PluginLog.TraceMsg("No Event based collection configuration found");
                    }
                    // With neither timer nor event settings, no sender is added either and
                    // IsInitialized stays false.
                    if (collectioninvokers.Count > 0)
                    {
                        var sendWorker = new WmiDataSenderScheduler(Settings.PushIntervals);
                        collectioninvokers.Add(new Invoker(sendWorker, InvokerType.DataSender));
                        PluginLog.TraceMsg("Successfully Added Collection Invokers");

                        // Set before executing so the loop can clear it at the first failing
                        // invoker; invokers after that one are never executed.
                        IsInitialized = true;
                        foreach (var invoker in collectioninvokers)
                        {
                            if (!invoker.Execute())
                            {
                                IsInitialized = false;
                                PluginLog.TraceErr("Failed to initialize data collector.");
                                break;
                            }
                        }

                        // Rollback stops every invoker in the list, including ones after the
                        // failure that were never executed.
                        if (IsInitialized == false)
                        {
                            // Clean up the invokers which is already started
                            foreach (var invoker in collectioninvokers)
                            {
                                PluginLog.TraceErr("Rollback invoker of type  {0} due to initialization failure.", invoker.InvokerType);
                                invoker.Stop();
                            }
                            collectioninvokers.Clear();
                        }
                        PluginLog.TraceMsg("Invoker Count: {0}", collectioninvokers.Count);
                    }
                }
                else
                {
                    PluginLog.TraceMsg("Generic Vda Data Collection Feature  Flag is OFF");
                }

                PluginLog.TraceMsg("Vda Data Collection Engine status: {0}", IsInitialized);

                return IsInitialized;
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("Initialize Failed with exception: {0} inner exception: {1}", ex.Message, ex.InnerException);
                return false;
            }
        }

        public static bool IsInitialized { get; set; } = false;

        /// <summary>
        /// Read by WmiDataEventWatcher to decide whether create and delete events are logged. It
        /// stays true until an Initialize call with the flag on sets it from the argument.
        /// </summary>
        public static bool isAutomation = true;

        /// <summary>
        /// Keeps its previous value, initially "0.0", when the settings carry no version.
        /// </summary>
        public static string configversion = "0.0";
    }
}
