/*
 * Caches DataTable schemas by name in one shared, lazily created instance, so each table layout is
 * built once and then reused.
 */
using System.Collections.Generic;
using System.Data;

namespace Obrotro.Monitor.Repository
{
    public class DBMapping
    {
        private static DBMapping instance = null;

        private Dictionary<string, DataTable> tables;

        private DBMapping()
        {
            this.tables = new Dictionary<string, DataTable>();
        }

        public static DBMapping Instance
        {
            get
            {
                // The instance is created on the first read of Instance.
                if (instance == null)
                {
                    instance = new DBMapping();
                }

                return instance;
            }
        }

        public DataTable GetDataTable(string name)
        {
            // Returns null for an unknown name, which DatabaseBulkOperations treats as a cache
            // miss.
            if (this.tables.ContainsKey(name))
            {
                return this.tables[name];
            }

            return null;
        }

        public void AddDataTable(string name, DataTable dt)
        {
            // A name already present is ignored, so the first table stored under a name is kept.
            if (!this.tables.ContainsKey(name))
            {
                this.tables.Add(name, dt);
            }
        }

    }
}
