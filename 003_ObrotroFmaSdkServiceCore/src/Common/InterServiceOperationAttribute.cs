/*
 * Data-free marker attribute that can be placed only on methods.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InterServiceOperationAttribute : Attribute {
    }
}
