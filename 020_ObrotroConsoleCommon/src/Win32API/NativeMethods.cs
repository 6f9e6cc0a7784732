/*
 * Returns the operating system's id for the thread that calls it, for code that needs the native
 * id.
 */
using System;

namespace Obrotro.Console.Common.Win32API
{
    internal static class NativeMethods
    {
        /// <summary>The operating system's id of the current thread.</summary>
        internal static int GetCurrentWin32ThreadId()
        {
#pragma warning disable 618 // AppDomain.GetCurrentThreadId is the framework's way to the OS thread id
            // Read on each call, so the id belongs to whichever OS thread is running the caller at
            // that moment.
            return AppDomain.GetCurrentThreadId();
#pragma warning restore 618
        }
    }
}
