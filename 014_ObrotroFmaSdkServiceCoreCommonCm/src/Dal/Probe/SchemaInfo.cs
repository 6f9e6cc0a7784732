namespace Obrotro.Fma.Sdk.Dal.Probe
{
    using System;
    using System.Collections.Generic;

    /// <summary>The schema features of the service's database, as its probe found them; none until then.</summary>
    public static class SchemaInfo
    {
        public static ICollection<Guid> Features { get; } = new HashSet<Guid>();
    }
}
