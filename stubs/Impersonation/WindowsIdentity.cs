// Stand-in for System.Security.Principal.WindowsIdentity, whose token members Mono leaves unimplemented
// (User, ImpersonationLevel, GetCurrent(bool) throw NotImplementedException). Compiled into the assemblies
// whose checks use it (025, 085, the FAS stand-in), where it takes the place of mscorlib's class. It reads
// the tokens of libimpersonation (impersonation.c): a user of this machine (/etc/passwd) and whether the
// thread impersonates. A user's SID: root is LocalSystem (S-1-5-18); any other user is S-1-22-1-<uid>,
// the SID form of a Unix user.
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Security.Principal
{
    public sealed class WindowsIdentity : IDisposable
    {
        private const int TokenImpersonationLevelClass = 9;
        private readonly IntPtr _token;

        private WindowsIdentity(IntPtr token)
        {
            _token = token;
        }

        public WindowsIdentity(string userName)
        {
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 2 && fields[0] == userName)
                {
                    _token = new IntPtr((long.Parse(fields[2]) << 2) | 1);
                    return;
                }
            }
            throw new SecurityException("The name provided is not a properly formed account name: " + userName);
        }

        public static WindowsIdentity GetCurrent()
        {
            return GetCurrent(false);
        }

        public static WindowsIdentity GetCurrent(TokenAccessLevels desiredAccess)
        {
            return GetCurrent(false);
        }

        /// <summary>
        /// The thread's token when it impersonates; else null when ifImpersonating, or the process's token.
        /// </summary>
        public static WindowsIdentity GetCurrent(bool ifImpersonating)
        {
            IntPtr token;
            if (OpenThreadToken(new IntPtr(-2), (uint)TokenAccessLevels.Query, true, out token))
            {
                return new WindowsIdentity(token);
            }
            if (ifImpersonating)
            {
                return null;
            }
            if (!OpenProcessToken(new IntPtr(-1), (uint)TokenAccessLevels.Query, out token))
            {
                throw new SecurityException("OpenProcessToken failed");
            }
            return new WindowsIdentity(token);
        }

        public IntPtr Token
        {
            get { return _token; }
        }

        private long Uid
        {
            get { return _token.ToInt64() >> 2; }
        }

        public string Name
        {
            get
            {
                foreach (string line in File.ReadAllLines("/etc/passwd"))
                {
                    string[] fields = line.Split(':');
                    if (fields.Length > 2 && fields[2] == Uid.ToString())
                    {
                        return fields[0];
                    }
                }
                return Uid.ToString();
            }
        }

        public SecurityIdentifier User
        {
            get { return Uid == 0 ? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) : new SecurityIdentifier("S-1-22-1-" + Uid); }
        }

        public bool IsSystem
        {
            get { return User.IsWellKnown(WellKnownSidType.LocalSystemSid); }
        }

        public TokenImpersonationLevel ImpersonationLevel
        {
            get
            {
                IntPtr level = Marshal.AllocCoTaskMem(4);
                try
                {
                    int length;
                    // SECURITY_IMPERSONATION_LEVEL counts from Anonymous (0); TokenImpersonationLevel from None.
                    return GetTokenInformation(_token, TokenImpersonationLevelClass, level, 4, out length)
                        ? (TokenImpersonationLevel)(Marshal.ReadInt32(level) + 1)
                        : TokenImpersonationLevel.None;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(level);
                }
            }
        }

        public void Dispose()
        {
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenThreadToken(IntPtr thread, uint desiredAccess, bool openAsSelf, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);
    }
}
