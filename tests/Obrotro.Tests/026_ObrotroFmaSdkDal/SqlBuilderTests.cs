/*
 * Builds database scripts with SqlBuilder from schemas that this assembly's own [SchemaLoader]
 * methods return. Passing the test assembly in FmaSchemaCreationData lets the builder find those
 * loaders, and the feature list decides whether the tagged loader adds anything. The tests then
 * search the script text for required pieces, their order, and leftover tokens.
 */
namespace Obrotro.Tests.Part026
{
    using System.Collections.Generic;
    using System.Security.Principal;
    using Obrotro.Fma.Sdk.Dal;
    using Xunit;

    public class SqlBuilderTests
    {
        /// <summary>A service's schema, as a service assembly hands it to the builder.</summary>
        [SchemaLoader]
        public static IEnumerable<ComponentSchema> LoadSchema(DatabaseType databaseType)
        {
            // One fragment in the Monitor schema, with role MonitorRole, one create-table
            // statement and one name, GetSites.
            var fragment = new SchemaFragment("Monitor", new string[0], null, "MonitorRole", null, null,
                "create table Monitor.Sites (Id int);", null, null, new[] { "GetSites" }, new string[0]);
            return new[] { new ComponentSchema("Monitor", ComponentType.Service, null, new[] { fragment }, null) };
        }

        /// <summary>A second service whose tagged fragment lies in the root schema; loaded only when asked for.</summary>
        [SchemaLoader]
        public static IEnumerable<ComponentSchema> LoadTaggedSchema(DatabaseType databaseType, ICollection<string> features)
        {
            // This loader adds nothing unless the Reports feature is requested.
            if (features == null || !features.Contains("Reports"))
            {
                return null;
            }

            var root = new SchemaFragment("Monitor", new string[0], null, "MonitorRole", null, null,
                "create table Monitor.Jobs (Id int);", null, null, new string[0], new string[0]);
            // Only the second fragment is tagged Reports; both belong to the Monitor schema that
            // the first loader uses too.
            var tagged = new SchemaFragment("Monitor", new[] { "Reports" }, null, "MonitorRole", null, null,
                "create table Monitor.Reports (Id int);", null, null, new string[0], new string[0]);
            return new[] { new ComponentSchema("Reports", ComponentType.Service, null, new[] { root, tagged }, null) };
        }

        [Fact]
        public void RootSchemaIsCreatedOnceWhenAServiceHasASecondFragmentInIt()
        {
            string script = SqlBuilder.GetDatabaseScript("Monitor Service", "Group", new SecurityIdentifier("S-1-5-18"),
                DatabaseScriptAction.CreateDatabase, DatabaseType.SqlServer, DatabaseRight.app, "SiteDb", false, false,
                "grant execute on schema::Monitor to [NT AUTHORITY\\SYSTEM];",
                new FmaSchemaCreationData(new[] { typeof(SqlBuilderTests).Assembly }, new[] { "Reports" }));

            // Three fragments from two services use the Monitor schema, yet its create statement
            // must appear exactly once.
            int first = script.IndexOf("create schema Monitor;");
            Assert.True(first >= 0 && script.IndexOf("create schema Monitor;", first + 1) < 0, script);
            Assert.Contains("create table Monitor.Reports (Id int);", script);
        }

        /// <summary>A create-database script joins the embedded fragments and the schema, with its tokens filled in.</summary>
        [Fact]
        public void CreateDatabaseScriptIsBuiltFromTheFragments()
        {
            // The database name holds a ']' character, and the script must still contain no "use
            // [" statement.
            string script = SqlBuilder.GetDatabaseScript("Monitor Service", "Group", new SecurityIdentifier("S-1-5-18"),
                DatabaseScriptAction.CreateDatabase, DatabaseType.SqlServer, DatabaseRight.app, "Site]Db", false, false,
                "grant execute on schema::Monitor to [NT AUTHORITY\\SYSTEM];",
                new FmaSchemaCreationData(new[] { typeof(SqlBuilderTests).Assembly }, new string[0]));

            string[] inOrder =
            {
                "set nocount on;", "is_srvrolemember(N'sysadmin')", "schema_id(N'Monitor')", "create role [MonitorRole];",
                "create schema Monitor;", "create table Monitor.Sites (Id int);", "execute", "create login [NT AUTHORITY\\SYSTEM] from windows;",
                "create user [NT AUTHORITY\\SYSTEM] for login", "grant execute on schema::Monitor",
            };
            // Each search starts where the previous piece was found, so a piece that occurs only
            // earlier in the script counts as out of order.
            int at = 0;
            foreach (string part in inOrder)
            {
                at = script.IndexOf(part, at);
                Assert.True(at >= 0, part + " missing or out of order in:\n" + script);
            }
            // No '{' may remain, so every token in the fragments must have been filled in.
            Assert.DoesNotContain("{", script);
            Assert.DoesNotContain("use [", script);
        }
    }
}
