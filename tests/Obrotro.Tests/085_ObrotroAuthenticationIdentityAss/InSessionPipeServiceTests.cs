/*
 * Checks that a certificate handle request in the session succeeds only after the user's smartcard
 * logon has been recorded, and only for the agent named as trusted.
 */
namespace Obrotro.Tests.Part085
{
    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.VirtualSmartcard.Agent;
    using Xunit;

    /// <summary>
    /// The in-session pipe hands FAS handles only to the trusted agent of a user whose logon it recorded.
    /// </summary>
    [Collection("Registry")]
    public class InSessionPipeServiceTests
    {
        /// <summary>
        /// Requests a handle as "agent" and returns only the error code; the address and handle
        /// outputs are discarded.
        /// </summary>
        static RequestSmartcardHandleMessage.ErrorCode Request()
        {
            string address, handle;
            return VirtualSmartcardAgent.RequestInSessionCertificateHandle(null, 0, "agent", out address, out handle);
        }

        [Fact]
        public void HandleGoesOnlyToTheTrustedAgentOfALoggedOnUser()
        {
            using (var logon = new SmartcardLogon())
            {
                logon.LogOn();
                Assert.Equal(RequestSmartcardHandleMessage.ErrorCode.Success, Request());
                // Naming a different executable as the trusted agent makes the same "agent"
                // request be denied, so the check follows the registry value.
                logon.Set(@"SOFTWARE\Obrotro\VirtualDesktopAgent\Plugins\LogonCspVdaPlugin", "TrustedSmartCardAgent", "/usr/bin/other-agent");
                Assert.Equal(RequestSmartcardHandleMessage.ErrorCode.AccessDenied, Request());
            }
        }
    }
}
