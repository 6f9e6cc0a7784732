using System;

namespace Obrotro_Authentication_HdxCredentialSelector_Sdk
{
    /// <summary>
    /// The logon methods that the host offers and the selector picks; AccessDenied is none of them.
    /// </summary>
    [Flags]
    public enum HdxLogonMethod
    {
        AccessDenied = 0,
        PasswordLogon = 1,
        HdxCertificateLogon = 2
    }
}
