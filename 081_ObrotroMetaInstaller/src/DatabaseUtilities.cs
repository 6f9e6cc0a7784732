/*
 * Checks a SQL Server instance before installation: whether it can be reached, whether the current
 * login has enough rights, and whether a named database is mirrored. Each public check opens a
 * Windows-authenticated connection to the instance's master database through
 * OpenConnectionToMasterDatabase. It runs its query through CreateDirectCommand and ExecuteReader,
 * then reads column 0 of the first row with a GetFirst…FromReader helper. Every check catches all
 * exceptions and logs them, so the caller sees only false and a resource error message. In the
 * finally block it closes the connection and clears every connection pool.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Obrotro.MetaInstaller
{
    public static class DatabaseUtilities
    {

        /// <summary>
        /// Connecting to master lets a check run even when the target database does not exist.
        /// </summary>
        private const string MasterDatabaseName = "master";
        public enum TestDatabaseResult
        {
            InstanceFound = 0,
            InstanceUnreachable = 1,
            DatabaseDuplicated = 2,
            UnknownError = 3
        }

        /// <summary>
        /// To test whether the DB instance is reachable. 
        /// </summary>
        /// <param name="instanceName">instance name(e.g. machine name\instance name)</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>return false if we can't reach the instance.</returns>
        public static bool TestInstance(string instanceName, out string errorMessage)
        {
            var canConnect = false;
            errorMessage = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName);
                // Reached only after Open succeeds, so any exception leaves the result false.
                canConnect = true;
            }
            catch (Exception exception)
            {
                Log.TraceErr("Error {0} while testing database instance connectivity", exception.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
                // ClearAllPools drops pooled physical connections, so the next check opens a new
                // connection instead of reusing one from this test.
                SqlConnection.ClearAllPools();
            }

            // On success errorMessage stays empty.
            if (!canConnect)
                errorMessage = Properties.Resources.TestSRDatabaseErrorInstanceUnreachable;
            return canConnect;
        }

        /// <summary>
        /// To test database permissions.
        /// </summary>
        /// <param name="instanceName">instance name(e.g. machine name\instance name)</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>return false if the user doesn't have access to the instance.</returns>
        public static bool TestUserPermission(string instanceName, out string errorMessage)
        {
            var userPermission = false;
            errorMessage = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName);

                // IS_SRVROLEMEMBER yields 1 or 0, and the bitwise AND is 1 only when the login
                // holds both roles. For example, 1 & 0 gives 0, so the check fails. A NULL result
                // makes GetInt32 throw, which is caught and also gives false.
                using (var command = DatabaseUtilities.CreateDirectCommand("SELECT (IS_SRVROLEMEMBER ('dbcreator')&IS_SRVROLEMEMBER ('securityadmin')) as result;", connection, null))
                {
                    // The helper closes the reader itself, and the connection is closed in
                    // finally.
                    userPermission = DatabaseUtilities.GetFirstNumberFromReader(DatabaseUtilities.ExecuteReader(command)) == 1;
                }
            }
            catch (Exception exception)
            {
                Log.TraceErr("Error {0} while testing database user permission", exception.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
                SqlConnection.ClearAllPools();
            }

            if (!userPermission)
                errorMessage = Properties.Resources.TestSRDatabaseErrorUserNoPermission;
            return userPermission;
        }

        /// <summary>
        /// To test DB instance and DB name.
        /// </summary>
        /// <param name="instanceName">instance name(e.g. machine name\instance name)</param>
        /// <param name="databaseName">database name</param>
        /// <param name="failoverPartner">mirroring partner instance, empty if the database is not mirrored</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>return false if an error occured. errorMessage will be empty if no error.</returns>
        public static bool TestInstanceAndDatabase(string instanceName, string databaseName, out string failoverPartner, out string errorMessage)
        {
            var testPass = false;
            errorMessage = string.Empty;
            // Stays empty unless the database is found in the principal role (mirroring_role = 1).
            failoverPartner = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName);
                var mirrorDatabaseCount = 0;

                using (var command = DatabaseUtilities.CreateDirectCommand("select count(*) as number from sys.database_mirroring where mirroring_role = 1 and database_id = DB_ID(@databaseName);", connection, null))
                {
                    // The parameter is sized to 128 characters, the sysname length, and a null
                    // name is sent as an empty string.
                    command.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName ?? string.Empty;
                    // The first reader must be closed inside the helper before the second command
                    // runs on the same connection.
                    mirrorDatabaseCount = DatabaseUtilities.GetFirstNumberFromReader(DatabaseUtilities.ExecuteReader(command));
                }

                if (mirrorDatabaseCount > 0)
                {
                    using (var command = DatabaseUtilities.CreateDirectCommand("select mirroring_partner_instance from sys.database_mirroring where database_id = DB_ID(@databaseName);", connection, null))
                    {
                        command.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName ?? string.Empty;
                        SqlDataReader reader = DatabaseUtilities.ExecuteReader(command);
                        failoverPartner = GetFirstStringFromReader(reader);
                    }
                }

                // Reaching this line passes the test whether or not the database is mirrored, so
                // only an exception makes the result false.
                testPass = true;

            }
            catch (Exception exception)
            {
                Log.TraceErr("Error {0} while testing database instance and database connectivity", exception.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
                SqlConnection.ClearAllPools();
            }

            if (!testPass)
                errorMessage = Properties.Resources.TestSRDatabaseErrorDatabaseNameIncorrect;
            return testPass;
        }

        #region Utilities to work with DbConnections

        private static SqlConnection OpenConnectionToMasterDatabase(string instanceName)
        {
            // The instance name is wrapped in quotes inside the data source. For example,
            // SERVER\INST becomes data source="SERVER\INST";initial catalog=master, and
            // authentication uses the process's Windows account.
            var connectionString = string.Format(
            "workstation id=.;" +
            "packet size=4096;" +
            "integrated security=SSPI;" +
            "data source=\"{0}\";" +
            "persist security info=True;" +
            "initial catalog={1}", instanceName, MasterDatabaseName);

            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(connectionString);
                // Open failures are logged with their full text and rethrown, so the caller's
                // catch turns them into a false result.
                connection.Open();
            }
            catch (SqlException exception)
            {
                Log.TraceErr("OpenConnectionToMasterDatabase: SQL Open() Exception = {0}", exception.ToString());
                throw;
            }
            catch (InvalidOperationException exception)
            {
                Log.TraceErr("OpenConnectionToMasterDatabase: InvalidOperationException Open() Exception = {0}", exception.ToString());
                throw;
            }
            return connection;
        }

        /// <summary>
        /// The while loop with break acts as a single read of the first row. The method returns 0
        /// when the reader is null or returns no rows.
        /// </summary>
        private static int GetFirstNumberFromReader(SqlDataReader sqlReader)
        {
            var number = 0;
            if (sqlReader != null)
                try
                {
                    while (sqlReader.Read())
                    {
                        number = sqlReader.GetInt32(0);
                        break;
                    }
                }
                finally
                {
                    // The reader is closed even when GetInt32 throws on a NULL or non-integer
                    // value.
                    sqlReader.Close();
                }

            return number;
        }

        /// <summary>
        /// Works like GetFirstNumberFromReader but returns an empty string when there are no rows.
        /// GetString throws on a NULL value.
        /// </summary>
        private static string GetFirstStringFromReader(SqlDataReader sqlReader)
        {
            string returnString = string.Empty;
            if (sqlReader != null)
                try
                {
                    while (sqlReader.Read())
                    {
                        returnString = sqlReader.GetString(0);
                        break;
                    }
                }
                finally
                {
                    sqlReader.Close();
                }

            return returnString;
        }

        #endregion
        #region Utilities to work with SqlCommands

        private static SqlDataReader ExecuteReader(SqlCommand dbCommand)
        {
            try
            {
                // The command is prepared before it runs. SQL errors are logged and rethrown, and
                // the returned reader is owned by the caller, who must close it.
                dbCommand.Prepare();
                return dbCommand.ExecuteReader();
            }
            catch (SqlException exception)
            {
                Log.TraceErr("Error {0} in ExecuteReader", exception.Message);
                throw;
            }

        }

        /// <summary>
        /// A null transaction leaves the command outside any transaction.
        /// </summary>
        private static SqlCommand CreateDirectCommand(string commandText, SqlConnection connection, SqlTransaction transaction)
        {
            SqlCommand dbCommand = null;
            try
            {
                dbCommand = new SqlCommand(commandText, connection);
                if (transaction != null)
                {
                    dbCommand.Transaction = transaction;
                }
                dbCommand.CommandType = CommandType.Text;
                // CommandTimeout is in seconds, so each query may run up to ten minutes.
                dbCommand.CommandTimeout = 600;
                return dbCommand;
            }
            catch (SqlException exception)
            {
                Log.TraceErr("Error {0} in ExecuteReader", exception.Message);
                throw;
            }
        }
        #endregion
    }
}
