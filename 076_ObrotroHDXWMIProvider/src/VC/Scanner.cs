/*
 * Models the TWAIN scanner virtual channel for one session. The constructor calls Init with the
 * channel's names, then loads the session's graphics policy and sets the enabled flag from the
 * TWAIN redirection setting. Failures in either step go to LastError and the trace instead of
 * being thrown.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.Utils.Kernel32;
using Obrotro.Diagnostics;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class Scanner : VirtualChannel
    {
        public _Policy Policy = new _Policy();

        public Scanner(SessionIdentifier sessionIdentifier) : base()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Init("TWAIN", "CTXTWN ", null, sessionIdentifier.ID ?? 0);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                trace.Except(e);
            }

            try
            {
                Scanner._Policy _Policy = this.Policy;
                uint? id = sessionIdentifier.ID;
                _Policy.Load(id ?? 0);
                // Sets the backing field directly. If policy loading throws, the field keeps
                // whatever the base constructor or Init left there.
                _enabled = Policy.TWAINRedirectionEnable;
            }
            catch (Exception e)
            {
                LastError = "Failed to load policy data from Scanner: " + e.Message;
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// Reports Unknown whatever the policy or channel state.
        /// </summary>
        public override VirtualChannelActivity? Active
        {
            get
            {
                return VirtualChannelActivity.Unknown;
            }
        }
        internal class _Policy
        {
            public string TWAINCompressionLevel { get; set; }
            public bool TWAINRedirectionEnable { get; set; }

            public void Load(uint sessionID)
            {
                Obrotro.GroupPolicy.GpfxObjects.GraphicsAccessors accessors = new Obrotro.GroupPolicy.GpfxObjects.GraphicsAccessors((int)sessionID);

                // Stores the policy enum's ToString name, not its numeric value.
                TWAINCompressionLevel = accessors.TWAINCompressionLevel.ToString();
                TWAINRedirectionEnable = accessors.TWAINRedirectionEnable;
            }
        }

    }
}
