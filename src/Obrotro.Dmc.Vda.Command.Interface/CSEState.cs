namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>How a client-side extension's run ended.</summary>
    public enum CSEState
    {
        Successful,
        Partial,
        Failed
    }
}
