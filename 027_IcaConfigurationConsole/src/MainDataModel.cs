namespace Obrotro.Ica.Tools.IcaConfiguration
{
    /// <summary>
    /// What one run of the tool is to do, as the command line sets it. The configuration engine
    /// that carries it out is not part of this tree.
    /// </summary>
    public class MainDataModel
    {
        public ExecutionMode ExecutionMode { get; set; }

        public bool IsCommandLineExecution { get; set; }

        public ConfigurationData ConfigurationData { get; } = new ConfigurationData();

        public bool AddUsersGroupToRemoteDesktopUserGroup { get; set; }

        public bool AddAuthenticatedUsersToRemoteDesktopUserGroup { get; set; }

        public string ObrotroAdministratorAccount { get; set; }
    }
}
