using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Represents an object for controlling proxy instance.
    /// </summary>
    public class RpcProxy
    {
        /// <summary>
        /// Gets the type of the contract.
        /// </summary>
        /// <value>
        /// The type of the contract.
        /// </value>
        public Type ContractType { get { return m_contractType; } }

        /// <summary>
        /// Gets the interceptor type.
        /// </summary>
        /// <value>
        /// The interceptor type.
        /// </value>
        public Type InterceptorType
        {
            get
            {
                return m_interceptorType;
            }
            internal set
            {
                if (value == null) throw new ArgumentNullException("value");
                // The interceptor has to be usable where the contract is expected, because the
                // factory casts the constructed instance to the contract type.
                if (m_contractType.IsAssignableFrom(value) == false)
                    throw new ArgumentException("The specified interceptor instance must implement TContract", "value");

                m_interceptorType = value;
            }
        }

        private readonly Type m_contractType;
        private Type m_interceptorType;
        internal string m_serviceId;


        /// <summary>
        /// Builds an interceptor class deriving from baseClass that forwards contract calls through
        /// interceptorMethodName, and returns an RpcProxy bound to it. The RpcProxy settings are
        /// copied only when supplied, so omitted ones stay unset and fall back to the client
        /// defaults.
        /// </summary>
        public static RpcProxy Intercept(
            Type contractType, Type baseClass, Type implementationType = null, string className = null,
            string interceptorMethodName = "Forward", bool allInterfaceMethods = true, bool makeConstructorsPublic = false, // For dynamic interceptor creation on the fly.
            string serviceId = null, TimeSpan? sendTimeout = null, bool? fullMethodOverloading = null, object tag = null // RpcProxy properties.
            )
        {
            if (baseClass == null) throw new ArgumentNullException("baseClass");

            // Without an explicit implementation type, the contract interface itself is the type
            // that gets implemented.
            if (implementationType == null)
                implementationType = contractType;
            if (className == null)
                className = baseClass.Name;

            // A new class is emitted on every call, so repeated calls with the same arguments
            // produce distinct types.
            var interceptorType = InterceptionCompiler.Instance.CreateInterceptorClass(className, baseClass, contractType, implementationType, interceptorMethodName, allInterfaceMethods, makeConstructorsPublic);

            // The InterceptorType setter checks that the emitted class implements the contract,
            // and throws otherwise.
            var client = new RpcProxy(contractType) { InterceptorType = interceptorType };

            // This goes through the ServiceId setter, so a value starting with "*" is rejected
            // here as well.
            if(serviceId != null) client.ServiceId = serviceId;
            if (sendTimeout.HasValue) client.SendTimeout = sendTimeout;
            if (fullMethodOverloading.HasValue) client.FullMethodOverloading = fullMethodOverloading;
            if (tag != null) client.Tag = tag;

            return client;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcProxy"/> class.
        /// </summary>
        /// <param name="contractType">Type of the contract.</param>
        /// <exception cref="ArgumentException">Throws ArgumentException, if contractType is not a valid interface type.</exception>
        public RpcProxy(Type contractType)
        {
            if(contractType == null) throw new ArgumentNullException("contractType");
            if(contractType.IsInterface == false) throw new ArgumentException("contractType must be an interface", "contractType");

            m_contractType = contractType;
        }

        /// <summary>
        /// Gets or sets the instantiated service ID.
        /// </summary>
        /// <value>
        /// The instantiated service ID.
        /// </value>
        public string ServiceId
        {
            get
            {
                return m_serviceId;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // An ordinal check keeps the leading-character rule independent of culture. An
                // empty string is accepted.
                if (value.StartsWith("*", StringComparison.Ordinal))
                    throw new ArgumentException("ServiceId cannot start with \"*\".", "value");

                m_serviceId = value;
            }
        }

        /// <summary>
        /// Gets or sets the send timeout.
        /// </summary>
        /// <value>
        /// The send timeout.
        /// </value>
        public TimeSpan? SendTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether use full method overloading feature.
        /// </summary>
        /// <value>
        /// <c>true</c> means client does full overloading detection and call the method with same name, <c>false</c> otherwise.
        /// If the value is not set, a global value <c>FullMethodOverloading</c> of RpcClient or <c>RpcHost</c> will be used.
        /// </value>
        /// <remarks>
        /// This feature only works well with method overloading rule for services. Method with same name must have different method arguments.
        /// e.g. <c>abstract int Add(int x, y);</c> and <c>abstract int Add(int x, int y, params int[] z);</c> are conflict,
        /// because each set of 2 int point to the same method at runtime.
        /// If the client calls the second Add with 3 int argument x = 1, y = 2, z = 3, Service can't known whether to invoke the first Add, or the second Add.
        /// In this way the method overloading detection would fail.
        /// </remarks>
        public bool? FullMethodOverloading { get; set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        public object Tag { get; set; }
    }

    /// <summary>
    /// Wraps each transparent or dynamic proxy in an instance of the interceptor type. Caching per
    /// connection is still handled by the base GetProxy, which calls these overrides.
    /// </summary>
    internal class RpcInterceptorProxyFactory<TContract> : RpcProxyFactory<TContract>  where TContract : class
    {
        private readonly RpcProxy m_rpcProxy;
        private readonly Func<RpcProxy, TContract, RpcConnection, TContract> m_interceptorInstanceFactory;


        public RpcInterceptorProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy)
            : base(owner, serviceIndex, rpcProxy)
        {
            m_rpcProxy = rpcProxy;
            // The constructor delegate is compiled once per factory, so a missing constructor
            // fails when the factory is built, not on the first call.
            m_interceptorInstanceFactory = CompileInterceptorInstanceFactory(rpcProxy.InterceptorType);
        }

        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            return m_interceptorInstanceFactory.Invoke(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout), rpcConnection);
        }

        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading)
        {
            return m_interceptorInstanceFactory.Invoke(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout, fullMethodOverloading), rpcConnection);
        }

        public override object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            dynamic proxy = base.CreateDynamicProxy(rpcConnection, sendTimeout);
            // The dynamic proxy is cast to TContract before it is passed to the interceptor, so
            // the interceptor always receives a typed implementation.
            return m_interceptorInstanceFactory.Invoke(m_rpcProxy, (TContract)proxy, rpcConnection);
        }


        private static Func<RpcProxy, TContract, RpcConnection, TContract> CompileInterceptorInstanceFactory(Type targetType)
        {
            // The method is owned by targetType with visibility checks skipped, so non-public
            // interceptor constructors can still be invoked.
            var method = new System.Reflection.Emit.DynamicMethod(targetType.FullName + ".CreateInstance",
                typeof(TContract), new[] { typeof(RpcProxy), typeof(TContract), typeof(RpcConnection) }, targetType, true);

            // The constructor must take exactly (RpcProxy, TContract, RpcConnection), in that
            // order, to match the three arguments loaded below.
            var constructor = targetType.GetConstructor(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, new[] { typeof(RpcProxy), typeof(TContract), typeof(RpcConnection) }, null);

            if (constructor == null)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    "Class: \"{0}\" should have the following constructor: {1}(RpcProxy rpcProxy, {2} implementation, RpcConnection rpcConnection)",
                    targetType.FullName, targetType.Name, typeof(TContract).Name));

            var il = method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
            il.Emit(System.Reflection.Emit.OpCodes.Newobj, constructor);
            // The cast is checked at runtime. It only fails if the interceptor type does not
            // implement TContract, which the InterceptorType setter already prevents.
            il.Emit(System.Reflection.Emit.OpCodes.Castclass, typeof(TContract));
            il.Emit(System.Reflection.Emit.OpCodes.Ret);

            return (Func<RpcProxy, TContract, RpcConnection, TContract>)method.CreateDelegate(
                typeof(Func<RpcProxy, TContract, RpcConnection, TContract>));
        }
    }
}
