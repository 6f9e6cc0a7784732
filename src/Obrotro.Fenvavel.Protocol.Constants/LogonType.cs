namespace Obrotro.Fenvavel.Protocol.Constants
{
    /// <summary>The logon type that the controller's worker settings name (by its name; no value is named in the tree).</summary>
    public enum LogonType
    {
    }
}
