/*
 * Maps command names to WMI targets, loaded from WMIProxyConfig.xml in the folder the executing
 * assembly was loaded from. Each WMISelect entry gives a namespace and class, and each WMICall
 * entry also gives a method. Both lookups lower-case the key with the invariant culture on store
 * and on fetch, so command names match regardless of case. Initialize must run before either
 * getter. Until it does, both tables are empty and every lookup throws KeyNotFoundException, which
 * WmiProxy reports as an invalid command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using System.Globalization;

namespace Obrotro.WmiProxyPlugin
{
    public static class WmiCommandMappings
    {
        /// <summary>
        /// Both tables are replaced wholesale by Initialize, not merged, so entries from an earlier
        /// load do not survive a reload.
        /// </summary>
        private static Dictionary<string, WmiProxySelectPayload> SelectCommandMapping = new Dictionary<string, WmiProxySelectPayload>();
        private static Dictionary<string, WmiProxyCallPayload> CallCommandMapping = new Dictionary<string, WmiProxyCallPayload>();

        /// <summary>
        /// Returns the stored payload object itself rather than a copy, so fields a caller sets on
        /// it stay on that mapping entry for later requests.
        /// </summary>
        public static WmiProxySelectPayload GetSelectCommandMapping(String command)
        {
            return SelectCommandMapping[command.ToLower(CultureInfo.InvariantCulture)];
        }

        public static WmiProxyCallPayload GetCallCommandMapping(String command)
        {
            return CallCommandMapping[command.ToLower(CultureInfo.InvariantCulture)];
        }

        public static void Initialize()
        {
            WmiProxy.cdfTrace.TraceEntryExit("Initializing the wmi commands to wmi query mappings");
            try
            {
                //Select Mappings
                // Currently it is loading the config file from the same location of wmi proxy dll file
                string FilePath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

                // A missing or malformed file throws here; the catch below traces the error and
                // rethrows it, so startup fails.
                XDocument xmlconfig = XDocument.Load(FilePath + "\\WMIProxyConfig.xml");

                // ToDictionary throws if two entries share a Command after lower-casing, and a
                // missing child element makes Element return null and the Value read throw. The
                // Select table is assigned before the Call table is built, so a failure in the
                // Call section leaves the new Select table in place.
                SelectCommandMapping = xmlconfig.Descendants("WMISelect").ToDictionary(el => (el.Element("Command").Value).ToLower(CultureInfo.InvariantCulture),
                                                    el => new WmiProxySelectPayload
                                                        {
                                                            Namespace = el.Element("NameSpace").Value,
                                                            ClassName = el.Element("ClassName").Value

                                                        });
                //Call Mappings
                CallCommandMapping = xmlconfig.Descendants("WMICall").ToDictionary(el => (el.Element("Command").Value).ToLower(CultureInfo.InvariantCulture),
                                                    el => new WmiProxyCallPayload
                                                    {
                                                        Namespace = el.Element("NameSpace").Value,
                                                        ClassName = el.Element("ClassName").Value,
                                                        Method = el.Element("Method").Value
                                                    });
                WmiProxy.cdfTrace.TraceEntryExit("Mappings of the commands are successful");
            }
            catch (Exception ex)
            {
                WmiProxy.cdfTrace.TraceErr("WMI proxy Initilization failed with error : " + ex.Message);
                // Rethrows so StartPlugin or OnMessageReceived sees the failure rather than
                // running with empty tables.
                throw;
            }
        }
    }
}
