/*
 * Builds sealed classes at run time in one in-memory dynamic assembly, created once with the
 * shared Instance. CreateProxyClass sends each interface call to the base class's Invoke(string,
 * object[]) with the method's key. CreateInterceptorClass sends each call to a named interceptor
 * method with the MethodInfo, unless the base class has a matching public method of its own. Both
 * go through the same steps: DefineClass copies the base's constructors, DefineImplementation adds
 * an explicit override, and EmitForward packs the arguments and converts the result. m_types,
 * guarded by a lock on itself, holds every class built so far by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

// The emitted classes derive from and implement this library's internal types.
[assembly: InternalsVisibleTo(Obrotro.Networking.WebSocket.Core.InterceptionCompiler.DynamicAssemblyName)]

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Builds classes at run time with Reflection.Emit: a class derives from a base class, takes over its
    /// constructors, and implements an interface by handing each call, with its arguments packed into an
    /// object[], to one method of the base class.
    /// </summary>
    internal sealed class InterceptionCompiler
    {
        /// <summary>
        /// Also named in the InternalsVisibleTo attribute above, which is what lets the emitted
        /// classes derive from and implement internal types; both uses read this one constant.
        /// </summary>
        internal const string DynamicAssemblyName = "Obrotro.Networking.WebSocket.Dynamic";

        public static readonly InterceptionCompiler Instance = new InterceptionCompiler();

        /// <summary>
        /// The two-handle overload is needed because the emitted code loads both the method token
        /// and its declaring type token, which resolves methods of generic interfaces correctly.
        /// </summary>
        private static readonly MethodInfo GetMethodFromHandle = typeof(MethodBase).GetMethod(
            nameof(MethodBase.GetMethodFromHandle), new[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) });

        private readonly ModuleBuilder m_module;
        /// <summary>
        /// The classes built so far, by name; type names in the module must stay distinct.
        /// </summary>
        private readonly Dictionary<string, Type> m_types = new Dictionary<string, Type>(StringComparer.Ordinal);

        private InterceptionCompiler()
        {
            // Run access keeps the assembly in memory only; it is never saved.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(DynamicAssemblyName), AssemblyBuilderAccess.Run);
            m_module = assembly.DefineDynamicModule(DynamicAssemblyName);
        }

        /// <summary>
        /// A class derived from <paramref name="baseClass"/> that implements <paramref name="contractType"/>: each
        /// method calls the base class's <c>object Invoke(string methodKey, object[] args)</c> with the method's key
        /// (<see cref="MethodKeyHelper.GetMethodKey"/>). The class of a name is built once.
        /// </summary>
        public Type CreateProxyClass(string className, Type baseClass, Type contractType, bool makeConstructorsPublic)
        {
            // Looked up before the cache check, so a base class without a fitting Invoke throws
            // even when the name is already cached.
            var invoke = FindMethod(baseClass, "Invoke", typeof(string), typeof(object[]));
            lock (m_types)
            {
                Type type;
                // The cache is keyed by name alone: a second call with the same name but another
                // base or contract still returns the first class.
                if (m_types.TryGetValue(className, out type))
                {
                    return type;
                }

                var typeBuilder = DefineClass(className, baseClass, contractType, makeConstructorsPublic);
                foreach (var method in InterfaceMethods(contractType))
                {
                    var il = DefineImplementation(typeBuilder, method);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, MethodKeyHelper.GetMethodKey(method));
                    // The stack now holds this and the key; EmitForward adds the argument array
                    // and makes the call.
                    EmitForward(il, method, invoke);
                }

                return m_types[className] = CreateType(typeBuilder);
            }
        }

        /// <summary>
        /// A class derived from <paramref name="baseClass"/> that implements <paramref name="contractType"/> and the
        /// interfaces of <paramref name="implementationType"/>: each method calls the base class's
        /// <c>object {interceptorMethodName}(MethodInfo method, object[] args)</c> with the interface method. Unless
        /// <paramref name="allInterfaceMethods"/>, a method that the base class has publicly with the same signature
        /// calls that method instead. A name already built gets a numbered suffix.
        /// </summary>
        public Type CreateInterceptorClass(string className, Type baseClass, Type contractType, Type implementationType, string interceptorMethodName, bool allInterfaceMethods, bool makeConstructorsPublic)
        {
            var interceptor = FindMethod(baseClass, interceptorMethodName, typeof(MethodInfo), typeof(object[]));
            // The contract, the implementation type when it is an interface, and every interface
            // either of them inherits, with duplicates removed.
            var interfaces = new[] { contractType, implementationType }.Where(type => type != null && type.IsInterface)
                .Concat(implementationType.GetInterfaces()).Concat(contractType.GetInterfaces()).Distinct().ToArray();
            lock (m_types)
            {
                string uniqueName = className;
                // With "Foo" and "Foo_2" taken, the loop settles on "Foo_3".
                for (int i = 2; m_types.ContainsKey(uniqueName); i++)
                {
                    uniqueName = className + "_" + i.ToString(CultureInfo.InvariantCulture);
                }

                var typeBuilder = DefineClass(uniqueName, baseClass, null, makeConstructorsPublic);
                foreach (var contract in interfaces)
                {
                    typeBuilder.AddInterfaceImplementation(contract);
                }

                // Distinct gives a method that is reached through two of the interfaces only one
                // implementation.
                foreach (var method in interfaces.SelectMany(InterfaceMethods).Distinct())
                {
                    var il = DefineImplementation(typeBuilder, method);
                    var own = allInterfaceMethods ? null : baseClass.GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public, null, method.GetParameters().Select(p => p.ParameterType).ToArray(), null);
                    // A same-named method with another return type, or an abstract one, falls
                    // through to the interceptor.
                    if (own != null && own.ReturnType == method.ReturnType && !own.IsAbstract)
                    {
                        // Argument 0 is this, so the loop runs one past the parameter count to
                        // pass this and every argument through unchanged.
                        for (int i = 0; i <= method.GetParameters().Length; i++)
                        {
                            il.Emit(OpCodes.Ldarg, i);
                        }

                        il.Emit(OpCodes.Call, own);
                        il.Emit(OpCodes.Ret);
                        continue;
                    }

                    il.Emit(OpCodes.Ldarg_0);
                    // Pushes this, then rebuilds the interface method's MethodInfo from its tokens
                    // at run time. The cast is needed because GetMethodFromHandle returns
                    // MethodBase.
                    il.Emit(OpCodes.Ldtoken, method);
                    il.Emit(OpCodes.Ldtoken, method.DeclaringType);
                    il.Emit(OpCodes.Call, GetMethodFromHandle);
                    il.Emit(OpCodes.Castclass, typeof(MethodInfo));
                    EmitForward(il, method, interceptor);
                }

                return m_types[uniqueName] = CreateType(typeBuilder);
            }
        }

        private static MethodInfo FindMethod(Type baseClass, string name, params Type[] parameterTypes)
        {
            var method = baseClass.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
            // A private method is not callable from the derived class, and the return type must be
            // object because EmitForward converts the result from object.
            if (method == null || method.IsPrivate || method.ReturnType != typeof(object))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: \"{0}\" should have a method: object {1}({2})",
                    baseClass.FullName, name, string.Join(", ", parameterTypes.Select(type => type.Name))));
            }

            return method;
        }

        private static IEnumerable<MethodInfo> InterfaceMethods(Type contractType)
        {
            // Type.GetMethods on an interface returns only the methods it declares itself, so
            // inherited interfaces are added explicitly.
            return new[] { contractType }.Concat(contractType.GetInterfaces()).SelectMany(type => type.GetMethods());
        }

        private TypeBuilder DefineClass(string className, Type baseClass, Type contractType, bool makeConstructorsPublic)
        {
            // Only the proxy passes its contract here; the interceptor passes null and adds its
            // interfaces afterwards.
            var typeBuilder = m_module.DefineType(className, TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed, baseClass,
                contractType == null ? Type.EmptyTypes : new[] { contractType }.Concat(contractType.GetInterfaces()).ToArray());

            // The base class's constructors, each calling the one it copies.
            foreach (var constructor in baseClass.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(c => c.IsPublic || c.IsFamily || c.IsFamilyOrAssembly))
            {
                var parameters = constructor.GetParameters();
                // Private and assembly-only constructors are skipped. A copied constructor is
                // public when asked for or when the base one is public; otherwise it is protected.
                var builder = typeBuilder.DefineConstructor(makeConstructorsPublic || constructor.IsPublic ? MethodAttributes.Public : MethodAttributes.Family,
                    CallingConventions.Standard, parameters.Select(p => p.ParameterType).ToArray());
                var il = builder.GetILGenerator();
                // Loads this and every parameter, then calls the base constructor non-virtually
                // with them.
                for (int i = 0; i <= parameters.Length; i++)
                {
                    il.Emit(OpCodes.Ldarg, i);
                }

                il.Emit(OpCodes.Call, constructor);
                il.Emit(OpCodes.Ret);
            }

            return typeBuilder;
        }

        /// <summary>Defines the explicit implementation of an interface method and returns its IL generator.</summary>
        private static ILGenerator DefineImplementation(TypeBuilder typeBuilder, MethodInfo method)
        {
            var parameters = method.GetParameters();
            // Rejected before anything is defined, because the forwarding code only handles plain
            // arguments loaded by index.
            if (method.IsGenericMethodDefinition || parameters.Any(p => p.ParameterType.IsByRef))
            {
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "Method \"{0}.{1}\": generic methods and ref or out parameters are not supported.", method.DeclaringType.FullName, method.Name));
            }

            // The name combines the declaring type's full name and the method name. Together with
            // the private, final, new-slot attributes, this makes an explicit implementation, so
            // same-named methods of two interfaces do not collide.
            var builder = typeBuilder.DefineMethod(method.DeclaringType.FullName + "." + method.Name,
                MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                method.ReturnType, parameters.Select(p => p.ParameterType).ToArray());
            // Binds the private method to the interface slot it implements.
            typeBuilder.DefineMethodOverride(builder, method);
            return builder.GetILGenerator();
        }

        /// <summary>Packs the arguments into an object[], calls the target and returns its result as the method's type.</summary>
        private static void EmitForward(ILGenerator il, MethodInfo method, MethodInfo target)
        {
            var parameters = method.GetParameters();
            // For the array, each parameter is stored at its index: argument i+1, boxed when it is
            // a value type.
            il.Emit(OpCodes.Ldc_I4, parameters.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            for (int i = 0; i < parameters.Length; i++)
            {
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldarg, i + 1);
                if (parameters[i].ParameterType.IsValueType)
                {
                    il.Emit(OpCodes.Box, parameters[i].ParameterType);
                }

                il.Emit(OpCodes.Stelem_Ref);
            }

            // Called non-virtually. The object result is dropped for void, unboxed for a value
            // type (where a null result throws), or cast for a reference type (where a wrong type
            // throws InvalidCastException).
            il.Emit(OpCodes.Call, target);
            if (method.ReturnType == typeof(void))
            {
                il.Emit(OpCodes.Pop);
            }
            else if (method.ReturnType.IsValueType)
            {
                il.Emit(OpCodes.Unbox_Any, method.ReturnType);
            }
            else
            {
                il.Emit(OpCodes.Castclass, method.ReturnType);
            }

            il.Emit(OpCodes.Ret);
        }

        private static Type CreateType(TypeBuilder typeBuilder)
        {
            // Completes the type; the builder cannot be changed after this.
            return typeBuilder.CreateTypeInfo().AsType();
        }
    }
}
