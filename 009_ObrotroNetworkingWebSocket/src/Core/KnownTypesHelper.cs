using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>The operations of a contract and the types that its messages carry.</summary>
    internal static class KnownTypesHelper
    {
        /// <summary>
        /// The methods of the contract and of the interfaces it inherits. In an interface marked [ServiceContract]
        /// only the [OperationContract] methods are operations (an End method of an async pair is not); in an
        /// unmarked one every method is.
        /// </summary>
        public static IEnumerable<MethodInfo> GetContractOperations(Type contractType)
        {
            return new[] { contractType }.Concat(contractType.GetInterfaces())
                .SelectMany(type => type.GetMethods().Where(method =>
                    !type.IsDefined(typeof(ServiceContractAttribute), false) || method.IsDefined(typeof(OperationContractAttribute), false)));
        }

        /// <summary>
        /// The parameter and result types of the contracts' operations (a task's result type in place of the task),
        /// the types named by their [ServiceKnownType] attributes, and the additional types.
        /// </summary>
        public static Type[] GetKnownTypes(IEnumerable<Type> contractTypes, IEnumerable<Type> additionalKnownTypes)
        {
            var knownTypes = new HashSet<Type>();
            foreach (var contractType in contractTypes ?? Enumerable.Empty<Type>())
            {
                foreach (var type in new[] { contractType }.Concat(contractType.GetInterfaces()))
                {
                    foreach (ServiceKnownTypeAttribute attribute in type.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), false))
                    {
                        if (attribute.Type != null)
                        {
                            knownTypes.Add(attribute.Type);
                        }
                    }
                }

                foreach (var operation in GetContractOperations(contractType))
                {
                    foreach (var parameter in operation.GetParameters())
                    {
                        knownTypes.Add(parameter.ParameterType);
                    }

                    var resultType = operation.ReturnType;
                    knownTypes.Add(typeof(Task).IsAssignableFrom(resultType) && resultType.IsGenericType ? resultType.GetGenericArguments()[0] : resultType);
                }
            }

            knownTypes.UnionWith(additionalKnownTypes ?? Enumerable.Empty<Type>());
            return knownTypes.Where(type => type != typeof(void) && type != typeof(object) && !type.IsByRef && !type.IsInterface
                && !typeof(Task).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)).ToArray();
        }
    }
}
