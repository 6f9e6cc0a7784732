using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>
    /// The characters of a secret taken out of a SecureString, for the callers that need them as plain text.
    /// </summary>
    public sealed class PasswordContainer
    {
        private PasswordContainer(char[] password)
        {
            Password = password;
        }

        public char[] Password { get; private set; }

        public static PasswordContainer FromSecureString(SecureString secureString)
        {
            IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                var password = new char[secureString.Length];
                Marshal.Copy(unmanaged, password, 0, password.Length);
                return new PasswordContainer(password);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
