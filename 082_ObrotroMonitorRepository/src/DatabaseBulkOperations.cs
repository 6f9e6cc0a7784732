/*
 * Writes a list of objects into a SQL Server table with SqlBulkCopy, building the source DataTable
 * by reflection over the public properties of the element type. GetDataTable looks up the schema
 * in the DBMapping cache by table name and calls PrepareDataTable only on a miss, which builds and
 * caches it. BulkInsert clones that schema, fills the clone with one row per item, picks the
 * connection string and copy options, maps each column by name and writes the rows; errors are
 * logged, not thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Common;
using System.Reflection;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Repository
{
    public static class DatabaseBulkOperations
    {
        /// <summary>
        /// The name is MonitorData. plus the type name unless a TableInfoAttribute, inherited ones
        /// included since GetCustomAttributes gets true, supplies a Name, and the first one found
        /// wins; MachineMetricsData, which has none, maps to MonitorData.MachineMetricsData.
        /// </summary>
        private static string GetTableName(Type t)
        {
            string tableName = "MonitorData." + t.Name;
            foreach (var attr in t.GetCustomAttributes(true))
            {
                var dataInfoAttr = attr as Obrotro.Monitor.Model.TableInfoAttribute;
                if (dataInfoAttr != null)
                {
                    tableName = "MonitorData." + dataInfoAttr.Name;
                    break;
                }
            }
            return tableName;
        }

        private static DataTable PrepareDataTable(Type t)
        {
            string tableName = GetTableName(t);
            DataTable ret = new DataTable(tableName);
            ret.Locale = System.Globalization.CultureInfo.InvariantCulture;
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Preparing Data Table for type {0}" , tableName);
            foreach (PropertyInfo info in t.GetProperties())
            {
                // Nullable properties become columns of their underlying type because a DataColumn
                // cannot hold Nullable<T>; an int? property gives an Int32 column.
                Type colType = Nullable.GetUnderlyingType(info.PropertyType) == null ? info.PropertyType : Nullable.GetUnderlyingType(info.PropertyType);
                ret.Columns.Add(
                new DataColumn(
                    info.Name,
                    Nullable.GetUnderlyingType(info.PropertyType) == null ? info.PropertyType : Nullable.GetUnderlyingType(info.PropertyType)
                    ));
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Column Name: {0}, Type: {1}" , info.Name, colType.Name);
            }
            // Caching under the table name lets later calls for the same type skip the reflection.
            DBMapping.Instance.AddDataTable(tableName, ret);
            return ret;
        }

        private static DataTable GetDataTable(Type t)
        {
            DataTable ret = DBMapping.Instance.GetDataTable(GetTableName(t));
            if (ret != null)
            {
                return ret;
            }

            return PrepareDataTable(t);
        }

        private static void FillData<T>(IList<T> data, DataTable dt)
        {
            // Any rows already in the table are cleared before filling.
            dt.Rows.Clear();
            foreach (T row in data)
            {
                DataRow newRow = dt.NewRow();

                foreach (PropertyInfo info in typeof(T).GetProperties())
                {
                    // A null property value is stored as DBNull.Value, the way a DataRow holds a
                    // database null.
                    if(info.GetValue(row,null) == null)
                    {
                        newRow[info.Name] = DBNull.Value;
                    }
                    else
                    {
                        newRow[info.Name] = info.GetValue(row, null);
                    }                    
                }
                dt.Rows.Add(newRow);
            }
        }

        public static void BulkInsert<T>(IList<T> data, bool checkAllConstraints, bool tableLock, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            SqlBulkCopy bulkCopy = null;

            try
            {
                // Clone copies the cached schema without rows, so filling the copy never changes
                // the shared template.
                DataTable dt = GetDataTable(typeof(T)).Clone();
                FillData<T>(data, dt);

                // Both flags give CheckConstraints with TableLock, one flag gives only its own
                // option, neither gives the plain constructor; in every branch the virtual site's
                // secondary connection string is used when VirtualSiteManager is initialized,
                // otherwise DatabaseContext.ConnectionString.
                if (checkAllConstraints && tableLock)
                {
                    if(VirtualSiteManager.Initialized)
                    {
                        bulkCopy = new SqlBulkCopy(virtualSiteContext.SecondaryDBConnectionString, SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.TableLock);
                    }
                    else
                    {
                        bulkCopy = new SqlBulkCopy(DatabaseContext.ConnectionString, SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.TableLock);
                    }
                }
                else if (checkAllConstraints)
                {
                    if (VirtualSiteManager.Initialized)
                    {
                        bulkCopy = new SqlBulkCopy(virtualSiteContext.SecondaryDBConnectionString, SqlBulkCopyOptions.CheckConstraints);
                    }
                    else
                    {
                        bulkCopy = new SqlBulkCopy(DatabaseContext.ConnectionString, SqlBulkCopyOptions.CheckConstraints);
                    }
                }
                else if (tableLock)
                {
                    if (VirtualSiteManager.Initialized)
                    {
                        bulkCopy = new SqlBulkCopy(virtualSiteContext.SecondaryDBConnectionString, SqlBulkCopyOptions.TableLock);
                    }
                    else
                    {
                        bulkCopy = new SqlBulkCopy(DatabaseContext.ConnectionString, SqlBulkCopyOptions.TableLock);
                    }
                }
                else
                {
                    if (VirtualSiteManager.Initialized)
                    {
                        bulkCopy = new SqlBulkCopy(virtualSiteContext.SecondaryDBConnectionString);
                    }
                    else
                    {
                        bulkCopy = new SqlBulkCopy(DatabaseContext.ConnectionString);
                    }
                }

                // The copy times out after 20 seconds and sends rows in batches of 5000, so 12000
                // rows go as 5000, 5000 and 2000.
                bulkCopy.BulkCopyTimeout = 20;
                bulkCopy.BatchSize = 5000;

                // Set the destination table name
                bulkCopy.DestinationTableName = dt.TableName;

                // Mapping each column to the same name lets the destination's column order differ
                // from the property order.
                foreach (DataColumn item in dt.Columns)
                {
                    bulkCopy.ColumnMappings.Add(item.ColumnName, item.ColumnName);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(">> Inserting Rows. Type: {0}, Count: {1}", typeof(T), dt.Rows.Count);
                // Write from the source to the destination.
                bulkCopy.WriteToServer(dt);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("<< Inserted Rows. Type: {0}, Count: {1}", typeof(T), dt.Rows.Count);
            }
            catch (Exception e)
            {
                // Any failure, such as a missing table or a timeout, is logged with its message
                // only and not rethrown, so the method returns normally either way.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to bulk insert {0} data. Reason: {1}", typeof(T).ToString(), e.Message);
            }
            finally
            {
                // Close the SqlBulkCopy instance
                if (bulkCopy != null)
                {
                    // Close sits in finally so the bulk copy is released whether or not the write
                    // succeeded.
                    bulkCopy.Close();
                }
            }
        }
    }
}
