namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>Whether a user's group policy data is whole.</summary>
    public enum GPODataState
    {
        Success,
        Partial,
        Failure
    }
}
