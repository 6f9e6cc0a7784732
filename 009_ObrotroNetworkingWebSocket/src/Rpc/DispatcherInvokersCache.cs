using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Caches compiled operation invokers per owner and service id, holding owners only weakly so
	/// that a dead client's entry can be pruned.
	/// </summary>
	internal class DispatcherInvokersCache
	{
		public static readonly DispatcherInvokersCache Instance = new DispatcherInvokersCache();

		private struct Builder
		{
			public readonly CacheEntry Entry;

			private readonly Dictionary<string, OperationInvoker> m_invokers;

			/// <summary>
			/// Builds every invoker before Entry is set, so an exception here leaves no partial
			/// entry in the cache.
			/// </summary>
			public Builder(RpcClient owner, Type contractType, Type targetType, string serviceId)
			{
				m_invokers = new Dictionary<string, OperationInvoker>(StringComparer.Ordinal);

				// this per-service temporary getterCache allows easy re-use of
				// (dynamically created) method getter delegates for performance
				var getterCache = new Dictionary<Type, Func<Task, object>>();

				Entry = null;

				foreach (var contractMethodInfo in KnownTypesHelper.GetContractOperations(contractType))
				{
					BuildInvoker(contractMethodInfo, targetType, getterCache);
				}

				Entry = new CacheEntry(owner, serviceId, m_invokers);
			}

			private void BuildInvoker(MethodInfo contractMethodInfo, Type targetType, Dictionary<Type, Func<Task, object>> tempCache)
			{
				bool isOneWay;
				// The operation contract name, not the CLR method name, is the dictionary key, so
				// two methods that map to one name collide.
				var contractMethodName = MethodKeyHelper.GetOperationContractName(contractMethodInfo, out isOneWay);

				// Figure out the getter part of the EAP/APM wrapper for TAP
				Func<Task, object> resultFunction;
				// Only async operations get a result getter; synchronous ones keep a null getter
				// and their result comes straight from the invoker.
				if (OperationIdKeyHelper.IsAsync(contractMethodInfo))
				{
					var genericArguments = contractMethodInfo.ReturnType.GetGenericArguments();

					// A plain Task has no result, but its caller still waits for its completion,
					// so it gets a getter that waits and returns null.
					if (genericArguments.Length == 1)
					{
						var resultGenericType = genericArguments[0];
						if (!tempCache.TryGetValue(resultGenericType, out resultFunction))
						{
							resultFunction = CompileGetTaskResult(resultGenericType);
							tempCache.Add(resultGenericType, resultFunction);
						}
					}
					else
					{
						// typeof(void) stands in as the cache key for the plain Task getter, which
						// never clashes with a real result type.
						if (!tempCache.TryGetValue(typeof(void), out resultFunction))
						{
							resultFunction = CompileGetVoidTaskResult();
							tempCache.Add(typeof(void), resultFunction);
						}
					}
				}
				else
				{
					resultFunction = null;
				}

				try
				{
					// Dictionary.Add throws ArgumentException on a duplicate key, which is
					// reported here as a duplicate contract name.
					m_invokers.Add(contractMethodName, new OperationInvoker(CompileMethodInvoker(contractMethodInfo, targetType), resultFunction, isOneWay));
				}
				catch (ArgumentException e)
				{
					throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, MainResources.WebSocketDispatcher_Exception_DuplicateOperationContractAttributeNameProperty, contractMethodName), e);
				}
			}

			/// <summary>
			/// Emits the call ((T)target).Method((P0)args[0], ...) and returns the result boxed, or
			/// null for void.
			/// </summary>
			private static Func<object, object[], object> CompileMethodInvoker(MethodInfo methodInfo, Type targetType)
			{
				var parameters = methodInfo.GetParameters();
				// DynamicMethod is cheaper to build, and creates smaller MSIL -- when it's assembled to IL at run time.
				var method = new DynamicMethod(String.Format(CultureInfo.InvariantCulture, "{1}::{0}", methodInfo.ToString(), methodInfo.DeclaringType.Name), typeof(object), new[] { typeof(object), typeof(object[]) }, targetType, true);
				var ilGenerator = method.GetILGenerator();
				{
					ilGenerator.Emit(OpCodes.Ldarg_0); // load target on stack
				}
				for (int i = 0; i < parameters.Length; ++i)
				{
					ilGenerator.Emit(OpCodes.Ldarg_1); // load parameters on stack
					ilGenerator.Emit(OpCodes.Ldc_I4, i); // load the index
					ilGenerator.Emit(OpCodes.Ldelem_Ref); // load the element

					var parameterType = parameters[i].ParameterType;
					// Reference types are cast and value types are unboxed; a null argument for a
					// value-type parameter throws at run time.
					if (parameterType.IsClass)
					{
						ilGenerator.Emit(OpCodes.Castclass, parameterType);
					}
					else
					{
						ilGenerator.Emit(OpCodes.Unbox_Any, parameterType);
					}
				}
				{
					// Callvirt runs the contract method as declared, so an interface method
					// dispatches to the target's implementation.
					ilGenerator.EmitCall(OpCodes.Callvirt, methodInfo, null);
				}
				if (methodInfo.ReturnType == typeof(void))
				{
					ilGenerator.Emit(OpCodes.Ldnull); // load null on stack
				}
				else if (methodInfo.ReturnType.IsValueType)
				{
					ilGenerator.Emit(OpCodes.Box, methodInfo.ReturnType);
				}
				ilGenerator.Emit(OpCodes.Ret);

				return (Func<object, object[], object>)method.CreateDelegate(typeof(Func<object, object[], object>));
			}

			private static Func<Task, object> CompileGetTaskResult(Type taskResultType)
			{
				// Closed generic instantiation of task
				var closedTaskType = typeof(Task<>).MakeGenericType(taskResultType);

				// get_Result() on that Task<T>
				var getResultMethod = closedTaskType.GetProperty("Result", BindingFlags.Public | BindingFlags.Instance).GetGetMethod();

				/* We're building a method to do:
				
					return ((Task<T>)param0).Result;
				*/
				// DynamicMethod is cheaper to build, and creates smaller MSIL -- when it's assembled to IL at run time.
				var method = new DynamicMethod(String.Format(CultureInfo.InvariantCulture, "{1}::{0}", getResultMethod.ToString(), getResultMethod.DeclaringType.Name), typeof(object), new Type[] { typeof(Task) }, true);
				var ilGenerator = method.GetILGenerator();
				{
					ilGenerator.Emit(OpCodes.Ldarg_0); // load returned object
					ilGenerator.Emit(OpCodes.Castclass, closedTaskType);
					ilGenerator.EmitCall(OpCodes.Call, getResultMethod, null);
					// Boxing is required because the delegate returns object; e.g. a Task<int>
					// result of 5 comes back as a boxed int.
					if (getResultMethod.ReturnType.IsValueType)
					{
						ilGenerator.Emit(OpCodes.Box, getResultMethod.ReturnType);
					}
				}
				ilGenerator.Emit(OpCodes.Ret);

				return (Func<Task, object>)method.CreateDelegate(typeof(Func<Task, object>));
			}

			private static Func<Task, object> CompileGetVoidTaskResult()
			{
				/* We're building a method to do:
				
					Wait(param0 as Task);
					return null;
				*/
				// DynamicMethod is cheaper to build, and creates smaller MSIL -- when it's assembled to IL at run time.
				var method = new DynamicMethod("Task::Void get_Result", typeof(object), new Type[] { typeof(Task) }, typeof(object));
				var waitMethod = typeof(Task).GetMethod("Wait", Type.EmptyTypes);
				var ilGenerator = method.GetILGenerator();
				{
					ilGenerator.Emit(OpCodes.Ldarg_0); // load returned object
					// Wait blocks the calling thread, and a faulted task rethrows its error
					// wrapped in AggregateException.
					ilGenerator.EmitCall(OpCodes.Call, waitMethod, null);
				}
				ilGenerator.Emit(OpCodes.Ldnull); // load null on stack
				ilGenerator.Emit(OpCodes.Ret);

				return (Func<Task, object>)method.CreateDelegate(typeof(Func<Task, object>));
			}
		}

		private class CacheEntry
		{
			public readonly WeakReference Owner;

			public readonly string ServiceId;

			public readonly Dictionary<string, OperationInvoker> m_invokers;

			public CacheEntry(RpcClient owner, string serviceId, Dictionary<string, OperationInvoker> invokers)
			{
				// The second argument true tracks resurrection, so the owner still counts as alive
				// while it is being finalized.
				Owner = new WeakReference(owner, true);
				ServiceId = serviceId;
				m_invokers = invokers;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public static bool IsMatch(CacheEntry cacheEntry, RpcClient owner, string serviceId)
			{
				var liveOwner = cacheEntry.Owner.Target;
				if (liveOwner == null)
					return false;

				// Owners are compared by reference and service ids by ordinal string equality.
				return cacheEntry.ServiceId == serviceId && owner == liveOwner;
			}
		}

		/// <summary>
		/// Readers take this array without the lock, so it is only ever replaced or grown, never
		/// shrunk in place.
		/// </summary>
		private CacheEntry[] m_cacheEntries = new CacheEntry[0];

		public void GetOrCreateOperationInvokers(RpcClient owner, Type contractType, Type targetType, string serviceId, out Dictionary<string, OperationInvoker> invokers)
		{
			var cachedEntry = GetOrCreate(owner, contractType, targetType, serviceId);
			invokers = cachedEntry.m_invokers;
		}

		/// <summary>
		/// Double-checked lookup: first a lock-free scan of the current array, then the same scan
		/// under the lock before building a new entry.
		/// </summary>
		private CacheEntry GetOrCreate(RpcClient owner, Type contractType, Type targetType, string serviceId)
		{
			// This version can read without taking the lock since its snapshot won't change.
			var snapshot = m_cacheEntries;
			// Iterate across the snapshot, most recently inserted entries are at the end.
			for (var i = snapshot.Length - 1; 0 <= i; --i)
			{
				var cacheEntry = snapshot[i];
				if (cacheEntry != null && CacheEntry.IsMatch(cacheEntry, owner, serviceId))
				{
					return cacheEntry;
				}
			}

			lock (this)
			{
				// Check again in case another thread has inserted with the lock held.
				CacheEntry result = null;
				var pruned = false;
				for (var i = m_cacheEntries.Length - 1; 0 <= i; --i)
				{
					var cacheEntry = m_cacheEntries[i];
					if (cacheEntry != null)
					{
						if (CacheEntry.IsMatch(cacheEntry, owner, serviceId))
						{
							result = cacheEntry;
							break;
						}
						// Dead entries are nulled where they sit; removing them is left to the
						// background compaction.
						if (!cacheEntry.Owner.IsAlive)
						{
							// Prune this entry before continuing.
							m_cacheEntries[i] = null;
							pruned = true;
						}
					}
				}
				if (result == null)
				{
					result = new Builder(owner, contractType, targetType, serviceId).Entry;

					// Add the entry to the array, inserting a new larger array as necessary.
					var length = m_cacheEntries.Length;
					// Array.Resize swaps in a new array, so lock-free readers still holding the
					// old snapshot just miss the new entry and fall through to the lock.
					Array.Resize(ref m_cacheEntries, length + 1);
					Interlocked.Exchange(ref m_cacheEntries[length], result);
				}

				// Compact the array in the background once expired entries have been pruned.
				if (pruned)
				{
					// Compaction takes the same lock, so it runs only after this call has released
					// it and cannot lose an insert.
					ThreadPool.UnsafeQueueUserWorkItem(
						state =>
						{
							lock (this)
							{
								var current = this.m_cacheEntries;
								var next =
									current.Where(
										pi => pi != null).ToArray();
								Interlocked.Exchange(ref this.m_cacheEntries, next);
							}
						},
						null);
				}

				return result;
			}
		}
	}
}
