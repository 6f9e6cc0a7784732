/*
 * A sealed LogInstance whose constructor only hands the given module to the base.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public sealed class Logger : LogInstance
    {
        public Logger(LogSourceModule cdfModule) : base(cdfModule)
        {
        }
    }    
}
