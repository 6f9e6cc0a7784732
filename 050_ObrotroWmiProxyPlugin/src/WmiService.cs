/*
 * Wraps a ManagementScope: Connect builds it from the given path, connects immediately and lets
 * failures propagate, and Connection returns it for searchers.
 */
using System;
using System.Management;

namespace Obrotro.WmiProxyPlugin
{
    class WmiService
    {
        //WMI scope variable
        private ManagementScope scope;

        public bool Connect(String networkResource)
        {
            try
            {
                scope = new ManagementScope(networkResource);
                scope.Connect();
            }
            catch
            {
                throw;
            }
            return true;
        }

        public ManagementScope Connection()
        {
            return this.scope;
        }
    }
}
