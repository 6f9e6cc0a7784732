/*
 * Tests CommandLineOptions with the options a service sets up: switches that set fields through
 * callbacks, typed values, a dependency between options, and usage text.
 */
using System;
using Obrotro.Fma.Sdk.Utilities;
using Xunit;

namespace Obrotro.Tests.FmaSdkUtilities
{
    public class CommandLineOptionsTests
    {
        /// <summary>
        /// Fields set by the option callbacks. xUnit makes a new class instance for each test, so
        /// they start at default values.
        /// </summary>
        private bool help;
        private string logFile;
        private ushort sdkPort;
        private ushort svcPort;

        /// <summary>
        /// The SvcPort option names SdkPort as the option it depends on. Debug has no help text, so
        /// usage leaves it out.
        /// </summary>
        private CommandLineOptions Options()
        {
            // The options as a service's command line handler (part 004) sets them up.
            return new CommandLineOptions { UsageHeader = "Usage: svc", UsageOptionsHeader = null }
                .Add("?|Help", () => help = true, "Shows this text")
                .Add<string>("Logfile", "file", file => logFile = file, "Log to a file")
                .Add<ushort>("SdkPort", "port", port => sdkPort = port, "SDK port")
                .Add<ushort>("SvcPort", "port", port => svcPort = port, "Service port", null, "SdkPort")
                .Add("Debug", () => { });
        }

        [Fact]
        public void ParsesSwitchesTypedValuesAndReturnsTheRest()
        {
            // Each accepted syntax is used here: "/?", "-logfile" with a separate value in a
            // different case, "/SdkPort:8080" and "--SvcPort=81". "extra" matches no option and
            // comes back as the rest.
            string[] rest = Options().Parse(new[] { "/?", "-logfile", "x.log", "extra", "/SdkPort:8080", "--SvcPort=81" });

            Assert.True(help);
            Assert.Equal("x.log", logFile);
            Assert.Equal(8080, sdkPort);
            Assert.Equal(81, svcPort);
            Assert.Equal(new[] { "extra" }, rest);
        }

        /// <summary>
        /// Cases: a value that is not a number; 70000, which is above the ushort maximum of 65535;
        /// SvcPort given without SdkPort; and an unknown option.
        /// </summary>
        [Theory]
        [InlineData("/SdkPort", "notaport")]
        [InlineData("/SdkPort", "70000")]
        [InlineData("/SvcPort", "81")]
        [InlineData("/Unknown", "x")]
        public void RejectsBadValuesUnknownOptionsAndMissingDependencies(string option, string value)
        {
            Assert.Throws<ArgumentException>(() => Options().Parse(new[] { option, value }));
        }

        [Fact]
        public void UsageTextListsTheOptionsThatHaveHelp()
        {
            string usage = Options().UsageText();

            Assert.StartsWith("Usage: svc", usage);
            Assert.Contains("/? | /Help", usage);
            Assert.Contains("/SdkPort <port>", usage);
            Assert.DoesNotContain("Debug", usage);
        }
    }
}
