using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Provides an implementation of a generic <see cref="RpcService"/>.
    /// </summary>
    /// <typeparam name="TContract">The contract type of the service to create. This class must be an interface decorated with the <see cref="T:System.ServiceModel.ServiceContractAttribute"/></typeparam>
    /// <typeparam name="TService">The class which implements <typeparamref name="TContract"/></typeparam>
    public sealed class RpcService<TContract, TService> : RpcService where TContract : class
                                                                     where TService : class, TContract
    {
        /// <summary>
        /// Creates a new RpcService object
        /// </summary>
        public RpcService() : base(typeof(TContract), typeof(TService))
        {

        }

        /// <summary>
        /// Creates a new RpcService object with the provided service instance factory (which is called when any RPC is invoked for the service)
        /// </summary>
        /// <param name="serviceInstanceFactory">A factory that returns the service object that will be dispatched to when messages targeting this service are received</param>
        public RpcService(Func<RpcConnection, object> serviceInstanceFactory) : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }

        /// <summary>
        /// Creates a new RpcService object with the provided service instance factory (which is called when any RPC is invoked for the service)
        /// </summary>
        /// <param name="serviceInstanceFactory">A factory that returns the service object that will be dispatched to when messages targeting this service are received</param>
        public RpcService(Func<RpcConnection, object, object> serviceInstanceFactory)
            : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }

        /// <summary>
        /// Creates a new RpcService object with the provided service instance factory (which is called when any RPC is invoked for the service)
        /// </summary>
        /// <param name="serviceInstanceFactory">A factory that returns the service object that will be dispatched to when messages targeting this service are received</param>
        public RpcService(Func<RpcConnection, object, object, object> serviceInstanceFactory)
            : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }
    }

    /// <summary>
    /// Provides an implementation of a generic <see cref="RpcService"/>.
    /// </summary>
    /// <typeparam name="TContract">The contract type of the service to create. This class must be an interface decorated with the <see cref="T:System.ServiceModel.ServiceContractAttribute"/></typeparam>
    public sealed class RpcService<TContract> : RpcService where TContract : class
    {
        /// <summary>
        /// Creates a new RpcService object whose target is shared from another service
        /// </summary>
        /// <param name="shareTargetFrom">The service to share the target from</param>
        public RpcService(string shareTargetFrom) : base(typeof(TContract), false)
        {
            // A null name would leave the shared target unresolved, so it is rejected up front.
            if (shareTargetFrom == null)
            {
                throw new ArgumentNullException("shareTargetFrom");
            }

            // No instance or factory is stored, so GetTarget returns null until m_serviceInstance
            // is filled in from the named service.
            m_shareTargetFrom = shareTargetFrom;
        }

        /// <summary>
        /// Creates a new RpcService object with the provided service instance
        /// </summary>
        public RpcService(TContract serviceInstance)
            : base(typeof(TContract), false)
        {
            if (serviceInstance == null)
            {
                throw new ArgumentNullException("serviceInstance");
            }
            // set serviceType to be the concrete type of the target.
            ServiceType = serviceInstance.GetType();
            // One instance is returned for every connection, and the constructor passes false so
            // the shared instance is not disposed per call.
            m_serviceInstance = serviceInstance;
        }

        public string ShareTargetFrom { get { return m_shareTargetFrom; } }

        /// <summary>
        /// Ignores the connection and accept data because the target is a single fixed instance.
        /// </summary>
        internal override object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag)
        {
            return m_serviceInstance;
        }
    }

    /// <summary>
    /// Provides an implementation of a generic <see cref="RpcService"/>.
    /// </summary>
    public class RpcService
    {
        private readonly Type m_contractType;
        private Type m_serviceType;
        internal string m_serviceId;
        internal int m_serviceIndex;
        internal Func<RpcConnection, object, object, object> m_serviceInstanceFactory;
        internal object m_serviceInstance;
        internal Dictionary<string, OperationInvoker> m_operationInvokers;
        private bool m_disposeTarget;
        internal string m_shareTargetFrom;
        internal RpcService m_sharedTargetService;

        /// <summary>
        /// Builds a service whose type is a generated interceptor class deriving from baseClass,
        /// with calls routed to interceptorMethodName.
        /// </summary>
        public static RpcService Intercept(Type contractType, Type baseClass, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (contractType == null)
            {
                throw new ArgumentNullException("contractType");
            }
            if (baseClass == null)
            {
                throw new ArgumentNullException("baseClass");
            }
            // If no implementation type is given, the contract interface itself is used.
            if (implementationType == null)
            {
                implementationType = contractType;
            }
            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }
            if (className == null)
            {
                // The name comes from a name-based GUID over every input, so identical arguments
                // give the same class name every time. className is always null at this point, so
                // it adds nothing to the hash input.
                className = "Service_" + contractType.Name + "_" + Rfc4122.GenerateGuidFromName(contractType.AssemblyQualifiedName + ":"
                    + baseClass.AssemblyQualifiedName + ":" + serviceId + ":" + implementationType.AssemblyQualifiedName + ":"
                    + className + ":" + interceptorMethodName + ":" + allInterfaceMethods.ToString()).ToString().Replace('-', '_');
            }

            // The generated type must still implement contractType, or the ServiceType setter
            // throws.
            var serviceType = InterceptionCompiler.Instance.CreateInterceptorClass(className, baseClass, contractType, implementationType, interceptorMethodName, allInterfaceMethods, false);

            // The object initializer runs before any binding, so the ServiceId read-only check
            // passes here.
            return new RpcService(contractType, serviceType) { ServiceId = serviceId, };
        }

        public RpcService(Type contractType, Type serviceType) : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            ServiceType = serviceType;
            // The factory is compiled once here, so a type with no usable constructor fails at
            // registration, not on the first call.
            m_serviceInstanceFactory = CompileServiceInstanceFactory(m_serviceType);
        }

        public RpcService(Type contractType, Type serviceType, Func<RpcConnection, object> serviceInstanceFactory) : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (serviceInstanceFactory == null)
            {
                throw new ArgumentNullException("serviceInstanceFactory");
            }
            ServiceType = serviceType;
            // Adapts the one-argument factory to the three-argument shape used by GetTarget, so
            // accept data and tag are dropped.
            m_serviceInstanceFactory = ((RpcConnection connction, object acceptData, object acceptTag) =>
            {
                return serviceInstanceFactory(connction); //We can ignore accept data
            });
        }

        public RpcService(Type contractType, Type serviceType, Func<RpcConnection, object, object> serviceInstanceFactory)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (serviceInstanceFactory == null)
            {
                throw new ArgumentNullException("serviceInstanceFactory");
            }
            ServiceType = serviceType;
            m_serviceInstanceFactory = ((RpcConnection connction, object acceptData, object acceptTag) =>
            {
                return serviceInstanceFactory(connction, acceptData); //We can ignore accept tag
            });
        }

        public RpcService(Type contractType, Type serviceType, Func<RpcConnection, object, object, object> serviceInstanceFactory)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (serviceInstanceFactory == null)
            {
                throw new ArgumentNullException("serviceInstanceFactory");
            }
            ServiceType = serviceType;
            m_serviceInstanceFactory = serviceInstanceFactory;
        }

        /// <summary>
        /// Every public path comes through here, so the contract is always a non-null interface and
        /// ServiceId defaults to its simple name.
        /// </summary>
        internal RpcService(Type contractType, bool disposeTarget = true)
        {
            if (contractType == null)
            {
                throw new ArgumentNullException("contractType");
            }
            if (!contractType.IsInterface)
            {
                throw new ArgumentException("contractType must be an interface", "contractType");
            }
            m_contractType = contractType;
            m_serviceId = contractType.Name;
            m_disposeTarget = disposeTarget;
        }

        private RpcService()
        {
        }

        public Type ContractType { get { return m_contractType; } }

        public Type ServiceType
        {
            get { return m_serviceType; }
            internal set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // The service type must implement the contract, or dispatching to it would fail.
                if (!m_contractType.IsAssignableFrom(value))
                {
                    throw new ArgumentException("The specified service instance must implement TContract", "value");
                }
                m_serviceType = value;
            }
        }

        public string ServiceId
        {
            get
            {
                return m_serviceId;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // Ids starting with "*" are rejected.
                if (value.StartsWith("*", StringComparison.Ordinal))
                {
                    throw new ArgumentException("ServiceId cannot start with \"*\".", "value");
                }

                // Validation runs before the read-only check, so bad values report argument errors
                // even after binding.
                ThrowIfReadOnly();
                m_serviceId = value;
            }
        }

        public bool DisposeTarget
        {
            get { return m_disposeTarget; }
            set
            {
                ThrowIfReadOnly();
                m_disposeTarget = value;
            }
        }

        /// <summary>
        /// Tag has no read-only check and can change after binding.
        /// </summary>
        public object Tag { get; set; }

        internal virtual object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag)
        {
            return m_serviceInstanceFactory(rpcConnection, acceptData, acceptTag);
        }

        private static Func<RpcConnection, object, object, object> CompileServiceInstanceFactory(Type targetType)
        {
            // skipVisibility and owning the method by targetType let the emitted code call
            // non-public constructors.
            var dynamicMethod = new DynamicMethod(
                targetType.FullName + ".CreateInstance", //name
                typeof(object), //returnType
                new[] { typeof(RpcConnection), typeof(object), typeof(object) }, //parameterTypes
                targetType, //owner
                true //skipVisibility
                );
            var il = dynamicMethod.GetILGenerator();

            // Constructors are tried in order (connection, data, tag), then (connection), then
            // parameterless. The first match decides which arguments are loaded, so the pushed
            // arguments must match its parameter list.
            var serviceConstructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(RpcConnection), typeof(object), typeof(object) }, null);
            if (serviceConstructor != null)
            {
                il.Emit(OpCodes.Ldarg_0); //connection
                il.Emit(OpCodes.Ldarg_1); //accept data
                il.Emit(OpCodes.Ldarg_2); //accept tag
            }
            else
            {
                serviceConstructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(RpcConnection) }, null);
                if (serviceConstructor != null)
                {
                    il.Emit(OpCodes.Ldarg_0); //connection
                }
                else
                {
                    serviceConstructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new Type[] { }, null);
                    if (serviceConstructor == null)
                    {
                        // The message leaves out the three-argument constructor, which is also
                        // accepted.
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: \"{0}\" should have either a default constructor or a constructor taking an RPC Connection as parameter", targetType.FullName));
                    }
                }
            }

            // Newobj takes the pushed arguments and the one return value is the new instance. No
            // cast is needed since reference types are already object.
            il.Emit(OpCodes.Newobj, serviceConstructor);
            il.Emit(OpCodes.Ret);

            return (Func<RpcConnection, object, object, object>)dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, object, object, object>));
        }

        private void ThrowIfReadOnly()
        {
            // Invokers exist only once the service is bound, so their presence marks it as frozen.
            if (m_operationInvokers != null)
            {
                throw new InvalidOperationException("This RpcService object is has already been bound");
            }
        }
    }
}
