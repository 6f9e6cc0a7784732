/*
 * Builds operation lookup keys from an async flag, an operation id and the parameter list, and
 * tests whether a method is asynchronous. Both key builders write through an Acquire and
 * ReleaseToString pair on ThreadStaticStringBuilder. The full form lists every parameter type,
 * while the Dlr form gives only the count.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class OperationIdKeyHelper
    {
        /// <summary>
        /// True for Task and any type derived from it, such as Task&lt;T&gt;; ValueTask and other
        /// awaitables give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAsync(this MethodInfo methodInfo)
        {
            return typeof(Task).IsAssignableFrom(methodInfo.ReturnType);
        }

        /// <summary>
        /// Writes lines separated by newlines: an async operation Echo taking one string gives
        /// IsAsync=True, OperationId=Echo, ParameterCount=1, Parameter0=System.String. Overloads
        /// that differ only in parameter types therefore get different keys.
        /// </summary>
        public static string GetOperationIdKey(bool isAsync, string operationId, MethodInfo methodInfo)
        {
            StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire("IsAsync=", 512);
            stringBuilder.Append("IsAsync=");
            stringBuilder.Append(isAsync);
            stringBuilder.AppendLine();
            stringBuilder.Append("OperationId=");
            stringBuilder.Append(operationId);
            stringBuilder.AppendLine();
            ParameterInfo[] parameters = methodInfo.GetParameters();
            stringBuilder.Append("ParameterCount=");
            stringBuilder.Append(parameters.Length);
            stringBuilder.AppendLine();
            for (int i = 0; i < parameters.Length; i++)
            {
                stringBuilder.Append("Parameter");
                stringBuilder.Append(i);
                stringBuilder.Append("=");
                stringBuilder.Append(parameters[i].ParameterType.FullName);
                stringBuilder.AppendLine();
            }
            return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
        }

        /// <summary>
        /// Leaves out the parameter types, so keys still match when only the argument count is
        /// known, and overloads of equal arity collide.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetOperationIdKeyDlr(bool isAsync, string operationId, MethodInfo methodInfo)
        {
            StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire("IsAsync=", 512);
            stringBuilder.Append("IsAsync=");
            stringBuilder.Append(isAsync);
            stringBuilder.AppendLine();
            stringBuilder.Append("OperationId=");
            stringBuilder.Append(operationId);
            stringBuilder.AppendLine();
            ParameterInfo[] parameters = methodInfo.GetParameters();
            stringBuilder.Append("ParameterCount=");
            stringBuilder.Append(parameters.Length);
            stringBuilder.AppendLine();
            // Intentionally skip paramters.
            return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
        }
    }
}
