using System.Data.SqlClient;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>SQL helpers.</summary>
    public static class SqlUtils
    {
        /// <summary>The connection string with its password removed, fit to be written to a trace.</summary>
        public static string ConnectionStringForTracing(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            catch (System.ArgumentException)
            {
                return "<unparsable connection string>";
            }
        }
    }
}
