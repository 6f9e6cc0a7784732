/*
 * Method or interface attribute carrying NotGeneratedOptions flags. Options stays None when it is
 * not set.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface)]
    public sealed class NotGeneratedAttribute : Attribute {
        public NotGeneratedOptions Options { get; set; }
    }
}
