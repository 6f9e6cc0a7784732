/*
 * Flag set with power-of-two values that can be combined; for example, OmitDatabase |
 * ReturnsResults is 5.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [Flags]
    public enum NotGeneratedOptions {
        None = 0,

        OmitDatabase = 1,

        Cmdlet = 2,

        ReturnsResults = 4
    }
}
