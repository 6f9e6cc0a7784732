namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>Which ancestor of a window GetAncestor returns.</summary>
    public enum GetAncestorOption : uint
    {
        GA_PARENT = 1,
        GA_ROOT = 2,
        GA_ROOTOWNER = 3
    }
}
