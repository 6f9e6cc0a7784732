/*
 * Gathers enum types from the model, broker-code and executing assemblies once, at construction.
 * It then serves them as MonitoringEnumeration objects listing each member's name and integer
 * value, either one at a time by simple type name or all at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.Monitor.Model.Enums;
using System.Data.Services.Common;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository.VShared
{
    public class MetadataRepository
    {

        List<Type> _enums;
        /// <summary>
        /// Assembly.Load throws if either named assembly is absent, so the repository cannot be
        /// built without both.
        /// </summary>
        public MetadataRepository()
        {
            // Add all enums in model asembly and Obrotro.Fma.Monitor.BrokerCodes that have to be exposed 
            var modelEnums =
                from t in Assembly.Load("Obrotro.Monitor.Model").GetTypes()
                where t.IsEnum && t.Namespace == "Obrotro.Monitor.Model.Enums"
                select t;
 
            var brokerEnums = 
                from t in Assembly.Load("Obrotro.Fma.Monitor.BrokerCodes").GetTypes()
                where t.IsEnum
                select t;

            var monitoringEnums = 
                from t in Assembly.GetExecutingAssembly().GetTypes()
                where t.IsEnum
                select t;

            // Union drops a type seen twice and keeps the order model, then broker, then
            // executing-assembly enums.
            _enums = modelEnums.Union(brokerEnums.Union(monitoringEnums)).ToList();
        }

        public MonitoringEnumeration GetMonitoringEnum(String typeName)
        {
            // Matches on simple name only, so if two enums share a name the earliest in union
            // order wins. An unknown name returns null.
            var monitoringEnum = _enums.Where(e => e.Name == typeName).FirstOrDefault();
            if (monitoringEnum != null)
            {
                return WrapEnum(monitoringEnum);
            }
            else
            {
                return null;
            }
        }

        public IQueryable<MonitoringEnumeration> GetAllMonitoringEnums()
        {
            return (from e in _enums select WrapEnum(e)).ToList().AsQueryable<MonitoringEnumeration>();
        }

        private static MonitoringEnumeration WrapEnum(Type monitoringEnum)
        {
            var wrapped = new MonitoringEnumeration();
            wrapped.TypeName = monitoringEnum.Name;
            
            foreach (var enumName in Enum.GetNames(monitoringEnum))
            {
                var enumValue = Enum.Parse(monitoringEnum, enumName);
                // The unboxing cast needs an int-backed enum. Aliases that share a value each get
                // their own item.
                wrapped.Values.Add(new MonitoringEnumItem() { Value = (int)enumValue, Name = enumName });
            }

            return wrapped;
        }
    }
}
