/*
 * Method-only attribute holding one code snippet string as precondition metadata.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationPreconditionAttribute : Attribute {
        public string Snippet { get; set; }
    }
}
