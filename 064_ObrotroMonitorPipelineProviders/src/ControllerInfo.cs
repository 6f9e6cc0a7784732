/*
 * Looks up this computer's controller record in the broker by its Active Directory SID and passes
 * the first match's machine name, DNS name, OS type, SID and UUID to the sender delegate.
 * GetControllerInfo starts a chain of attempts with the configured HotfixRetryCount. After a
 * failed attempt, GetControllerInfoInt schedules itself through MonitorScheduler with one fewer
 * retry after HotfixRetrySpanMinutes, and once none are left it raises a broker-call-failed event.
 * Every configuration read and broker call uses the virtual site context when
 * VirtualSiteManager.Initialized is true and process-wide singletons otherwise. The virtual-site
 * branches read _virtualSiteContext, which only the two-argument constructor sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.ActiveDirectory;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Pipeline.Providers
{
    public class ControllerInfo
    {
        /// <summary>
        /// Fields requested from the broker for the matched controller; the sender call at the end
        /// reads each of these keys by name, so this list and those lookups must stay in step.
        /// </summary>
        private static readonly string[] _properties = new string[5]
            {"DNSName", "MachineName", "OSType", "SID", "UUID"};

        private readonly ControllerInfoSender _infoSender;
        private MonitorVirtualSiteContextBase _virtualSiteContext;

        /// <summary>
        /// Leaves _virtualSiteContext null, so every branch taken when
        /// VirtualSiteManager.Initialized is true would dereference it.
        /// </summary>
        internal ControllerInfo(ControllerInfoSender sender)
        {
            if (sender == null)
                throw new InvalidDataException("sender parameter must be non-null");
            this._infoSender = sender;
        }

        internal ControllerInfo(ControllerInfoSender sender, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            if (sender == null)
                throw new InvalidDataException("sender parameter must be non-null");
            this._virtualSiteContext = virtualSiteContext;
            this._infoSender = sender;
        }

        /// <summary>
        /// Begins the attempt chain. With HotfixRetryCount 3 there is one immediate attempt plus up
        /// to three scheduled retries, four attempts in all.
        /// </summary>
        internal void GetControllerInfo()
        {
            if (VirtualSiteManager.Initialized)
            {
                this.GetControllerInfoInt(this._virtualSiteContext.MonitorSystemConfiguration.HotfixRetryCount);
            }
            else
            {
                this.GetControllerInfoInt(MonitorSystemConfiguration.GetInstance().HotfixRetryCount);
            }
        }

        /// <summary>
        /// The parameter is object so this method can serve as the scheduler callback, which hands
        /// back the boxed retry count; anything other than a boxed int fails the cast.
        /// </summary>
        private void GetControllerInfoInt(object retriesLeftIn)
        {
            var retriesLeft = (int) retriesLeftIn;
            var succeeded = false;
            Dictionary<string, object>[] controllers = null;
            try
            {
                var activeDirectoryProvider = ActiveDirectoryProvider.CreateInstance();
                if (activeDirectoryProvider != null)
                {
                    // The SID value becomes the single lookup key, matched against the broker's
                    // "SID" field.
                    var securityIdentifier = activeDirectoryProvider.FindThisComputerSid();
                    if (VirtualSiteManager.Initialized)
                    {
                        controllers = ((VirtualSiteBrokerClient)this._virtualSiteContext.VirtualSiteBrokerClient).GetBrokerObjects("Controller",
                            new[] {securityIdentifier.Value}, "SID", _properties, false);
                    }
                    else
                    {
                        controllers = BrokerClient.GetBrokerObjects("Controller", new[] {securityIdentifier.Value}, "SID",
                            _properties, false);
                    }
                }
                else
                {
                    if (VirtualSiteManager.Initialized)
                    {
                        StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                            "Unable to retrieve controller SID from Active Directory. Trying in {0} minutes.",
                            this._virtualSiteContext.MonitorSystemConfiguration.HotfixRetrySpanMinutes);
                    }
                    else
                    {
                        StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                            "Unable to retrieve controller SID from Active Directory. Trying in {0} minutes.",
                            MonitorSystemConfiguration.GetInstance().HotfixRetrySpanMinutes);
                    }

                    // No retry is scheduled from here; the retry decision is made after the try
                    // block from succeeded and retriesLeft.
                    succeeded = false;
                }

                // A null or empty result counts as a failure even though nothing threw, so it
                // leads to a retry like an exception does.
                if (controllers != null && controllers.Length != 0)
                    succeeded = true;
            }
            catch (Exception ex)
            {
                if (VirtualSiteManager.Initialized)
                {
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                        "Error contacting broker to get controller info. Message: {0}. Trying in {1} minutes.",
                        (object) ex.ToString(),
                        this._virtualSiteContext.MonitorSystemConfiguration.HotfixRetrySpanMinutes);
                }
                else
                {
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                        "Error contacting broker to get controller info. Message: {0}. Trying in {1} minutes.",
                        (object) ex.ToString(), MonitorSystemConfiguration.GetInstance().HotfixRetrySpanMinutes);
                }
                succeeded = false;
            }

            // Trace with retriesLeft 2: the first failure schedules with 1, the next failure
            // schedules with 0, and a third failure falls through to the give-up branch. The
            // prefix decrement passes the already reduced value.
            if (!succeeded && retriesLeft > 0)
            {
                if (VirtualSiteManager.Initialized)
                {
                    var monitorSystemConfiguration = this._virtualSiteContext.MonitorSystemConfiguration;
                    var timeSpan =
                        TimeSpan.FromMinutes(monitorSystemConfiguration.HotfixRetrySpanMinutes);
                    MonitorScheduler.Instance.Schedule(this.GetControllerInfoInt, --retriesLeft, timeSpan);
                }
                else
                {
                    var timeSpan =
                        TimeSpan.FromMinutes(MonitorSystemConfiguration.GetInstance().HotfixRetrySpanMinutes);
                    MonitorScheduler.Instance.Schedule(this.GetControllerInfoInt, --retriesLeft, timeSpan);
                }
            }
            else if (!succeeded)
            {
                if (VirtualSiteManager.Initialized)
                {
                    var monitorSystemConfiguration = this._virtualSiteContext.MonitorSystemConfiguration;
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                        "Unable to retrieve controller info after {0} retries. Giving up.",
                        monitorSystemConfiguration.HotfixRetryCount);
                }
                else
                {
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr(
                        "Unable to retrieve controller info after {0} retries. Giving up.",
                        MonitorSystemConfiguration.GetInstance().HotfixRetryCount);
                }
                // Raised only once, after the final attempt has failed.
                TypeResolver<IMonitorEvents>.Instance.RaiseBrokerCallFailed("Controller Machine Details");
            }

            // Only the first returned record is used and any further matches are ignored. UUID
            // must come back as a boxed Guid, and the other four fields as strings or null.
            if (!succeeded || controllers == null || controllers.Length == 0)
                return;
            var controller = controllers[0];
            this._infoSender((string) controller["MachineName"], (string) controller["DNSName"],
                (string) controller["OSType"], (string) controller["SID"], (Guid) controller["UUID"]);
        }
    }
}
