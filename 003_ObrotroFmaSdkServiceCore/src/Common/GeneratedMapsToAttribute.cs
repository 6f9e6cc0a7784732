/*
 * Method-only attribute that carries a single Mapped string as metadata.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GeneratedMapsToAttribute : Attribute {
        public string Mapped { get; set; }
    }
}
