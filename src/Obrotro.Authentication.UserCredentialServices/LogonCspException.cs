using System.Runtime.InteropServices;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// A failed logon call, reported to the COM caller as E_FAIL.
    /// </summary>
    public class LogonCspException : COMException
    {
        private const int E_FAIL = unchecked((int)0x80004005);

        public enum ErrorCodes
        {
            InternalError
        }

        public LogonCspException(string message) : base(message, E_FAIL)
        {
        }

        public LogonCspException(ErrorCodes code, string message) : base(message, E_FAIL)
        {
            Code = code;
        }

        public ErrorCodes Code { get; private set; }
    }
}
