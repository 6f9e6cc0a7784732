/*
 * Builds and caches, per client and service id, the delegates that send each operation of a
 * service contract over an RpcConnection, plus a factory for a generated transparent proxy class.
 * GetOrCreate first scans a snapshot of the entry array without locking, and takes the lock only
 * to rescan, clear entries whose client has been collected, and append a new entry made by the
 * Builder struct. Builder walks the contract's operations and fills two tables: a strict one keyed
 * by method key, and one for dynamic calls, which is kept only if no name clash was found.
 * Invokers are DynamicMethods whose IL calls a generic send method on the connection and returns
 * the result as object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class ProxyInvokersCache
    {
        /// <summary>
        /// Shared cache for the whole process; the public constructor still allows separate
        /// instances, each with its own entry array and lock.
        /// </summary>
        public static readonly ProxyInvokersCache Instance = new ProxyInvokersCache();

        public ProxyInvokersCache()
        {
        }

        /// <summary>
        /// Entry array that lock-free readers snapshot; it is only grown or swapped under the lock,
        /// and its slots may be null for entries being added or whose client was collected.
        /// </summary>
        private ProxyInvokersCache.CacheEntry[] m_cacheEntries = new ProxyInvokersCache.CacheEntry[0];

        /// <summary>
        /// Returns the proxy factory and, through the out parameter, the strict invoker table. When
        /// requireDlrCompatible is true, a newly built entry that failed the dynamic-call checks
        /// throws its AggregateException; an entry already in the cache is returned as it is.
        /// </summary>
        public Func<object> GetOrCreateProxyInvokers(RpcClient owner, Type contractType, string serviceId, bool requireDlrCompatible, out Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers)
        {
            ProxyInvokersCache.CacheEntry cacheEntry = this.GetOrCreate(owner, contractType, serviceId, requireDlrCompatible);
            invokers = cacheEntry.Invokers;
            return cacheEntry.TransparentProxyFactory;
        }

        /// <summary>
        /// On a cached entry that failed the dynamic-call checks, the table is null and the stored
        /// AggregateException is thrown after the out parameter is set; a new entry that fails
        /// throws inside GetOrCreate before anything is cached.
        /// </summary>
        public void GetOrCreateProxyInvokersDlr(RpcClient owner, Type contractType, string serviceId, out Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokersDlr)
        {
            ProxyInvokersCache.CacheEntry cacheEntry = this.GetOrCreate(owner, contractType, serviceId, true);
            invokersDlr = cacheEntry.InvokersDlr;
            if (cacheEntry.DlrExceptions != null)
            {
                throw cacheEntry.DlrExceptions;
            }
        }

        private ProxyInvokersCache.CacheEntry GetOrCreate(RpcClient owner, Type contractType, string serviceId, bool requireDlrCompatible)
        {
            // Reads the field once, so the scan works on one array even if another thread grows or
            // compacts it meanwhile.
            ProxyInvokersCache.CacheEntry[] cacheEntries = this.m_cacheEntries;
            // Scans from the end, so the most recently added entries are found first.
            for (int i = cacheEntries.Length - 1; i >= 0; i--)
            {
                ProxyInvokersCache.CacheEntry cacheEntry = cacheEntries[i];
                // Slots can be null here: dead entries are cleared in place, and a freshly resized
                // array is visible before its last slot is filled.
                if (cacheEntry != null && ProxyInvokersCache.CacheEntry.IsMatch(cacheEntry, owner, serviceId))
                {
                    return cacheEntry;
                }
            }
            // Rescans under the lock because another thread may have added the entry after the
            // lock-free scan missed it; this also keeps two threads from appending two entries for
            // one key.
            lock (this)
            {
                ProxyInvokersCache.CacheEntry entry = null;
                bool hasClearedDeadEntries = false;
                for (int i = this.m_cacheEntries.Length - 1; i >= 0; i--)
                {
                    ProxyInvokersCache.CacheEntry cacheEntry = this.m_cacheEntries[i];
                    if (cacheEntry != null)
                    {
                        if (ProxyInvokersCache.CacheEntry.IsMatch(cacheEntry, owner, serviceId))
                        {
                            entry = cacheEntry;
                            break;
                        }
                        // Entries passed before a match are checked for a collected client and
                        // cleared in place; readers still holding this array just skip the null,
                        // and the array is shrunk later.
                        if (!cacheEntry.RpcClient.IsAlive)
                        {
                            this.m_cacheEntries[i] = null;
                            hasClearedDeadEntries = true;
                        }
                    }
                }
                if (entry == null)
                {
                    // Builder does all the reflection and IL work in its constructor; any
                    // exception it throws leaves the cache unchanged.
                    ProxyInvokersCache.Builder builder = new ProxyInvokersCache.Builder(contractType, owner, serviceId);
                    // A null DLR table means the dynamic-call checks failed; the entry is not
                    // stored in that case, so the same call builds it again next time.
                    if (requireDlrCompatible && builder.Entry.InvokersDlr == null)
                    {
                        throw builder.Entry.DlrExceptions;
                    }
                    entry = builder.Entry;
                    int count = this.m_cacheEntries.Length;
                    // Array.Resize copies into a new array and assigns it to the field before the
                    // new slot is set, so lock-free readers may briefly see that slot as null.
                    Array.Resize<ProxyInvokersCache.CacheEntry>(ref this.m_cacheEntries, count + 1);
                    // Publishes the entry into the slot with a full fence, so a reader that sees
                    // the reference also sees the built entry.
                    Interlocked.Exchange<ProxyInvokersCache.CacheEntry>(ref this.m_cacheEntries[count], entry);
                }
                if (hasClearedDeadEntries) {
                    // Compaction runs later on the thread pool without flowing the execution
                    // context, and retakes the same lock so it cannot interleave with an append;
                    // if no slot was cleared, nothing is queued.
                    ThreadPool.UnsafeQueueUserWorkItem(delegate(object state)
                    {
                        lock (this)
                        {
                            // Copies the non-null entries into a new array and swaps it in whole,
                            // so readers holding the old array are unaffected.
                            ProxyInvokersCache.CacheEntry[] compactedEntries = this.m_cacheEntries.Where(delegate(ProxyInvokersCache.CacheEntry pi)
                            {
                                return pi != null;
                            }).ToArray<ProxyInvokersCache.CacheEntry>();
                            Interlocked.Exchange<ProxyInvokersCache.CacheEntry[]>(ref this.m_cacheEntries, compactedEntries);
                        }
                    }, null);
                }

                return entry;
            }//lock (this)
        }

        /// <summary>
        /// Struct used once per cache miss: its constructor gathers invokers for every contract
        /// operation, then packs them into a CacheEntry.
        /// </summary>
        private struct Builder
        {
            public readonly ProxyInvokersCache.CacheEntry Entry;

            /// <summary>
            /// Starts true and is cleared by the first clash found while filling the dynamic-call
            /// table.
            /// </summary>
            private bool m_isDlrCompatible;

            private readonly Type m_contractType;

            private readonly string m_serviceId;

            private readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers;

            private readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokersDlr;

            private readonly List<Exception> m_dlrExceptions;

            private Func<object> m_transparentProxyFactory;

            private readonly bool m_isSvcUtilGeneratedInterface;

            /// <summary>
            /// Operation id keys seen so far; a repeat here ends the build, unlike the two DLR sets
            /// below, where a repeat only marks the dynamic table as unusable.
            /// </summary>
            private readonly HashSet<string> m_operationIdHash;

            private readonly HashSet<string> m_operationIdHashDlr;

            private readonly HashSet<string> m_methodKeyHashDlr;

            /// <summary>
            /// Every field is assigned before Build is called because a struct constructor may not
            /// use this until all its fields are definitely assigned.
            /// </summary>
            public Builder(Type contractType, RpcClient owner, string serviceId)
            {
                this.m_contractType = contractType;
                this.m_serviceId = serviceId;
                this.m_invokers = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(StringComparer.Ordinal);
                this.m_invokersDlr = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(StringComparer.Ordinal);
                this.m_dlrExceptions = new List<Exception>();
                this.m_isSvcUtilGeneratedInterface = MethodKeyHelper.IsSvcUtilGeneratedInterface(this.m_contractType);
                this.m_operationIdHash = new HashSet<string>(StringComparer.Ordinal);
                this.m_operationIdHashDlr = new HashSet<string>(StringComparer.Ordinal);
                this.m_methodKeyHashDlr = new HashSet<string>(StringComparer.Ordinal);
                this.Entry = null;
                this.m_isDlrCompatible = true;
                this.m_transparentProxyFactory = null;
                this.Build();
                // Exactly one of the DLR table and the AggregateException is non-null, chosen by
                // the compatibility flag after all operations were processed.
                this.Entry = new ProxyInvokersCache.CacheEntry(owner, this.m_serviceId, this.m_invokers, this.m_isDlrCompatible ? this.m_invokersDlr : null, this.m_isDlrCompatible ? null : new AggregateException(this.m_dlrExceptions), this.m_transparentProxyFactory);
            }

            public void Build()
            {
                // Operations are processed in the order the helper returns them; this order
                // decides which method keeps a dynamic-call alias that two methods share.
                foreach (MethodInfo contractMethodInfo in KnownTypesHelper.GetContractOperations(this.m_contractType))
                {
                    this.BuildInvoker(contractMethodInfo);
                }
                // The proxy class is named from the contract name and a GUID generated from the
                // service id and the assembly-qualified contract name, with dashes turned into
                // underscores; e.g. contract IFoo gives Proxy_IFoo_ followed by that GUID.
                Type targetType = InterceptionCompiler.Instance.CreateProxyClass("Proxy_" + this.m_contractType.Name + "_" + Rfc4122.GenerateGuidFromName(this.m_serviceId + ":" + this.m_contractType.AssemblyQualifiedName).ToString().Replace('-', '_'), typeof(RpcTransparentProxy), this.m_contractType, false);
                // Compiled once here, so later proxies are created by a plain constructor call
                // instead of reflection.
                this.m_transparentProxyFactory = ProxyInvokersCache.Builder.CompileTransparentProxyFactory(targetType);
            }

            /// <summary>
            /// Handles one contract method in one of three shapes: one-way, a Begin/End pair, or a
            /// Task-returning or plain method. Each shape chooses the result type, the sync and
            /// async operation names and the generic send methods used to compile invokers.
            /// </summary>
            private void BuildInvoker(MethodInfo contractMethodInfo)
            {
                bool isOneWay;
                bool isAsyncPair;
                // The operation name and flags come from the method via the helper; the Begin/End
                // branch replaces them with those of the matching sync method.
                string operationContractName = MethodKeyHelper.GetOperationContractName(contractMethodInfo, this.m_isSvcUtilGeneratedInterface, out isOneWay, out isAsyncPair);
                bool isAsync = OperationIdKeyHelper.IsAsync(contractMethodInfo);
                Type returnType;
                string operationName;
                MethodInfo methodInfo;
                MethodInfo asyncMethodInfo;
                string asyncOperationName;
                if (isOneWay)
                {
                    // A one-way call gets no reply, so a Task or any non-void return type is
                    // rejected up front.
                    if (isAsync || !(contractMethodInfo.ReturnType == typeof(void)))
                    {
                        throw new InvalidOperationException("OneWay operations must return void.");
                    }
                    operationName = contractMethodInfo.Name;
                    asyncOperationName = null;
                    // One-way operations get only a sync invoker bound to the one-way send method;
                    // with no async name set, no async alias is registered below.
                    methodInfo = Constants.SendOneWayMethodInfo;
                    asyncMethodInfo = null;
                }
                else if (isAsyncPair)
                {
                    // Validates the Begin/End shape: the name starts with Begin, and the last two
                    // parameters are an AsyncCallback followed by an object state.
                    if (!contractMethodInfo.Name.StartsWith("Begin", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not start with \"Begin\" as expected.", new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name
                        }));
                    }
                    ParameterInfo[] parameters = contractMethodInfo.GetParameters();
                    if (parameters.Length < 2)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have at least two parameters as expected.",  new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name
                        }));
                    }
                    if (parameters[parameters.Length - 2].ParameterType != typeof(AsyncCallback))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have a callback parameters as expected.", new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name
                        }));
                    }
                    if (parameters[parameters.Length - 1].ParameterType != typeof(object))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have a state parameters as expected.", new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name
                        }));
                    }
                    // Keeps only the leading data parameters, dropping callback and state, to
                    // match the sync method's signature.
                    Type[] parameterTypes = new Type[parameters.Length - 2];
                    for (int i = parameterTypes.Length - 1; i >= 0; i--)
                    {
                        parameterTypes[i] = parameters[i].ParameterType;
                    }
                    // Strips the five-character Begin prefix; e.g. BeginGetData(int,
                    // AsyncCallback, object) looks for GetData(int).
                    string syncMethodName = contractMethodInfo.Name.Substring(5);
                    // Searches the declaring type first, then each interface it inherits, and
                    // takes the first match.
                    MethodInfo baseBeginMethodInfo = contractMethodInfo.DeclaringType.GetMethod(syncMethodName, BindingFlags.Instance | BindingFlags.Public, null, parameterTypes, null);
                    if (baseBeginMethodInfo == null)
                    {
                        Type[] interfaces = contractMethodInfo.DeclaringType.GetInterfaces();
                        for (int j = 0; j < interfaces.Length; j++)
                        {
                            Type type = interfaces[j];
                            baseBeginMethodInfo = type.GetMethod(syncMethodName, BindingFlags.Instance | BindingFlags.Public, null, parameterTypes, null);
                            if (baseBeginMethodInfo != null)
                            {
                                break;
                            }
                        }
                    }
                    if (baseBeginMethodInfo == null)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have a matching base methhod \"{2}\" as expected.", new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name,
                            syncMethodName
                        }));
                    }
                    // A void result is carried as object, so the generic send method and Task<T>
                    // have a type argument.
                    returnType = ((baseBeginMethodInfo.ReturnType == typeof(void)) ? typeof(object) : baseBeginMethodInfo.ReturnType);
                    // Naming comes from the sync method, so the Begin/End pair and the sync method
                    // address the same remote operation.
                    operationContractName = MethodKeyHelper.GetOperationContractName(baseBeginMethodInfo, this.m_isSvcUtilGeneratedInterface, out isOneWay, out isAsyncPair);
                    string endMethodName = "End" + syncMethodName;
                    // The End method must be found on the declaring type itself and take a single
                    // IAsyncResult; e.g. EndGetData(IAsyncResult) for BeginGetData.
                    MethodInfo endMethodInfo = contractMethodInfo.DeclaringType.GetMethod(endMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[]
                    {
                        typeof(IAsyncResult)
                    }, null);
                    if (endMethodInfo == null)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have a matching methhod \"{2}\" as expected.", new object[]
                        {
                            contractMethodInfo.DeclaringType.FullName,
                            contractMethodInfo.Name,
                            endMethodName
                        }));
                    }
                    // Compared with the unmapped sync return type, so a void sync method needs a
                    // void End method.
                    if (baseBeginMethodInfo.ReturnType != endMethodInfo.ReturnType)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\" does not have the expected return type \"{2}\".", new object[]
                        {
                            endMethodInfo.DeclaringType.FullName,
                            endMethodInfo.Name,
                            baseBeginMethodInfo.ReturnType
                        }));
                    }
                    string beginMethodKey = MethodKeyHelper.GetMethodKey(contractMethodInfo);
                    // The Begin invoker is always compiled as two-way, so it passes the timeout to
                    // the generic begin-send method.
                    Func<RpcConnection, TimeSpan, object[], object> beginInvoker = ProxyInvokersCache.Builder.CompileMethodInvoker(Constants.BeginSendMethodInfo.MakeGenericMethod(new Type[]
                    {
                        returnType
                    }), this.m_serviceId, operationContractName, false);
                    this.m_invokers.Add(beginMethodKey, beginInvoker);
                    string endMethodKey = MethodKeyHelper.GetMethodKey(endMethodInfo);
                    // The End invoker does not use the connection; it reads the result from the
                    // task passed as its first argument.
                    Func<RpcConnection, TimeSpan, object[], object> endInvoker = ProxyInvokersCache.Builder.CompileEndMethodInvoker(endMethodInfo, this.m_serviceId, operationContractName, returnType);
                    this.m_invokers.Add(endMethodKey, endInvoker);
                    // Returns before the bookkeeping below, so Begin/End pairs are never added to
                    // the dynamic table and are not checked for duplicate operation ids.
                    return;
                    
                }
                else if (isAsync)
                {
                    // Task<T> yields T as the result type; a plain Task, having no type arguments,
                    // is treated as object.
                    Type[] genericTypeArguments = contractMethodInfo.ReturnType.GenericTypeArguments;
                    if (genericTypeArguments.Length != 0)
                    {
                        returnType = genericTypeArguments[0];
                    }
                    else
                    {
                        returnType = typeof(object);
                    }
                    asyncOperationName = contractMethodInfo.Name;
                    // The sync operation name is the method name minus its last five characters;
                    // e.g. GetDataAsync gives GetData.
                    operationName = asyncOperationName.Substring(0, asyncOperationName.Length - 5);
                    asyncMethodInfo = Constants.SendAsyncMethodInfo.MakeGenericMethod(new Type[]
                    {
                        returnType
                    });
                    methodInfo = Constants.SendMethodInfo.MakeGenericMethod(new Type[]
                    {
                        returnType
                    });
                }
                else
                {
                    // For plain methods, void maps to object, and the async alias is the name plus
                    // Async, so GetData also gets GetDataAsync.
                    if (contractMethodInfo.ReturnType == typeof(void))
                    {
                        returnType = typeof(object);
                    }
                    else
                    {
                        returnType = contractMethodInfo.ReturnType;
                    }
                    operationName = contractMethodInfo.Name;
                    asyncOperationName = operationName + "Async";
                    asyncMethodInfo = Constants.SendAsyncMethodInfo.MakeGenericMethod(new Type[]
                    {
                        returnType
                    });
                    methodInfo = Constants.SendMethodInfo.MakeGenericMethod(new Type[]
                    {
                        returnType
                    });
                }
                
                Func<RpcConnection, TimeSpan, object[], object> invoker = null;
                Func<RpcConnection, TimeSpan, object[], object> asyncInvoker = null;
                // Here a duplicate only records an exception and disables the dynamic table; the
                // strict check further down throws on its own key instead.
                string operationIdKeyDlr = OperationIdKeyHelper.GetOperationIdKeyDlr(isAsync, operationContractName, contractMethodInfo);
                if (!this.m_operationIdHashDlr.Add(operationIdKeyDlr))
                {
                    string message = string.Format(CultureInfo.CurrentCulture, MainResources.WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty, new object[]
                    {
                        operationIdKeyDlr
                    });
                    this.m_dlrExceptions.Add(new InvalidOperationException(message));
                    this.m_isDlrCompatible = false;
                }
                if (this.m_isDlrCompatible)
                {
                    // Two methods that give the same DLR key from their own names also disable the
                    // dynamic table.
                    string methodKeyDlr = MethodKeyHelper.GetMethodKeyDlr(contractMethodInfo.Name, contractMethodInfo);
                    if (!this.m_methodKeyHashDlr.Add(methodKeyDlr))
                    {
                        string message = string.Format(CultureInfo.CurrentCulture, MainResources.WebSocketDynamicProxyFactory_Exception_OverloadWithSameNumberOfParametersNotSupportedByDynamicProxy, new object[]
                        {
                            methodKeyDlr
                        });
                        this.m_dlrExceptions.Add(new InvalidOperationException(message));
                        this.m_isDlrCompatible = false;
                    }
                    methodKeyDlr = MethodKeyHelper.GetMethodKeyDlr(operationName, contractMethodInfo);
                    // Registers the sync alias. An existing entry under this key is replaced only
                    // when this method's operation name equals its contract name; otherwise the
                    // first method to claim the alias keeps it.
                    if (operationContractName == operationName || !this.m_invokersDlr.ContainsKey(methodKeyDlr))
                    {
                        invoker = ProxyInvokersCache.Builder.CompileMethodInvoker(methodInfo, this.m_serviceId, operationContractName, isOneWay);
                        this.m_invokersDlr[methodKeyDlr] = invoker;
                    }
                    methodKeyDlr = MethodKeyHelper.GetMethodKeyDlr(asyncOperationName, contractMethodInfo);
                    // The same rule applies to the async alias, which is skipped for one-way
                    // methods because they have no async form.
                    if (!isOneWay && (operationContractName == asyncOperationName || !this.m_invokersDlr.ContainsKey(methodKeyDlr)))
                    {
                        asyncInvoker = ProxyInvokersCache.Builder.CompileMethodInvoker(asyncMethodInfo, this.m_serviceId, operationContractName, isOneWay);
                        this.m_invokersDlr[methodKeyDlr] = asyncInvoker;
                    }
                }
                // A duplicate operation id here throws and ends the whole build.
                string operationIdKey = OperationIdKeyHelper.GetOperationIdKey(isAsync, operationContractName, contractMethodInfo);
                if (!this.m_operationIdHash.Add(operationIdKey))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, MainResources.WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty, new object[]
                    {
                        operationIdKey
                    }));
                }
                // The strict table reuses an invoker already compiled for the dynamic table when
                // there is one, instead of emitting the same IL twice.
                string methodKey = MethodKeyHelper.GetMethodKey(contractMethodInfo);
                if (isAsync)
                {
                    // Task-returning methods map to the async send invoker; all others map to the
                    // sync one.
                    asyncInvoker = (asyncInvoker ?? ProxyInvokersCache.Builder.CompileMethodInvoker(asyncMethodInfo, this.m_serviceId, operationContractName, isOneWay));
                    this.m_invokers.Add(methodKey, asyncInvoker);
                    return;
                }
                invoker = (invoker ?? ProxyInvokersCache.Builder.CompileMethodInvoker(methodInfo, this.m_serviceId, operationContractName, isOneWay));
                this.m_invokers.Add(methodKey, invoker);
            }

            /// <summary>
            /// Emits a delegate that calls the target's parameterless constructor, public or not,
            /// and returns the new object.
            /// </summary>
            private static Func<object> CompileTransparentProxyFactory(Type targetType)
            {
                // Owned by the target type with visibility checks skipped, so the IL may call a
                // non-public constructor.
                DynamicMethod dynamicMethod = new DynamicMethod(targetType.FullName + ".CreateInstance", typeof(object), Type.EmptyTypes, targetType, true);
                ConstructorInfo constructor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (constructor == null)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: \"{0}\" should have a default constructor", new object[]
                    {
                        targetType.FullName
                    }));
                }
                ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                ilGenerator.Emit(OpCodes.Newobj, constructor);
                ilGenerator.Emit(OpCodes.Ret);
                if (dynamicMethod.CreateDelegate(typeof(Func<object>)) is Func<object> func)
                {
                    return func;
                }
                return null;
            }

            /// <summary>
            /// Emits a delegate (connection, timeout, args) that calls the given send method on the
            /// connection, with the service id and operation id baked in as string constants, and
            /// returns its result as object.
            /// </summary>
            private static Func<RpcConnection, TimeSpan, object[], object> CompileMethodInvoker(MethodInfo sendMethodInfo, string serviceId, string operationId, bool isOneWay)
            {
                DynamicMethod dynamicMethod = new DynamicMethod(string.Format(CultureInfo.InvariantCulture, "{0} for {1}.{2}", new object[]
                {
                    sendMethodInfo,
                    serviceId,
                    operationId
                }), typeof(object), new Type[]
                {
                    typeof(RpcConnection),
                    typeof(TimeSpan),
                    typeof(object[])
                }, typeof(RpcConnection), true);
                ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                // The stack is built as connection, then timeout for two-way calls, service id,
                // operation id and the argument array, so the send method must take (TimeSpan,
                // string, string, object[]) or, for one-way, (string, string, object[]).
                ilGenerator.Emit(OpCodes.Ldarg_0);
                if (!isOneWay)
                {
                    ilGenerator.Emit(OpCodes.Ldarg_1);
                }
                ilGenerator.Emit(OpCodes.Ldstr, serviceId);
                ilGenerator.Emit(OpCodes.Ldstr, operationId);
                ilGenerator.Emit(OpCodes.Ldarg_2);
                ilGenerator.EmitCall(OpCodes.Callvirt, sendMethodInfo, null);
                // A void send method yields null, a value-type result is boxed, and a reference
                // result is returned as it is.
                if (sendMethodInfo.ReturnType == typeof(void))
                {
                    ilGenerator.Emit(OpCodes.Ldnull);
                }
                else if (sendMethodInfo.ReturnType.IsValueType)
                {
                    ilGenerator.Emit(OpCodes.Box, sendMethodInfo.ReturnType);
                }
                ilGenerator.Emit(OpCodes.Ret);
                if (dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, TimeSpan, object[], object>)) is Func<RpcConnection, TimeSpan, object[], object> func)
                {
                    return func;
                }
                return null;
            }

            /// <summary>
            /// Emits a delegate that ignores connection and timeout and returns the Result of the
            /// Task&lt;returnType&gt; passed as args[0].
            /// </summary>
            private static Func<RpcConnection, TimeSpan, object[], object> CompileEndMethodInvoker(MethodInfo endMethodInfo, string serviceId, string operationId, Type returnType)
            {
                string name = string.Format(CultureInfo.InvariantCulture, "{0} for {1}.{2}", new object[]
                {
                    endMethodInfo,
                    serviceId,
                    operationId
                });
                Type taskType = typeof(Task<>).MakeGenericType(new Type[]
                {
                    returnType
                });
                // Getter of Task<returnType>.Result, which blocks until the task finishes and
                // rethrows a failure wrapped in an AggregateException.
                MethodInfo getMethod = taskType.GetProperty("Result", BindingFlags.Instance | BindingFlags.Public).GetGetMethod();
                DynamicMethod dynamicMethod = new DynamicMethod(name, typeof(object), new Type[]
                {
                    typeof(RpcConnection),
                    typeof(TimeSpan),
                    typeof(object[])
                });
                ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                if (returnType != typeof(void))
                {
                    ilGenerator.Emit(OpCodes.Ldarg_2);
                    ilGenerator.Emit(OpCodes.Ldc_I4_0);
                    ilGenerator.Emit(OpCodes.Ldelem_Ref);
                    // castclass throws InvalidCastException if the IAsyncResult handed to End is
                    // not a Task of exactly this result type.
                    ilGenerator.Emit(OpCodes.Castclass, taskType);
                    ilGenerator.EmitCall(OpCodes.Call, getMethod, null);
                    if (getMethod.ReturnType.IsValueType)
                    {
                        ilGenerator.Emit(OpCodes.Box, getMethod.ReturnType);
                    }
                }
                else
                {
                    ilGenerator.Emit(OpCodes.Ldnull);
                }
                ilGenerator.Emit(OpCodes.Ret);
                if (dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, TimeSpan, object[], object>)) is Func<RpcConnection, TimeSpan, object[], object> func)
                {
                    return func;
                }
                return null;
            }
        }

        /// <summary>
        /// Immutable result of one build, keyed by client and service id; the contract type is not
        /// part of the key.
        /// </summary>
        private class CacheEntry
        {
            public readonly WeakReference RpcClient;

            public readonly string ServiceId;

            public readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> Invokers;

            public readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> InvokersDlr;

            public readonly AggregateException DlrExceptions;

            public readonly Func<object> TransparentProxyFactory;

            public CacheEntry(RpcClient owner, string serviceId, Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers, Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokersDlr, AggregateException dlrExceptions, Func<object> transparentProxyFactory)
            {
                // Held weakly, with resurrection tracking, so the cache does not keep the client
                // alive; once the client is gone, the entry stops matching and is cleared on a
                // later miss.
                this.RpcClient = new WeakReference(owner, true);
                this.ServiceId = serviceId;
                this.Invokers = invokers;
                this.InvokersDlr = invokersDlr;
                this.DlrExceptions = dlrExceptions;
                this.TransparentProxyFactory = transparentProxyFactory;
            }

            /// <summary>
            /// Matches only while the client is alive, the service ids are equal by ordinal string
            /// comparison, and owner is the very same instance.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool IsMatch(ProxyInvokersCache.CacheEntry cacheEntry, RpcClient owner, string serviceId)
            {
                // Reads Target once, so the null check and the identity comparison see the same
                // object.
                object target = cacheEntry.RpcClient.Target;
                if (target == null)
                {
                    return false;
                }
                bool result;
                if (cacheEntry.ServiceId == serviceId)
                {
                    object obj = owner;
                    // Casting to object makes == a reference comparison, ignoring any operator
                    // overloads on RpcClient.
                    result = (obj == target);
                }
                else
                {
                    result = false;
                }
                return result;
            }
        }

    }
}
