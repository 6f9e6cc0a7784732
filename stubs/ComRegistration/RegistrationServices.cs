// Stand-in for System.Runtime.InteropServices.RegistrationServices' class-object registration, which Mono
// leaves unimplemented (RegisterTypeForComClients throws NotImplementedException); there is no COM here to
// activate a LocalServer. Compiled into 085, where it takes the place of mscorlib's class. It keeps the
// registered classes of this process and hands out their registration cookies.
using System.Collections.Generic;

namespace System.Runtime.InteropServices
{
    internal class RegistrationServices
    {
        private static readonly Dictionary<int, Type> Registered = new Dictionary<int, Type>();
        private static int _lastCookie;

        public int RegisterTypeForComClients(Type type, RegistrationClassContext classContext, RegistrationConnectionType flags)
        {
            lock (Registered)
            {
                Registered[++_lastCookie] = type;
                return _lastCookie;
            }
        }

        public void UnregisterTypeForComClients(int cookie)
        {
            lock (Registered)
            {
                if (!Registered.Remove(cookie))
                {
                    throw new COMException("Class not registered", unchecked((int)0x80040154));
                }
            }
        }
    }
}
