namespace Obrotro.MetaInstaller
{
    using System;
    using System.Globalization;
    using System.Management.Automation.Host;

    /// <summary>
    /// The host that PowerShellSupport opens its runspace with: scripts run without a console, so it has no UI.
    /// </summary>
    internal sealed class PowerShellHost : PSHost
    {
        private readonly Guid instanceId = Guid.NewGuid();

        public override string Name => "Obrotro.MetaInstaller";

        public override Version Version => new Version(1, 0);

        public override Guid InstanceId => instanceId;

        public override PSHostUserInterface UI => null;

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        public override void SetShouldExit(int exitCode)
        {
        }

        public override void EnterNestedPrompt() => throw new NotSupportedException();

        public override void ExitNestedPrompt() => throw new NotSupportedException();

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }
    }
}
