namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>COM's IClassFactory, through which a COM class's objects are created.</summary>
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(IntPtr outer, ref Guid interfaceId, ref IntPtr instance);
    }
}
