namespace Obrotro.Tests.Part085
{
    using System.ServiceModel;
    using Obrotro.Authentication.IdentityAssertion;
    using Obrotro.Authentication.UserCredentialServices;
    using Xunit;

    /// <summary>
    /// The certificate logon reference: when the FAS server refuses it, the host gets the failure, not a
    /// success with no reference.
    /// </summary>
    [Collection("Registry")]
    public class HdxCertificateLogonReferenceTests
    {
        [Fact]
        public void RefusedCookieFailsTheCall()
        {
            using (var logon = new SmartcardLogon())
            {
                var selector = new HdxCredentialSelector();
                selector.Initialize("Anot" + logon.Cookie);
                string reference;
                Assert.Throws<FaultException<FederatedAuthenticationServerFault>>(() => selector.GetHdxCertificateLogonReference(out reference));
            }
        }
    }
}
