/*
 * Wraps a WMI ManagementClass behind IWindowManagementObject. A parameterless instance acts as a
 * factory through GetManagementClass, and each wrapper it returns lists the class's property names
 * and disposes the class.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Obrotro.Monitor.VdaPlugin
{
    public class WindowManagementObject:IWindowManagementObject
    {
        private ManagementClass managementClassObject;
        private bool disposed = false;

        public WindowManagementObject()
        {
        }
        private WindowManagementObject(ManagementClass managementClass)
        {
            managementClassObject = managementClass;
        }

        public IWindowManagementObject GetManagementClass(string nameSpace, string className)
        {
            // Builds the class object from the namespace and class name with default get options;
            // no explicit Get call is made here.
            return new WindowManagementObject(new ManagementClass(new ManagementScope(nameSpace),new ManagementPath(className),new ObjectGetOptions()));
        }
        public List<string> GetProperties()
        {
            List<string> properties = new List<string>();
            // Collects names only, without values, in the order the Properties collection yields
            // them.
            foreach(var data in managementClassObject.Properties)
            {
                properties.Add(data.Name);
            }
            return properties;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeated Dispose calls no-ops, and the class object is released
        /// only on the Dispose path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (managementClassObject != null)
                    {
                        managementClassObject.Dispose();
                        managementClassObject = null;
                    }
                }
                disposed = true;
            }
        }
    }

}
