namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>A security identifier (SID) in its string form.</summary>
    public interface ISecurityIdentifier
    {
        string Value { get; }
    }
}
