/*
 * Tests the CAM image-analysis example. The first test writes upgrade-code and Uninstall keys
 * under HKLM, runs Program.Run into a StringWriter and parses its XML output. It then checks the
 * capabilities, properties and products found and that no errors were reported, and removes the
 * keys in finally. The second test checks the WellKnownProduct catalogue against the
 * WellKnownProductId enum.
 */
namespace Obrotro.Tests.Part045
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using Obrotro.Cam.ImageAnalysis.DataLoaders;
    using Obrotro.Cam.ImageAnalysis.Example;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class ImageAnalysisTests
    {
        /// <summary>
        /// Both paths are relative to HKLM and end in a backslash, so a key name can be appended
        /// directly.
        /// </summary>
        const string UpgradeCodes = @"SOFTWARE\Classes\Installer\UpgradeCodes\";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The VDA is found by its upgrade code (packed, as Windows Installer keeps it), with the version of its
        /// product; the broker by its 64-bit upgrade code, with no version; StoreFront by its Uninstall key.
        /// </summary>
        [Fact]
        public void ExampleListsTheCapabilitiesAndProductsFound()
        {
            string[] keys =
            {
                UpgradeCodes + "F780AC5C27AB1A144A961E73CE5BD4E2", UpgradeCodes + "42016DCD27EB9C942BA15DC346B127B2",
                Uninstall + "{12345678-9ABC-DEF0-1234-56789ABCDEF0}", Uninstall + "{79FFED9F-5F4C-4BEC-B86E-6CD532CEC46D}"
            };
            try
            {
                // Each upgrade-code key gets one value, named by a product code.
                using (var key = Registry.LocalMachine.CreateSubKey(keys[0]))
                    key.SetValue("87654321CBA90FED21436587A9CBED0F", "");
                using (var key = Registry.LocalMachine.CreateSubKey(keys[1]))
                    key.SetValue("1111111111111111111111111111111A", "");
                // The VDA's version, 7.15.0, is read from this Uninstall entry. No Uninstall entry
                // is written for the broker's product, so its version comes out empty.
                using (var key = Registry.LocalMachine.CreateSubKey(keys[2]))
                    key.SetValue("DisplayVersion", "7.15.0");
                // StoreFront is found from its Uninstall key alone. It gives a capability and a
                // version property but no product entry.
                using (var key = Registry.LocalMachine.CreateSubKey(keys[3]))
                    key.SetValue("DisplayVersion", "3.12");

                var output = new StringWriter();
                Program.Run(output);
                var data = XElement.Parse(output.ToString());

                // Capabilities and properties are checked in the order written, while products are
                // sorted first so their order in the output does not matter.
                Assert.Equal(new[] { "RalveVanBroker", "RalveVanVda", "StoreFront" }, data.Element("Capabilities").Elements("Capability").Select(x => x.Value));
                Assert.Equal(new[] { "RalveVanVdaVersion=7.15.0", "StoreFrontVersion=3.12" },
                    data.Element("Properties").Elements("Property").Select(x => x.Element("Name").Value + "=" + x.Element("Value").Value));
                Assert.Equal(new[] { "RalveVanBroker=", "RalveVanVda=7.15.0" },
                    data.Element("Products").Elements("Product").Select(x => x.Element("Name").Value + "=" + x.Element("Version").Value).OrderBy(x => x));
                Assert.Empty(data.Element("Errors").Elements());
            }
            finally
            {
                foreach (var key in keys)
                {
                    // Passing false means a key that was never created does not throw, so cleanup
                    // still runs after an early failure.
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                    PolicyValues.Prune(key);
                }
            }
        }

        /// <summary>
        /// The resource lists each WellKnownProductId once, and the upgrade code is the one of this OS's bitness.
        /// </summary>
        [Fact]
        public void CatalogueCoversEveryProductId()
        {
            // Both name lists are sorted before comparison, so every enum name must appear exactly
            // once in the catalogue and nothing more.
            Assert.Equal(Enum.GetNames(typeof(WellKnownProductId)).OrderBy(x => x), WellKnownProduct.GetAll().Select(x => x.Id.ToString()).OrderBy(x => x));
            // The expected upgrade code depends on Environment.Is64BitOperatingSystem.
            Assert.Equal(Environment.Is64BitOperatingSystem ? "{dcd61024-be72-49c9-b21a-d53c641b722b}" : "{4c35af97-684d-4b21-8e00-14e2200bdbdc}",
                WellKnownProduct.GetById(WellKnownProductId.RalveVanBroker).UpgradeCode);
        }
    }
}
