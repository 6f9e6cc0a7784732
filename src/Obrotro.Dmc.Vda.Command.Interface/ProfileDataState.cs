namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>Whether a session's profile folders could be measured.</summary>
    public enum ProfileDataState
    {
        Success,
        Failure
    }
}
