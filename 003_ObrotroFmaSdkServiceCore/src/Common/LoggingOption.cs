/*
 * Three logging modes. None is zero, so it is the default value.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    public enum LoggingOption {
        None = 0,

        ExtendedScope = 1,

        ExplicitDetailScoping = 2
    }
}
