using System.Collections.Generic;
using System.Reflection;

namespace Obrotro.Fma.Sdk.Dal
{
    /// <summary>
    /// Holds the two values that CreateDatabase accepts through arg.
    /// </summary>
    public class FmaSchemaCreationData
    {
        public FmaSchemaCreationData(IEnumerable<Assembly> assemblies, ICollection<string> fmaFeatures)
        {
            this.Assemblies = assemblies;
            this.FmaFeatures = fmaFeatures;
        }
        public IEnumerable<Assembly> Assemblies { get; private set; }
        public ICollection<string> FmaFeatures { get; private set; }
    }
}
