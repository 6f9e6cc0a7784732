// Stand-in for COM's session moniker ("Session:N!clsid:{...}"), which Mono's Marshal.BindToMoniker does not bind
// (it throws NotImplementedException). Compiled into Obrotro.Dmc.Vda.Command.Implementation (012) in place of
// mscorlib's Marshal; its other members are mscorlib's own. The moniker binds, as on Windows, to the class factory
// of the per-session COM server (019's SessionObject): here that server runs in this process, in the one session
// this host has, the session of this process (Mono reports 0); another session has no server (MK_E_UNAVAILABLE).
// The factory hands out the server's single object as a COM IUnknown.
extern alias corlib;

namespace System.Runtime.InteropServices
{
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using Obrotro.Dmc.Vda.Com;
    using Obrotro.Dmc.Vda.Common;
    using RealMarshal = corlib::System.Runtime.InteropServices.Marshal;

    internal static class Marshal
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
        private const int MK_E_SYNTAX = unchecked((int)0x800401E4);
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        public static object BindToMoniker(string monikerName)
        {
            Match moniker = Regex.Match(monikerName, @"^Session:(\d+)!clsid:(\{[0-9A-Fa-f-]{36}\})$");
            if (!moniker.Success)
            {
                throw new COMException("Invalid moniker " + monikerName, MK_E_SYNTAX);
            }

            if (new Guid(moniker.Groups[2].Value) != typeof(SessionObject).GUID)
            {
                throw new COMException("Class not registered", REGDB_E_CLASSNOTREG);
            }

            if (uint.Parse(moniker.Groups[1].Value) != (uint)Process.GetCurrentProcess().SessionId)
            {
                throw new COMException("No session object server runs in session " + moniker.Groups[1].Value, MK_E_UNAVAILABLE);
            }

            return new SessionClassFactory();
        }

        public static int SizeOf(Type t)
        {
            return RealMarshal.SizeOf(t);
        }

        public static int SizeOf(object structure)
        {
            return RealMarshal.SizeOf(structure);
        }

        public static object PtrToStructure(IntPtr ptr, Type structureType)
        {
            return RealMarshal.PtrToStructure(ptr, structureType);
        }

        public static int GetLastWin32Error()
        {
            return RealMarshal.GetLastWin32Error();
        }

        public static object GetObjectForIUnknown(IntPtr pUnk)
        {
            return RealMarshal.GetObjectForIUnknown(pUnk);
        }

        public static int Release(IntPtr pUnk)
        {
            return RealMarshal.Release(pUnk);
        }

        /// <summary>The session object server's class factory.</summary>
        private sealed class SessionClassFactory : IClassFactory
        {
            public int CreateInstance(IntPtr outer, ref Guid interfaceId, ref IntPtr instance)
            {
                IntPtr unknown = RealMarshal.GetIUnknownForObject(SessionObject.Instance);
                int result = RealMarshal.QueryInterface(unknown, ref interfaceId, out instance);
                RealMarshal.Release(unknown);
                return result;
            }
        }
    }
}
