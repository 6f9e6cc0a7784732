/*
 * COM interface of a per-session object, derived from IUnknown only. Clients therefore call its
 * methods by vtable slot, so reordering or inserting members breaks existing callers. The Guid
 * names this exact layout.
 */
namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>The per-session COM object's interface (the object runs in the user's session).</summary>
    [ComVisible(true)]
    [Guid("375A85DA-C880-4206-B631-9EFE843B5FED")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISessionObject
    {
        ApplicationData[] GetApplicationData();

        int TerminateWindow(IntPtr windowHandle);

        byte[] GetApplicationIcon(IntPtr windowHandle);

        string GetRAConnectionString();

        int EndProcess(int processId);

        ProcessData[] GetProcessData(uint windowsSessionId);

        ProfileFolderData[] GetProfileFolders();
    }
}
