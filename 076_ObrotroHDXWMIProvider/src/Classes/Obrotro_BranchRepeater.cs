/*
 * Publishes a WMI singleton that reports three component flags and one settings flag for the
 * current session, all read through a BranchRepeater object. The bind constructor resolves the
 * current session, builds that object once and copies its LastError into the inherited error
 * field. Each probe then reads through it. If construction throws, the exception message becomes
 * LastError, _repeater stays null, and every probe returns false.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Singleton for the current session that exposes compression and flow-control settings. It
    /// derives from Obrotro_Provider, not VirtualChannel, so it has no channel probes.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_BranchRepeater", Singleton = true)] // Instance Class
    internal class Obrotro_BranchRepeater : Obrotro_Provider
    {

        #region Fields

        /// <summary>
        /// Built once per instance by the bind constructor. It is null only when that constructor
        /// threw before or during its creation.
        /// </summary>
        private BranchRepeater _repeater;

        #endregion

        #region Reflection Constructors

        [ManagementBind] // Singleton
        public Obrotro_BranchRepeater()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The session identifier is set first because the BranchRepeater constructor takes
                // it, and the inherited SessionID and SessionKey probes read it as well.
                _sessionIdentifier = Sessions.Instance.CurrentSessionIdentifier;
                _repeater = new BranchRepeater(_sessionIdentifier);
                _lastError = _repeater.LastError;
            }
            catch (Exception exn)
            {
                // Any failure above leaves the fields that were not yet assigned at their
                // defaults. The exception message then replaces whatever LastError held.
                _lastError = exn.Message;
                trace.Except(exn);
            }
            trace.Exit();
        }

        #endregion

        #region Read-Only Probes

        [ManagementProbe]
        public bool Component_CompressionDisabled
        {
            get
            {
                // Each component probe checks both links of the chain, so a missing Component also
                // reports false rather than throwing.
                if (_repeater != null &&
                    _repeater.Component != null)
                {
                    return _repeater.Component.CompressionDisabled;
                }
                return false;
            }
        }

        [ManagementProbe]
        public bool Component_PrinterCompressionDisabled
        {
            get
            {
                if (_repeater != null &&
                    _repeater.Component != null)
                {
                    return _repeater.Component.PrinterCompressionDisabled;
                }
                return false;
            }
        }

        [ManagementProbe]
        public bool Component_WanScalerFlowControlEnabled
        {
            get
            {
                if (_repeater != null &&
                    _repeater.Component != null)
                {
                    return _repeater.Component.WanScalerFlowControlEnabled;
                }
                return false;
            }
        }

        [ManagementProbe]
        public bool Settings_WanScalerPresent
        {
            get
            {
                // Reads from Settings rather than Component, so it needs its own null check on
                // that object.
                if (_repeater != null &&
                    _repeater.Settings != null)
                {
                    return _repeater.Settings.WANScalersPresent;
                }
                return false;
            }
        }

        #endregion
    }
}
