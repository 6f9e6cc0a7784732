#region Usings
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reflection;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
using GpAccessors;
using Obrotro.HDX.WMI.Provider.Interop;
#endregion
namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Basic class for virtual channel instrumentation
    /// </summary>
    class VirtualChannel
    {

        private ServiceController _vcService;
        /// <summary>
        /// Public lock object. This class never takes it itself.
        /// </summary>
        public object SyncRoot = new object();
        /// <summary>
        /// Starts as true, and a subclass only replaces it once its policy loads successfully.
        /// </summary>
        protected bool _enabled = true;
        public __Policy Policy = new __Policy();
        public __Component Component = new __Component();

        /// <summary>
        /// Gets service status of the vc service for service based vc only
        /// </summary>
        public ServiceControllerStatus ServiceStatus{ get; private set; }
        #region Virtual interface
        /// <summary>
        /// VC type-specific active determination
        /// </summary>
        public virtual VirtualChannelActivity? Active
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// logic that determines if the component is on by looking at all different sources of
        /// existence of the VC (i.e ICA config registry, VC instances* ). This code needs to run in the 
        /// context of the right session, so we should not run it on the server side.
        /// </summary>
        public virtual bool Present
        {
            get
            {
                // Component is a public field and can be set to null from outside.
                if (Component == null)
                {
                    return false;
                }
                return Component.Present;
            }
        }
        /// <summary>
        /// logic that determines if the vc if enabled, by looking at all the different group policy
        /// settings from user and computer. assumption here is that the actual policy functionality
        /// already applied.
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        private String lastError;
        /// <summary>
        /// Last error message with time-stamp
        /// </summary>
        public virtual String LastError 
        {
            get
            {
                return lastError;
            }
            set
            {
                // Every assignment is also written to the trace, so setting LastError both records
                // and logs the failure.
                FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                lastError = value;
                Tracer.Log(lastError);
                Tracer.Exit();
            }
        }
        #endregion      
        #region protected functions
        /// <summary>
        /// Init of a vc with no service behind it
        /// </summary>
        protected void Init(string virtualChannelName, string vcInternalName, UInt32 sessionId)
        {
            Init(virtualChannelName, vcInternalName, null, sessionId);
        }

        /// <summary>
        /// Reads the service status, the policy and the component state of the vc
        /// </summary>
        /// <param name="virtualChannelName">Display name</param>
        /// <param name="vcInternalName">Internal name</param>
        /// <param name="serviceName">Name of the service behind the vc, if any</param>
        /// <param name="sessionID">Session Id the vc is on</param>
        protected void Init(string virtualChannelName, string vcInternalName, string serviceName, UInt32 sessionID)
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The log uses the first non-null name.
                if (virtualChannelName != null)
                {
                    Tracer.Log("Initializing " + virtualChannelName + " virtual channel.");
                }
                else if (vcInternalName != null)
                {
                    Tracer.Log("Initializing " + vcInternalName + " virtual channel.");
                }
                else if (serviceName != null)
                {
                    Tracer.Log("Initializing " + serviceName + " virtual channel.");
                }
                else
                {
                    Tracer.Log("Initializing [UNKNOWN] virtual channel");
                }
                // Only service-based channels get a status. Otherwise ServiceStatus keeps its
                // default value.
                if (serviceName != null)
                {
                    _vcService = new ServiceController(serviceName);
                    ServiceStatus = _vcService.Status;
                }
            }
            catch (Exception ex)
            {
                this.LastError = "Fail to initialize virtual channel " + virtualChannelName + ": " + ex.Message;
                Tracer.Except(ex);
            }
            // Policy and component loads run even if the service lookup failed. Each failure
            // replaces LastError.
            try
            {
                Policy.Load(vcInternalName);
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Tracer.Except(ex);
            }
            try
            {
                Component.Load(sessionID, vcInternalName);
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Tracer.Except(ex);
            }
            Tracer.Exit();
        }
        #endregion
        #region embedded classes
        internal class __Policy
        {
            public VirtualChannelPriority Priority { get; private set; }

            #region Constructors
            public __Policy()
            {
                // by default, assume invalid priority
                Priority = VirtualChannelPriority.Invalid;
            }
            #endregion
            /// <summary>
            /// Sets the policy based on vc name
            /// </summary>
            /// <param name="vcInternalName">Internal name</param>
            public void Load(string vcInternalName)
            {
                // Default applies when no entry matches. Invalid is kept only if Load is never
                // called or throws before this line.
                Priority = VirtualChannelPriority.Default;
                WDSettingsAccessors gp = new WDSettingsAccessors(_constants.COMPUTERLOCK, _constants.COMPUTERCACHE);
                foreach (string vcPriority in gp.VirtualChannelPriority)
                {
                    // Entries take the form "name,priority", for example "CTXGUSB,2". The first
                    // exact match wins. A non-numeric priority makes int.Parse throw, and Init
                    // records that.
                    string[] parameters = vcPriority.Split(new char[] { ',' });
                    if ((parameters.Length == 2) && (parameters[0] == vcInternalName))
                    {
                        Priority = (VirtualChannelPriority)int.Parse(parameters[1]);
                        // do not need to look any further
                        return;
                    }
                }
            }
        }
        internal class __Component
        {

            public VirtualChannelPriority ActualPriority { get; private set; }

            public bool Present { get; private set; }
            #region Constructors
            public __Component()
            {
                // Invalid and not present until Load succeeds.
                ActualPriority = VirtualChannelPriority.Invalid;
                Present = false;
            }
            #endregion
            #region Types
            /// <summary>
            /// Describes the VC_PRIORITY_STRUCT type
            /// </summary>
            [StructLayout(LayoutKind.Sequential), ComVisible(false)]
            private class VC_PRIORITY_STRUCT
            {
                public Int32 reserved;

                /// <summary>
                /// Eight UTF-16 units, including the terminator, so a name can be at most seven
                /// characters long.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U2)]
                public Int16[] vcName = new short[8];
                public Int32 priority;
            }
            #endregion
            #region private members

            /// <summary>
            /// Returns the IOCTL_ICA_STACK_QUERY_VC_PRIORITY IOCTL
            /// </summary>
            /// <returns>IOCTL_ICA_STACK_QUERY_VC_PRIORITY IOCTL</returns>
            private UInt32 IOCTL_ICA_STACK_QUERY_VC_PRIORITY() { return Ioctl._ICA_CTL_PRIVATE_CODE(23, 3); }

            /// <summary>
            /// Returns the IOCTL_ICA_VIRTUAL_BOUND IOCTL
            /// </summary>
            /// <returns>IOCTL_ICA_VIRTUAL_BOUND IOCTL</returns>
            private UInt32 IOCTL_ICA_VIRTUAL_BOUND() { return Ioctl._ICA_CTL_CODE(94, 3); }

            public void Load(uint sessionId, string vcName)
            {
                // Stays -1 when no file handle is obtained, so ActualPriority becomes
                // (VirtualChannelPriority)(-1).
                Int32 priority = -1;

                Boolean deviceIoControlResult = false;
                IntPtr vcHandle = IntPtr.Zero; // Virtual Channel Handle
                IntPtr vcFileHandle = IntPtr.Zero; // File Handle, xa6.5 only

                IntPtr pInStruct = IntPtr.Zero;
                IntPtr pOutStruct = IntPtr.Zero;

                // Open a handle on a Virtual Channel
                if (Sessions.Instance.CurrentSessionType == SessionType.xd)
                {
                    vcHandle = Interop.PicaWsApi.PICAOpenVirtualChannel(vcName);
                }
                else if (Sessions.Instance.CurrentSessionType == SessionType.xa)
                {
                    vcHandle = IcaWsAPI.CtxWSVirtualChannelOpen(IntPtr.Zero, sessionId, vcName);
                }
                
                if (vcHandle == IntPtr.Zero)
                {
                    // Win32Exception() picks up the last Win32 error from the failed open.
                    Win32Exception ex = new Win32Exception();
                    throw new Exception(string.Format("Fail to open virtual channel: {0}", ex.Message));
                }
                try
                {
                    //
                    // Get File Handle from the virtual channel
                    //
                    if (Sessions.Instance.CurrentSessionType == SessionType.xd)
                    {
                        // On xd the channel handle is itself the device handle. On xa it must be
                        // fetched separately.
                        vcFileHandle = vcHandle;
                    }
                    else if (Sessions.Instance.CurrentSessionType == SessionType.xa)
                    {
                        vcFileHandle = IcaWsAPI.CtxWSGetFileHandleFromChannel(vcHandle);
                    }

                    // A zero file handle skips both IOCTLs, so Present ends up false without an
                    // exception.
                    if (vcFileHandle != IntPtr.Zero)
                    {
                        //
                        // Binding the virtual channel
                        //
                        UInt32 ioControlCode = IOCTL_ICA_VIRTUAL_BOUND();
                        UInt32 BytesReturned = 0;
                        // The channel must be bound before its priority can be queried.
                        deviceIoControlResult = Kernel32.DeviceIoControl(vcFileHandle, ioControlCode, IntPtr.Zero, 0, IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero);
                        if (!deviceIoControlResult)
                        {
                            throw new Exception(vcName + " virtual bound failed: " + Marshal.GetLastWin32Error());
                        }

                        //
                        // Query priority of the virtual channel
                        //
                        VC_PRIORITY_STRUCT vcPriorityStruct = new VC_PRIORITY_STRUCT();
                        // Make sure it is 0
                        vcPriorityStruct.reserved = 0;
                        if (vcName != null)
                        {
                            // A name longer than seven characters overruns the eight-element array
                            // and throws IndexOutOfRangeException.
                            for (int i = 0; i < vcName.Length; ++i)
                            {
                                vcPriorityStruct.vcName[i] = (Int16)vcName[i];
                            }
                            vcPriorityStruct.vcName[vcName.Length] = 0; // NULL string terminated
                        }

                        // Calculate the size of the structure
                        Int32 structSize = Marshal.SizeOf(vcPriorityStruct);
                        // setup the buffer sizes
                        UInt32 bufferInSize = (UInt32)structSize;
                        UInt32 bufferOutSize = (UInt32)structSize;

                        // do the same for the IOCTL....
                        ioControlCode = IOCTL_ICA_STACK_QUERY_VC_PRIORITY();
                        BytesReturned = 0;

                        // Allocate the buffer structure and copy the new data in
                        pInStruct = Marshal.AllocHGlobal(structSize);

                        // Allocate the buffer to recieve the data
                        pOutStruct = Marshal.AllocHGlobal(structSize);
                        // fDeleteOld is false because the new buffer holds no old structure to
                        // release.
                        Marshal.StructureToPtr(vcPriorityStruct, pInStruct, false);

                        // Try the IOCTL
                        deviceIoControlResult = Kernel32.DeviceIoControl(vcFileHandle, ioControlCode, pInStruct, bufferInSize, pOutStruct, bufferOutSize, ref BytesReturned, IntPtr.Zero);
                        if (!deviceIoControlResult)
                        {
                            throw new Exception("Query VC Priority failed: " + Marshal.GetLastWin32Error());
                        }

                        // Overwrites vcPriorityStruct in place. Only priority is used.
                        Marshal.PtrToStructure(pOutStruct, vcPriorityStruct);

                        priority = vcPriorityStruct.priority;
                    }
                }
                finally
                {
                    //
                    // Release resources
                    //
                    if (pInStruct != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pInStruct);
                    }
                    if (pOutStruct != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pOutStruct);
                    }
                    if (vcHandle != IntPtr.Zero)
                    {
                        if (Sessions.Instance.CurrentSessionType == SessionType.xd)
                        {
                            Kernel32.CloseHandle(vcHandle);
                        }
                        else if (Sessions.Instance.CurrentSessionType == SessionType.xa)
                        {
                            IcaWsAPI.CtxWSVirtualChannelClose(vcHandle);
                        }
                    }
                }

                ActualPriority = (VirtualChannelPriority)priority;
                // True only if both IOCTLs succeeded. If either throws, these assignments are
                // never reached.
                Present = deviceIoControlResult;
            }
            #endregion
        }
        #endregion
    }
}
