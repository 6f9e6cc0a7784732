/*
 * Method-only attribute holding one code snippet string as postcondition metadata.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationPostconditionAttribute : Attribute {
        public string Snippet { get; set; }
    }
}
