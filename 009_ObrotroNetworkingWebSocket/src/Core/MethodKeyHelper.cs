/*
 * Derives the names and keys that identify contract operations through reflection. Operation names
 * come from OperationContractAttribute where it is present and fall back to the method name; for
 * svcutil-generated contracts, the Action path supplies the name instead. Keys come in two forms:
 * a full signature, and a name-plus-arity form shared by reflected methods and dynamic binders.
 */
using System;
using System.CodeDom.Compiler;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class MethodKeyHelper
    {
        /// <summary>
        /// True only when the type has ServiceContractAttribute and a GeneratedCodeAttribute whose
        /// Tool is exactly System.ServiceModel; any other tool value gives false.
        /// </summary>
        internal static bool IsSvcUtilGeneratedInterface(Type contractType)
        {
            var generatedCodeAttribute = contractType.GetCustomAttribute<GeneratedCodeAttribute>();
            if (generatedCodeAttribute != null
                && generatedCodeAttribute.Tool == "System.ServiceModel"
                && contractType.GetCustomAttribute<ServiceContractAttribute>() != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without the attribute, the operation is two-way and takes the method's name; an
        /// attribute without a Name also falls back to the method name.
        /// </summary>
        public static string GetOperationContractName(this MethodInfo methodInfo, out bool isOneWay)
        {
            OperationContractAttribute operationContractAttribute = (OperationContractAttribute)methodInfo.GetCustomAttribute(typeof(OperationContractAttribute));
            if (operationContractAttribute == null)
            {
                isOneWay = false;
                return methodInfo.Name;
            }

            isOneWay = operationContractAttribute.IsOneWay;
            return operationContractAttribute.Name ?? methodInfo.Name;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetOperationContractName(this MethodInfo methodInfo, bool isSvcUtilGeneratedInterface, out bool isOneWay, out bool isApm)
        {
            OperationContractAttribute operationContractAttribute = (OperationContractAttribute)methodInfo.GetCustomAttribute(typeof(OperationContractAttribute));
            if (operationContractAttribute == null)
            {
                isOneWay = false;
                isApm = false;
                return methodInfo.Name;
            }

            isOneWay = operationContractAttribute.IsOneWay;
            isApm = operationContractAttribute.AsyncPattern;

            // Takes the last path segment of Action, e.g. ns/IService/GetItem gives GetItem, so
            // that names match the svcutil naming.
            if (isSvcUtilGeneratedInterface && operationContractAttribute.Action != null)
            {
                // Workaround to match svcutil name mangling.
                return Path.GetFileName(operationContractAttribute.Action);
            }

            return operationContractAttribute.Name ?? methodInfo.Name;
        }

        /// <summary>
        /// MethodInfo.ToString includes the return and parameter types, e.g. Void Send(Int32), so
        /// overloads get distinct keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetMethodKey(this MethodInfo methodInfo)
        {
            return methodInfo.ToString();
        }

        /// <summary>
        /// Name plus parameter count, e.g. Send?2. The binder overload builds the same form from
        /// the call's argument count, so a dynamic call resolves by name and arity, and overloads
        /// of equal arity share one key.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetMethodKeyDlr(string name, MethodInfo methodInfo)
        {
            return name + "?" + methodInfo.GetParameters().Length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetMethodKeyDlr(this InvokeMemberBinder binder)
        {
            return binder.Name + "?" + binder.CallInfo.ArgumentCount;
        }
    }
}
