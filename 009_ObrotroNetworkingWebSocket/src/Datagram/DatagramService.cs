/*
 * Turns a receiver type into a per-connection factory: DatagramConnection's constructor calls
 * GetTarget once, and the receiver it returns handles every datagram that connection gets. The
 * generic class either takes a caller-supplied factory delegate or, through its parameterless
 * constructor, builds one at run time by emitting IL that calls a constructor of TService.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Datagram;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public abstract class DatagramService
	{
		public abstract Type ServiceType { get; }
		internal abstract IDatagramReceiver GetTarget(DatagramConnection datagramConnection);
	}

	public sealed class DatagramService<TService> : DatagramService where TService : class, IDatagramReceiver
	{
		private readonly Func<DatagramConnection, IDatagramReceiver> m_serviceInstanceFactory;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public DatagramService(Func<DatagramConnection, IDatagramReceiver> serviceInstanceFactory)
		{
			this.m_serviceInstanceFactory = serviceInstanceFactory;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public DatagramService()
		{
			// Compiled once per service object, so each later GetTarget costs one delegate call
			// rather than a reflection lookup.
			this.m_serviceInstanceFactory = CompileServiceInstanceFactory();
		}

		public override Type ServiceType { get { return typeof(TService); } }
		internal override IDatagramReceiver GetTarget(DatagramConnection datagramConnection) { return this.m_serviceInstanceFactory.Invoke(datagramConnection); }

		private static Func<DatagramConnection, IDatagramReceiver> CompileServiceInstanceFactory()
		{
			var serviceType = typeof(TService);
			// The owner type together with skipVisibility true lets the emitted code call
			// non-public constructors of TService.
			var method = new DynamicMethod(serviceType.FullName + ".CreateInstance", typeof(IDatagramReceiver), new Type[] { typeof(DatagramConnection) }, serviceType, true);
			var ilGen = method.GetILGenerator();

			var constructorInfo = serviceType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(DatagramConnection) }, null);
			if (constructorInfo == null)
			{
				// Falls back to a parameterless constructor, in which case the connection argument
				// is ignored.
				constructorInfo = serviceType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
				if (constructorInfo == null) { throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: \"{0}\" should have either a default constructor or a constructor taking a datagram connection as parameter", serviceType.FullName)); }
			}
			else
			{
				// Pushes the connection so that newobj passes it to the one-parameter constructor;
				// it has to be emitted before newobj.
				ilGen.Emit(OpCodes.Ldarg_0);
			}

			ilGen.Emit(OpCodes.Newobj, constructorInfo);
			ilGen.Emit(OpCodes.Ret);

			return (Func<DatagramConnection, IDatagramReceiver>)method.CreateDelegate(typeof(Func<DatagramConnection, IDatagramReceiver>));
		}
	}
}
