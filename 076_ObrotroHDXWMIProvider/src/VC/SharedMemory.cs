using System;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Base of the readers of a driver's named shared section: the section handle and its mapped view.
    /// </summary>
    internal abstract class SharedMemory
    {
        protected IntPtr hHandle;
        protected IntPtr pBuffer;
    }
}
