using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using NetFwTypeLib;
using Obrotro.Tests.Accessors;
using Xunit;

namespace Obrotro.Tests.Part077
{
    /// <summary>
    /// ConfigRemoteMgmt's Main on the machine registry (Mono's). Main runs in this process, so the
    /// registry reads see its writes; its switch flags are cleared before each run, as in a new process.
    /// Its service checks go to the service-manager stand-in, where the firewall stand-in's MpsSvc runs and
    /// WinRM is not installed. The keys and values written are removed after each test.
    /// </summary>
    [Collection("Machine registry")]
    public class ConfigRemoteMgmtTests : IDisposable
    {
        private class Rule : INetFwRule
        {
            public string Name { get; set; }
            public string Grouping { get; set; }
            public bool Enabled { get; set; }
        }

        private readonly Rule raRule = new Rule { Name = "Remote Assistance (DCOM-In)", Grouping = "@FirewallAPI.dll,-33002" };

        private const string AppId = @"HKEY_CLASSES_ROOT\AppID\{F8FD03A6-DDD9-4C1B-84EE-58159476A0D7}";
        private const string RemoteAssistance = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Remote Assistance";
        private const string Policies = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        private readonly PolicyValues keys = new PolicyValues().Keep(@"SYSTEM\CurrentControlSet\Control\Remote Assistance",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", PolicyValues.FirewallService);
        private readonly PolicyValues classes = new PolicyValues(Registry.ClassesRoot).Keep(@"AppID\{F8FD03A6-DDD9-4C1B-84EE-58159476A0D7}");

        private static int Main(params string[] args)
        {
            Type program = Assembly.Load("ConfigRemoteMgmt").GetType("ConfigRemoteMgmt.Program");
            program.GetField("actions", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
            program.GetField("UserOrGroupName", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            return (int)program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            Store.Rules.Remove(raRule);
            keys.Dispose();
            classes.Dispose();
        }

        private static CommonAce FirstAce(string permission)
        {
            return (CommonAce)new RawSecurityDescriptor((byte[])Registry.GetValue(AppId, permission, null), 0).DiscretionaryAcl[0];
        }

        [Fact]
        public void ConfigRa_SetsPoliciesGivesAdministratorsDcomRightsAndOpensTheFirewallGroup()
        {
            Store.Rules.Add(raRule);
            var system = new RawSecurityDescriptor("O:BAG:BAD:(A;;0x1f;;;SY)");
            var binary = new byte[system.BinaryLength];
            system.GetBinaryForm(binary, 0);
            Registry.SetValue(AppId, "LaunchPermission", binary);
            Registry.SetValue(AppId, "AccessPermission", binary);
            Registry.SetValue(RemoteAssistance, "fAllowToGetHelp", 0);

            Assert.Equal(0, Main("/configra"));

            Assert.True(raRule.Enabled);
            Assert.Equal(1, Registry.GetValue(RemoteAssistance, "fAllowToGetHelp", null));
            Assert.Equal(0, Registry.GetValue(RemoteAssistance, "fUseMailto", null));
            Assert.Equal("S-1-5-32-544", FirstAce("LaunchPermission").SecurityIdentifier.Value);
            Assert.Equal(21, FirstAce("LaunchPermission").AccessMask);
            Assert.Equal(5, FirstAce("AccessPermission").AccessMask);
        }

        // Each run here stops at a step that fails: the Remote Assistance DCOM AppID value is missing,
        // the WinRM service is not installed, the account can't be looked up. The token filter policy
        // that the WinRM steps raise for the run is put back.
        [Theory]
        [InlineData("/configra")]
        [InlineData("/configwinrm")]
        [InlineData("/configwinrmuser", "bob", "/all")]
        [InlineData("/removewinrmuser", "bob")]
        public void FailingStep_Returns1(params string[] args)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"AppID\{F8FD03A6-DDD9-4C1B-84EE-58159476A0D7}"))
            {
                key.DeleteValue("LaunchPermission", false);
            }
            Registry.SetValue(Policies, "LocalAccountTokenFilterPolicy", 0);

            Assert.Equal(1, Main(args));
            Assert.Equal(0, Registry.GetValue(Policies, "LocalAccountTokenFilterPolicy", null));
        }

        // The WinRM user's allow entry is added to the root SDDL after its explicit denies, in canonical order.
        [Fact]
        public void WinRMUser_AllowEntryGoesAfterTheExplicitDenies()
        {
            const string Service = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service";
            using (new PolicyValues().Set(Service, "rootSDDL", "O:BAG:BAD:P(D;;GA;;;S-1-5-21-1-2-3-1002)(A;;GA;;;BA)"))
            {
                Type utils = Assembly.Load("ConfigRemoteMgmt").GetType("ConfigRemoteMgmt.Utils");
                var sddl = (string)utils.GetMethod("GetModifiedSDDL").Invoke(null, new object[] { @"HKEY_LOCAL_MACHINE\" + Service,
                    AceFlags.None, AceQualifier.AccessAllowed, 0x10000000, new SecurityIdentifier("S-1-5-21-1-2-3-1001"), false });

                RawAcl dacl = new RawSecurityDescriptor(sddl).DiscretionaryAcl;
                Assert.Equal(new[] { "S-1-5-21-1-2-3-1002", "S-1-5-32-544", "S-1-5-21-1-2-3-1001" },
                    Enumerable.Range(0, dacl.Count).Select(i => ((CommonAce)dacl[i]).SecurityIdentifier.Value));
                Assert.Equal(AceQualifier.AccessDenied, ((CommonAce)dacl[0]).AceQualifier);
            }
        }

        [Fact]
        public void UnknownSwitch_ShowsHelpAndReturns1()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigRemoteMgmt.exe") + "\" /bogus")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                Assert.Contains("Usage: ConfigRemoteMgmt.exe", output);
                Assert.Equal(1, p.ExitCode);
            }
        }
    }
}
