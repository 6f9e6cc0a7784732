namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// The SEMS service's configuration, handed to each plug-in.
    /// </summary>
    public interface ISemsRegistryAccessor
    {
    }
}
