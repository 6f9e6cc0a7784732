/*
 * Imports COM's IClassFactory interface by its well-known IID so managed code can ask a factory to
 * create objects.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    [ComImport]
    [ComVisible(false)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig makes each method hand back its HRESULT as an int instead of throwing on
        /// failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(IntPtr factoryOuterObject, ref Guid interfaceId, out IntPtr factoryObject);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockServer(bool refCount);
    }
}
