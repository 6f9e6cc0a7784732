/*
 * A disposable abstraction for finding a management class by namespace and name and listing its
 * properties.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Collections.Generic;
    public interface IWindowManagementObject : IDisposable
    {
        IWindowManagementObject GetManagementClass(string nameSpace, string className);
        List<string> GetProperties();
    }
}
