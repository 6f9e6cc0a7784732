namespace Obrotro.Fma.Sdk.Dal.Probe
{
    using System;

    /// <summary>The schema of a database as the probe read it.</summary>
    public interface ISchemaInfo
    {
        Version Version { get; }
    }
}
