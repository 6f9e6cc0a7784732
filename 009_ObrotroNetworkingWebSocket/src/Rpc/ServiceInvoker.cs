/*
 * Pairs a service target object with its service's table of operation invokers, keyed by operation
 * name. Each OperationInvoker holds a compiled call delegate, an optional result getter for
 * Task-returning operations, and a one-way flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
	internal sealed class ServiceInvoker
	{
		public readonly Dictionary<string, OperationInvoker> OperationInvokers;

		public readonly object Target;

		public readonly bool DisposeTarget;

		public readonly RpcService RpcService;

		public ServiceInvoker(RpcService rpcService, object target, bool disposeTarget)
		{
			// The service's dictionary is shared by reference, so all targets of one service use
			// the same invoker table.
			OperationInvokers = rpcService.m_operationInvokers;

			Target = target;

			DisposeTarget = disposeTarget;

			RpcService = rpcService;
		}
	}

	internal struct OperationInvoker
	{
		public readonly Func<object, object[], object> MethodInvoker;

		/// <summary>
		/// Reads the boxed result of a Task&lt;T&gt;, or waits on a plain Task and returns null; it
		/// is null for synchronous operations.
		/// </summary>
		public readonly Func<Task, object> ContinuationFunction;

		public readonly bool IsOneWay;

		public OperationInvoker(Func<object, object[], object> methodInvoker, Func<Task, object> continuationFunction, bool isOneWay)
		{
			MethodInvoker = methodInvoker;

			ContinuationFunction = continuationFunction;

			IsOneWay = isOneWay;
		}
	}
}
