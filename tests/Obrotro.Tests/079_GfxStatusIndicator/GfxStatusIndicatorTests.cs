/*
 * Drives the graphics status tray tool through reflection. It covers Main's early exit, the WMI
 * read behind the menu against the HDX provider's Thinwire enumeration class, the lossless switch
 * that reads policy and writes a per-session registry value, and the hot key parser. Call finds a
 * method of a named tool type and invokes it, on a fresh instance when the method is not static.
 */
namespace Obrotro.Tests.Part079
{
    using System;
    using System.Management.Instrumentation;
    using System.Reflection;
    using Microsoft.Win32;
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    /// <summary>
    /// The tray tool's jobs that run without a display: the start checks of Main, the WMI read behind the
    /// menu, the pixel-perfect switch and the hot key setting. The tool's classes are internal, so they are
    /// reached by reflection; Program.sessionID is the session of this test run.
    /// </summary>
    [Collection("Registry")]
    public class GfxStatusIndicatorTests
    {
        static readonly Assembly Tool = typeof(GfxStatusIndicator.GfxStatusIndicatorForm).Assembly;

        /// <summary>
        /// Runs before any test, so every call into the tool sees the test's session.
        /// </summary>
        static GfxStatusIndicatorTests()
        {
            Tool.GetType("GfxStatusIndicator.Program").GetField("sessionID").SetValue(null, PolicyValues.Session);
        }

        static object Call(string type, string method, params object[] args)
        {
            Type t = Tool.GetType("GfxStatusIndicator." + type);
            // Searches members of any visibility, static or instance, so private methods can be
            // called.
            MethodInfo m = t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            // Instances are created with nonpublic constructors allowed, and each call gets a new
            // one, so no state carries over between instance calls.
            return m.Invoke(m.IsStatic ? null : Activator.CreateInstance(t, true), args);
        }

        [Fact]
        public void OneCharacterIdExitsAtOnce()
        {
            // Main with a one-character argument must return without starting ctxgfxProcess, which
            // stays null.
            Call("Program", "Main", new object[] { new[] { "7" } });
            Assert.Null(Tool.GetType("GfxStatusIndicator.Program").GetField("ctxgfxProcess").GetValue(null));
        }

        [Fact]
        public void MenuReadsTheThinwireClassOfTheHdxProvider()
        {
            Type thinwire = typeof(Obrotro.HDX.WMI.Provider.Host.Program).Assembly
                .GetType("Obrotro.HDX.WMI.Provider.Classes.Obrotro_VirtualChannel_Thinwire_Enum");
            // Lists the test session in CtxSessions so the provider answers for it.
            using (new PolicyValues().Set(@"Software\Obrotro\Ica\Session\CtxSessions", Guid.NewGuid().ToString("B"), PolicyValues.Session.ToString()))
            {
                // Registering the provider class lets ReadWmi's query be answered; the class is
                // unregistered even if the read throws.
                InstrumentationManager.RegisterType(thinwire);
                try
                {
                    Call("WMIQuery", "ReadWmi");
                }
                finally
                {
                    InstrumentationManager.UnregisterType(thinwire);
                }
            }
            // The provider answers for the session, but no graphics driver reports its component here
            // (Component_Enabled False), so the menu is cleared; a failed query would show Unknown.
            Assert.Null(GfxStatusIndicator.GfxStatusIndicatorForm.graphicsMode);
            Assert.Null(GfxStatusIndicator.GfxStatusIndicatorForm.videoCodecType);
        }

        [Fact]
        public void SwitchFollowsThePolicyAndWritesTheLosslessValue()
        {
            string switchKey = @"Software\Obrotro\Graphics\" + PolicyValues.Session;
            using (new PolicyValues()
                .Set(PolicyValues.User("GraphicsPolicies"), "VisualQuality", (int)EnumVisualQuality.AlwaysLossless)
                .Set(switchKey, "3DProLosslessSwitch", 0))
            {
                // AlwaysLossless in user policy is expected to read back as Lossless.
                Assert.Equal(EnumVisualQuality.Lossless, Call("PixelPerfectSwitch", "GetCodecMode", PolicyValues.Session));
                Call("PixelPerfectSwitch", "EnableLosslessRegistry");
                // The switch value starts at 0, so reading 1 here and 0 after EnableLossyRegistry
                // shows that both writes happened.
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(switchKey).GetValue("3DProLosslessSwitch"));
                Call("PixelPerfectSwitch", "EnableLossyRegistry");
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(switchKey).GetValue("3DProLosslessSwitch"));
            }
        }

        [Theory]
        [InlineData("A=1,C=1,K=a", "A", 3u)]
        [InlineData("S=1,W=1,K=5", "D5", 12u)]
        [InlineData("A=0,K=0x77", "F8", 0u)]
        [InlineData("A=1,K=ab", null, 1u)]
        [InlineData("A=1,K=0xZZ", null, 1u)]
        [InlineData("K=a,S", null, 0u)]
        public void HotKeySettingIsParsed(string setting, string key, uint modifiers)
        {
            // Each case gives the expected key and the value left in iHotKeyModifier. A letter
            // comes back upper-case, 5 comes back as D5 and 0x77 as F8. An unreadable key (ab,
            // 0xZZ) gives null but keeps the modifier parsed before it. A trailing part without =
            // gives null with no modifier set.
            Type t = Tool.GetType("GfxStatusIndicator.ParseHotKeys");
            object parser = Activator.CreateInstance(t, true);
            Assert.Equal(key, t.GetMethod("ProcessInputString").Invoke(parser, new object[] { setting }));
            Assert.Equal(modifiers, t.GetField("iHotKeyModifier", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(parser));
        }
    }
}
