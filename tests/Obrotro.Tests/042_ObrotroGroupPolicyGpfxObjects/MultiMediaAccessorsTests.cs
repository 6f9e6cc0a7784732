/*
 * MultiMediaAccessors reads the MultimediaPolicies key: TeamsRedirection 0 reads as a false
 * MSTeamsRedirection, the proxy string comes back as written, and the ACL, never written, comes
 * back as a two-entry default whose second entry is empty.
 */
namespace Obrotro.Tests.Part042
{
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class MultiMediaAccessorsTests
    {
        [Fact]
        public void ReadsMultimediaPolicies()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("MultimediaPolicies"), "TeamsRedirection", 0)
                .Set(PolicyValues.User("MultimediaPolicies"), "WebBrowserRedirectionProxy", "127.0.0.1:8080"))
            {
                var settings = new MultiMediaAccessors(PolicyValues.Session);
                Assert.False(settings.MSTeamsRedirection);
                Assert.Equal("127.0.0.1:8080", settings.WebBrowserRedirectionProxy);
                Assert.Equal(new[] { "https://www.youtube.com/*", "" }, settings.WebBrowserRedirectionAcl);
            }
        }
    }
}
