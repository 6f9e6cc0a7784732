namespace Obrotro.StackControlService
{
    /// <summary>The ICA stack's control COM object (CLSID 05A0A115-392E-431E-A64B-59F268B7AE49), as the agent casts it.</summary>
    public interface StackControl
    {
    }
}
