/*
 * Checks that a config upgrade merges an old config into a new template. Old appSettings values
 * win over the template's (X becomes 1), keys only in the template stay (New), and keys only in
 * the old config are added at the end (Log). A service endpoint in both configs takes the old
 * address (port 8080), while an endpoint only in the template keeps its own.
 */
using System.Xml.Linq;
using Obrotro.Fma.Sdk.Utilities.Config;
using Xunit;

namespace Obrotro.Tests.FmaSdkUtilities
{
    public class ConfigUpgradeTests
    {
        [Fact]
        public void UpgradeKeepsOldSettingsAndEndpointAddressesInTheNewTemplate()
        {
            var old = XDocument.Parse("<configuration><appSettings><add key='Log' value='a.log'/><add key='X' value='1'/></appSettings>"
                + "<system.serviceModel><services><service name='S'><endpoint contract='I' binding='b' address='http://h:8080/S'/></service></services></system.serviceModel></configuration>");
            var template = XDocument.Parse("<configuration><appSettings><add key='X' value='2'/><add key='New' value='n'/></appSettings>"
                + "<system.serviceModel><services><service name='S'><endpoint contract='I' binding='b' address='http://h:80/S'/>"
                + "<endpoint contract='J' binding='b' address='http://h:80/J'/></service></services></system.serviceModel></configuration>");

            // The two true flags are the options under which both settings and endpoint addresses
            // are carried over, as the assertions show.
            var result = ConfigUpgrade.Upgrade(old, template, true, true);

            Assert.Equal("<appSettings><add key=\"X\" value=\"1\" /><add key=\"New\" value=\"n\" /><add key=\"Log\" value=\"a.log\" /></appSettings>",
                result.Element("appSettings").ToString(SaveOptions.DisableFormatting));
            Assert.Equal(new[] { "http://h:8080/S", "http://h:80/J" },
                System.Linq.Enumerable.Select(result.Descendants("endpoint"), e => (string)e.Attribute("address")));
        }
    }
}
