/*
 * Describes one virtual channel for one session. The constructor runs the base Init with a display
 * name and the CTXLFP channel name, and only when the base reports the channel Present does it
 * fill Component from graphics shared memory and a GPU vendor lookup. Failures in either step are
 * stored in LastError and traced instead of being thrown, so callers check IsValid or Active
 * rather than catching.
 */
using Obrotro.GroupPolicy.GpfxObjects;
using System.Collections.Generic;
using System;
using Obrotro.Utils.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class Framehawk : VirtualChannel
    {
        /// <summary>
        /// Holds the component data read by Load. Every metric property falls back to false, 0 or
        /// null while no shared-memory data is held.
        /// </summary>
        internal class _Component
        {
            private FramehawkSessionInfo _data;

            public _Component()
            {
                IsValid = false;
            }

            /// <summary>
            /// Becomes true once Attach succeeds and GetData returns without throwing. GetData may
            /// still return null, in which case the metrics keep their defaults.
            /// </summary>
            public bool IsValid { get; private set; }
            public bool Connected { get { return _data == null ? false : _data.Connected; } }
            public bool Enabled { get { return _data == null ? false : _data.Enabled; } }
            public uint Fps { get { return _data == null ? 0 : _data.Fps; } }
            public List<GfxCommonSessionMonitorInfo> Monitors { get { return _data == null ? null : _data.Monitors; } }
            public string GPUs {get; private set; }
            public int Loss { get { return _data == null ? 0 : _data.Loss; } }
            public int Bandwidth { get { return _data == null ? 0 : _data.Bandwidth; } }
            public int Latency { get { return _data == null ? 0 : _data.Latency; } }

            public void Load(uint sessionId, string vcName)
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
                FramehawkSharedMemory mem = new FramehawkSharedMemory();
                try
                {
                // The Detach in finally runs whether or not Attach succeeded; it does nothing when
                // no handle was opened.
                if (mem.Attach(sessionId))
                {
                        _data = mem.GetData();
                        IsValid = true;
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
                finally
                {
                    mem.Detach();
                }

                // The GPU lookup runs even when the shared memory could not be read, so GPUs is
                // set whenever Load returns normally.
                GPUs = GfxCommonRegistry.GetGPUs(sessionId);
                
                trace.Exit();
            }
        }
        internal class _Policy
        {
            public void Load(uint sessionID )
            {
                var FramehawkParams = new GraphicsAccessors((int)sessionID);
            }
        }
        public _Component Component = new _Component();
        public _Policy Policy = new _Policy();

        public Framehawk(SessionIdentifier sessionIdentifier)
        {
             FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // A null session ID is passed on as 0, here and to Component.Load below.
                Init("Framehawk", "CTXLFP", sessionId: sessionIdentifier.ID ?? 0);
            }
            catch (Exception ex)
            {
                 LastError = ex.Message;
                trace.Except(ex);
            }

            if (Present)
            {
                try
                {
                    Component.Load(sessionIdentifier.ID ?? 0, vcName: "CTXLFP");
                }
                catch (Exception ex)
                {
                    LastError = "Failed to load component data from Framehawk: " + ex.Message;
                    trace.Except(ex);
                }

            }
            trace.Exit();
        }
        /// <summary>
        /// Unknown until Component holds valid data; after that it reports the shared-memory
        /// Started flag as Active or Inactive.
        /// </summary>
        public override VirtualChannelActivity? Active
        {
            get
            {
                if (!Component.IsValid)
                    return VirtualChannelActivity.Unknown;
                return Component.Enabled ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
            }
        }

    }
}
