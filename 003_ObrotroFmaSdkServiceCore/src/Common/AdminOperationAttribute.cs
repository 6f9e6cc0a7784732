/*
 * Tags a method or interface with admin-operation metadata: a name, a scope, a demand flag and
 * registration states. AllowMultiple lets several such tags sit on one target.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;
    using Obrotro.Fma.Sdk.Utilities.Service;

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true)]
    public sealed class AdminOperationAttribute : Attribute {
        public string Name { get; set; }

        public string ScopedBy { get; set; }

        public bool Demand { get; set; }

        public ServiceRegistrationStates LocalAdminStates { get; set; }
    }
}
