/*
 * A COM-visible interface with a fixed GUID that exposes application data as an array.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [Guid("375A85DA-C880-4206-B631-9EFE843B5FED")]
    public interface ISessionObject
    {
        ApplicationData[] GetApplicationData();
    }
}
