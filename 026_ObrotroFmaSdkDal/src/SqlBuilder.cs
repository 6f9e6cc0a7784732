/*
 * Assembles a SQL Server setup script for a service from embedded .sql resources and, when a
 * database is created with dbowner or app rights, from component schemas found by reflection.
 * GetDatabaseScript validates its inputs, resolves the controller and account names, picks
 * resource blocks by script action and database right, joins them with CRLF and then replaces
 * {Token} placeholders across the whole text. For schema linking, GetComponentSchemas invokes the
 * public static [SchemaLoader] methods, LinkComponentSchemas places every fragment in a root or
 * secondary schema and fills a per-schema Schema buffer, and AddSchema writes each buffer out in a
 * fixed section order.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.Dal
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;

	/// <summary>
	/// GetComponentSchemas invokes methods carrying this attribute. Their return value is cast to
	/// IEnumerable&lt;ComponentSchema&gt; or may be null, and they take a DatabaseType, optionally
	/// followed by the feature collection.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class SchemaLoaderAttribute : Attribute
	{
		public SchemaLoaderAttribute()
		{
		}
	}

	public static class SqlBuilder
	{
		/// <summary>
		/// CRLF is used both to join resource blocks and inside every AddLine overload, so the
		/// generated script has uniform line endings.
		/// </summary>
		private const string NewLine = "\r\n";
		/// <summary>
		/// The header divider is "-- " followed by 76 equals signs, 79 characters in all.
		/// </summary>
		private static readonly string Divider = "-- " + new string('=', 76);

		/// <summary>
		/// Returns the full script for one action. serviceScript is required for every action
		/// except AuthenticateDatabase, where it must be null; arg is required only for CreateDatabase.
		/// </summary>
		public static string GetDatabaseScript(
            string serviceName,
			string serviceGroupName,
			SecurityIdentifier controllerSid,
			DatabaseScriptAction scriptAction,
            DatabaseType databaseType,
            DatabaseRight databaseRight,
			string databaseName,
			bool isLocalDb,
            bool isAzure,
            string serviceScript,
			object arg)
		{
			if (serviceName == null)
				throw new ArgumentNullException("serviceName");
			if (controllerSid == null)
				throw new ArgumentNullException("controllerSid");
			if (databaseName == null)
				throw new ArgumentNullException("databaseName");
            if (databaseType != DatabaseType.SqlServer)
                throw new ArgumentException("Unsupported database type: " + databaseType);

			// These tokens and the ones added below are substituted only after all blocks are
			// joined, so resource files and serviceScript can both use the same {Name}
			// placeholders.
			Dictionary<string, string> replacements = new Dictionary<string, string>
			{
				{"{ServiceName}", serviceName},
				{"{ScriptAction}", scriptAction.ToString()},
				{"{ControllerSid}", controllerSid.Value},
			};

			// Compute the login name and description. Handle the case where the NT6 account name is derived from a SID
			// from a FQDN which may no longer exist on the current network.            
            string controllerName = "<unknown>";
            // Translation can fail when the SID's domain is unreachable. This is tolerated only
            // for EvictInstanceFailover, which then uses "<unknown>" as the name.
            try
            {
                // On success the account name is upper-cased, for example a translated name in
                // mixed case becomes all capitals before it fills {ControllerName} and, outside
                // LocalDB, {AccountName}.
                var ntAccount = (NTAccount)controllerSid.Translate(typeof(NTAccount));
                controllerName = ntAccount.Value;
                controllerName = controllerName.ToUpperInvariant();
            }
            catch (Exception e)
            {
                if (scriptAction != DatabaseScriptAction.EvictInstanceFailover)
                {
                    // The original failure is kept as the inner exception, together with the SID
                    // that could not be resolved.
                    throw new DALControllerNameLookupException(controllerSid, e);
                }
            }
            replacements["{ControllerName}"] = controllerName;

            // Resolve the NT Authority\Network Service account SID if we're hosting in a local database

            string accountName;
            SecurityIdentifier accountSid;            
			// For LocalDB the script targets the NetworkService account rather than the
			// controller. Its name comes from Translate, so whatever name Windows reports for that
			// well-known SID is used.
			if (isLocalDb)
			{
				accountSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
				var ntAccount = (NTAccount)accountSid.Translate(typeof(NTAccount));
				accountName = ntAccount.Value;
			}
			else
			{
				accountSid = controllerSid;
                accountName = controllerName;
			}
			replacements["{AccountName}"] = accountName;

            // The SID in hex lets the script refer to the account by binary SID as well as by
            // name; see ConvertAccountSidToHex for the format.
            replacements["{AccountSidHex}"] = ConvertAccountSidToHex(accountSid);

            IEnumerable<Assembly> assemblies = null;
            ICollection<string> fmaFeatures = null;

            // Action-specific inputs: CreateDatabase needs serviceScript and an arg that is either
            // an assembly list or FmaSchemaCreationData; the two instance actions need
            // serviceScript and no arg; AuthenticateDatabase accepts neither.
            switch (scriptAction)
            {
                case DatabaseScriptAction.CreateDatabase:
                    if (serviceScript == null)
                    {
                        throw new ArgumentNullException("serviceScript");
                    }
                    // A bare assembly list leaves fmaFeatures null, and that null is passed
                    // unchanged to two-parameter schema loaders.
                    assemblies = arg as IEnumerable<Assembly>;
                    if (assemblies == null)
                    {
                        FmaSchemaCreationData fmaSchemaCreationData = arg as FmaSchemaCreationData;
                        if (!(arg is FmaSchemaCreationData))
                        {
                            throw new ArgumentException("Invalid argument supplied", "arg");
                        }
                        assemblies = fmaSchemaCreationData.Assemblies;
                        fmaFeatures = fmaSchemaCreationData.FmaFeatures;
                    }
                    break;
                case DatabaseScriptAction.CreateInstanceAuthentication:
                case DatabaseScriptAction.EvictInstanceFailover:
                    if (serviceScript == null)
                    {
                        throw new ArgumentNullException("serviceScript");
                    }
                    if (arg != null)
                    {
                        throw new ArgumentException(scriptAction + ": Unexpected data supplied");
                    }
                    break;
                case DatabaseScriptAction.AuthenticateDatabase:
                    if (serviceScript != null || arg != null)
                    {
                        throw new ArgumentException("AuthenticateDatabase: Unexpected data supplied");
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown database script action: " + scriptAction);
            }

			// Build the script
			List<string> lines = new List<string>();

			// Emit the common preamble [SqlServer.CommonPreamble.sql]
			// =======================================================
            lines.Add(LoadResource("SqlServer.CommonPreamble.sql"));

            // CreateInstanceAuthentication and EvictInstanceFailover run against an existing database, so they select
            // it first.
            if (scriptAction != DatabaseScriptAction.CreateDatabase && scriptAction != DatabaseScriptAction.AuthenticateDatabase)
			{
                // If we're not creating a schema or mirroring, then the database is already created and selected
                lines.Add(LoadResource("SqlServer.SelectDatabase.sql"));
			}

            // For CreateDatabase, sysadmin or app adds the sysadmin validation block, and dbowner
            // or app adds the root schema token, the database validation block and the linked
            // component schema SQL. Login and user blocks follow further down.
            if (scriptAction == DatabaseScriptAction.CreateDatabase)
            {
                // If dbowner or app (mixed) permissions has been explicitly requested, then we have to connect first as a user
                // with sysadmin rights, then ensure that the dbowner user has the permissions needed to create the schema
                if (databaseRight == DatabaseRight.sysadmin || databaseRight == DatabaseRight.app)
                {
                    lines.Add(LoadResource("SqlServer.ValidateDatabase.sysadmin.sql"));
                }

                if (databaseRight == DatabaseRight.dbowner || databaseRight == DatabaseRight.app)
                {
                    // Schemas are gathered only when dbowner rights are requested, so with
                    // sysadmin alone arg is still validated but its assemblies are never scanned.
                    List<ComponentSchema> componentSchemas = GetComponentSchemas(
                        DatabaseType.SqlServer,
                        assemblies,
                        fmaFeatures);
                    // {RootSchemaName} gets a value only on this path; for other actions and
                    // rights the token, where it appears, is left as written.
                    replacements["{RootSchemaName}"] = GetRootSchemaName(componentSchemas);

                    lines.Add(LoadResource("SqlServer.ValidateDatabase.sql"));

                    lines.Add(LinkComponentSchemas(
                        DatabaseType.SqlServer,
                        componentSchemas));
                }
            }


            // A login is created for sysadmin or app rights, for every action except
            // EvictInstanceFailover. FmaEnv.IsOnPrem selects between the on-premises and the cloud
            // login resource.
            if (scriptAction == DatabaseScriptAction.CreateDatabase || scriptAction == DatabaseScriptAction.CreateInstanceAuthentication || scriptAction == DatabaseScriptAction.AuthenticateDatabase)
            {
                if (databaseRight == DatabaseRight.sysadmin || databaseRight == DatabaseRight.app)
                {
                    string resourceName = FmaEnv.IsOnPrem ? "SqlServer.CreateLogin.sql" : "SqlServer.CreateCloudLogin.sql";
                    lines.Add(LoadResource(resourceName));
                }
            }

            // AuthenticateDatabase creates only the login, never the user, which is why it is excluded
            // here.
            if (scriptAction == DatabaseScriptAction.CreateDatabase || scriptAction == DatabaseScriptAction.CreateInstanceAuthentication)
            {
                // The service script is appended after the user block, so it runs once the
                // database user exists.
                if (databaseRight == DatabaseRight.dbowner || databaseRight == DatabaseRight.app)
                {
                    string resourceName = FmaEnv.IsOnPrem ? "SqlServer.CreateUser.sql" : "SqlServer.CreateCloudUser.sql";
                    lines.Add(LoadResource(resourceName));
                    lines.Add(serviceScript);
                }
            }

            // On eviction the order is reversed: the service script runs before the user is
            // dropped. With sysadmin rights alone, eviction emits only the preamble and the
            // database selection.
            if (scriptAction == DatabaseScriptAction.EvictInstanceFailover)
            {
                if (databaseRight == DatabaseRight.dbowner || databaseRight == DatabaseRight.app)
                {
                    lines.Add(serviceScript);
                    lines.Add(LoadResource("SqlServer.DropUser.sql"));
                }
            }

			// Perform token replacement.
			string output = string.Join(NewLine, lines.ToArray());
			// The database name is bracket-quoted with ] doubled, so my]db becomes [my]]db].
			// {QuotedDatabaseName} is an N'' literal with ' doubled, so O'Neil becomes N'O''Neil'.
			replacements["{DatabaseName}"] = "[" + databaseName.Replace("]", "]]") + "]";
			replacements["{QuotedDatabaseName}"] = "N'" + databaseName.Replace("'", "''") + "'";
			// A null group name is not quoted; the replacement loop below writes it as <n/a>.
			if (serviceGroupName != null)
			{
				serviceGroupName = "N'" + serviceGroupName.Replace("'", "''") + "'";
			}
			replacements["{ServiceGroupName}"] = serviceGroupName;
			// Replacement is plain text, one token at a time over the whole script, including the
			// service script and the generated schema SQL. Any token whose value is null becomes
			// <n/a>.
			foreach (KeyValuePair<string, string> kvp in replacements)
			{
				output = output.Replace(kvp.Key, kvp.Value ?? "<n/a>");
			}
			return output;
		}

        /// <summary>
        /// Takes the first fragment of the first Service component as the root schema name. It
        /// returns "&lt;NONE&gt;" when there is no Service component, when that component has no
        /// fragments, or when that fragment's name is null.
        /// </summary>
        private static string GetRootSchemaName(IEnumerable<ComponentSchema> componentSchemas)
        {
            ComponentSchema serviceSchema = componentSchemas.Where(s => s.ComponentType == ComponentType.Service).FirstOrDefault();
            return (serviceSchema != null ? serviceSchema.Fragments.FirstOrDefault()?.SchemaName : null) ?? "<NONE>";
        } 

		/// <summary>
		/// Reflects over every type in each given assembly and calls each public static method
		/// marked [SchemaLoader], collecting the schemas they return in assembly, type and method
		/// order. Library components referenced by those schemas are then placed in front.
		/// </summary>
		private static List<ComponentSchema> GetComponentSchemas(
            DatabaseType dbType,
            IEnumerable<Assembly> assemblies,
			ICollection<string> fmaFeatures)
		{
			List<ComponentSchema> componentSchemas = new List<ComponentSchema>();
			foreach (Assembly assembly in assemblies)
			{
				foreach (Type type in assembly.GetTypes())
				{
					foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
					{
						if (method.GetCustomAttributes(typeof(SchemaLoaderAttribute), false).Length == 0)
						{
							// Not of interest
							continue;
						}

						object[] invokeArgs;
						// A loader that declares more than one parameter receives (dbType,
						// fmaFeatures); any other loader receives only dbType.
						if (method.GetParameters().Length > 1)
						{
							invokeArgs = new object[] { dbType, fmaFeatures };
						}
						else
						{
							invokeArgs = new object[] { dbType };
						}
						// A null result from a loader is skipped. The cast throws if a loader
						// returns something that is not an IEnumerable<ComponentSchema>.
						IEnumerable<ComponentSchema> schemas = (IEnumerable<ComponentSchema>)method.Invoke(null, invokeArgs);
						if (schemas != null)
						{
							componentSchemas.AddRange(schemas);
						}
					}
				}
			}

			// Load and prepend any library components
			List<ComponentSchema> libraryComponents = new List<ComponentSchema>();
			foreach (ComponentSchema component in componentSchemas)
			{
				if (component.LibraryComponents == null)
				{
					continue;
				}
				libraryComponents.AddRange(component.LibraryComponents);
			}
			// InsertRange at index 0 places every library component before the discovered ones, in
			// the order they were listed. A library named by two components appears twice in the
			// result.
			componentSchemas.InsertRange(0, libraryComponents);

			return componentSchemas;
		}

		/// <summary>
		/// Builds the schema-creation SQL. Service fragments define the root schema and the
		/// secondary schemas, Sdk fragments are assigned to one of them, and each fragment's SQL,
		/// synonyms, grants and patches are collected into that schema's buffers before the buffers
		/// are written out.
		/// </summary>
		private static string LinkComponentSchemas(DatabaseType dbType, IEnumerable<ComponentSchema> componentSchemas)
		{
            if (dbType != DatabaseType.SqlServer)
                throw new ArgumentException("Unsupported database type: " + dbType);

			// Power through the schemas and construct a list of GRANT and SYNONYM statements
			Schema rootSchema = null;
			List<Schema> otherSchemas = new List<Schema>();

            IEnumerable<ComponentSchema> serviceSchemas = componentSchemas.Where(s => s.ComponentType == ComponentType.Service);
            // At least one Service component is required, because the root schema is taken from
            // it; without one, rootSchema would stay null below.
            if (!serviceSchemas.Any())
            {
                throw new ArgumentException("No service schema specified");
            }
 			
            foreach (var serviceComponent in serviceSchemas)
            {
                SchemaFragment rootSchemaFragment = null;
                // The first fragment of each Service component names the root schema. Every
                // Service component must agree on that name, otherwise the method throws. Its
                // later fragments become secondary schemas.
                foreach (SchemaFragment fragment in serviceComponent.Fragments)
                {
                    if (rootSchemaFragment == null)
                    {
                        rootSchemaFragment = fragment;
                        if (rootSchema == null)
                        {
                            rootSchema = new Schema(fragment.SchemaName, fragment.SynonymPrefix, fragment.GrantRole);
                        }
                        else if (rootSchemaFragment.SchemaName != rootSchema.Name)
                        {
                            throw new ArgumentException("Conflicting root schema names found");
                        }
                    }
                    else if (fragment.SchemaName != rootSchema.Name && !otherSchemas.Exists(s => s.Name == fragment.SchemaName))
                    {
                        otherSchemas.Add(new Schema(fragment.SchemaName));
                    }
                }
            }

			// Every Service fragment name is registered here, and every Sdk fragment is reassigned
			// to one of these names below, so the later lookup by SchemaName finds an entry.
			Dictionary<string, Schema> dbSchemaMap = new Dictionary<string, Schema>();
			dbSchemaMap[rootSchema.Name] = rootSchema;
			foreach (Schema schema in otherSchemas)
			{
				dbSchemaMap[schema.Name] = schema;
			}

            // Determine the default root for the synonym prefix and the GRANT statements for each component
            foreach (ComponentSchema component in componentSchemas.Where(s => s.ComponentType == ComponentType.Sdk))
            {
                foreach (SchemaFragment fragment in component.Fragments)
                {
                    // With no tag this yields null and the fragment goes to the root. With two or
                    // more tags SingleOrDefault throws InvalidOperationException.
                    string tag = fragment.Tags.SingleOrDefault();
                    if (tag != null)
                    {
                        bool found = false;
                        foreach (ComponentSchema serviceComponent in serviceSchemas)
                        {
                            foreach (SchemaFragment serviceComponentSchemafragment in serviceComponent.Fragments)
                            {
                                if (serviceComponentSchemafragment.Tags.Contains(tag))
                                {
                                    // These writes change the shared SchemaFragment objects in
                                    // place, so the ComponentSchema instances keep their resolved
                                    // placement after this call.
                                    fragment.SchemaName = serviceComponentSchemafragment.SchemaName;
                                    fragment.SynonymPrefix = serviceComponentSchemafragment.SynonymPrefix;
                                    fragment.GrantRole = serviceComponentSchemafragment.GrantRole;
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                            {
                                break;
                            }
                        }
                        if (!found)
                        {
                            // This schema fragment does not correspond to any service schema, so it will default to the root
                            tag = null;
                        }
                    }
                    if (tag == null)
                    {
                        // Not tagged - default to root schema
                        fragment.SchemaName = rootSchema.Name;
                        fragment.SynonymPrefix = rootSchema.DefaultSynonymPrefix;
                        fragment.GrantRole = rootSchema.DefaultGrantRole;
                    }
                }
            }

            // Format the DB object definitions in the loaded component schema into an SQL script
            // Also, create synonyms and GRANT EXECUTE statements for each component based on its permissions
            HashSet<string> grantRoles = new HashSet<string>();
			// Fragments are processed in list order, so library components come first. Within each
			// schema buffer, SQL from earlier components therefore precedes SQL from later ones.
			foreach (ComponentSchema cs in componentSchemas)
			{
				foreach (SchemaFragment schemaFragment in cs.Fragments)
				{
					// Roles are gathered into a set, so a role shared by several fragments is
					// created only once.
					if (schemaFragment.GrantRole != null)
					{
						grantRoles.Add(schemaFragment.GrantRole);
					}
					Schema schema = dbSchemaMap[schemaFragment.SchemaName];
					// The SQL text goes through the single-string AddLine overload, so braces in
					// it are copied literally and never read as format items.
					if (schemaFragment.RolesSql != null)
						AddLine(
							schema.RolesSql,
							ResolveSchemaNames(cs.ComponentType, rootSchema.Name, schema.Name, schemaFragment.RolesSql));

					if (schemaFragment.TypesSql != null)
						AddLine(
							schema.TypesSql,
							ResolveSchemaNames(cs.ComponentType, rootSchema.Name, schema.Name, schemaFragment.TypesSql));

					if (schemaFragment.TablesSql != null)
						AddLine(
							schema.TablesSql,
							ResolveSchemaNames(cs.ComponentType, rootSchema.Name, schema.Name, schemaFragment.TablesSql));

					if (schemaFragment.DefaultSql != null)
						AddLine(
							schema.DefaultSql,
							ResolveSchemaNames(cs.ComponentType, rootSchema.Name, schema.Name, schemaFragment.DefaultSql));

                    if (schemaFragment.InitializationSql != null)
                        AddLine(
                            schema.InitializationSql,
                            ResolveSchemaNames(cs.ComponentType, rootSchema.Name, schema.Name, schemaFragment.InitializationSql));

					// Synonyms are made only when the fragment has a prefix and at least one
					// execute entry. They live in the root schema and point at the object in the
					// fragment's schema.
					if (schemaFragment.SynonymPrefix != null && schemaFragment.ObjectsWithExecutePermission.Count > 0)
					{
						// Create the synonyms
						foreach (string name in schemaFragment.ObjectsWithExecutePermission)
						{
							if (name.StartsWith("type::", StringComparison.Ordinal))
								// Skip types, since their names in the target schema are not prefixed
								continue;
							AddSynonym(
								rootSchema.Name,
								schema.Name,
								schemaFragment.SynonymPrefix,
								name,
								schemaFragment.GrantRole,
								schema.Synonyms);
						}
					}

					// Do the permission grants
					if (schemaFragment.GrantRole != null)
					{
						foreach (string name in schemaFragment.ObjectsWithExecutePermission)
						{
							AddPermission(
								"execute",
								schemaFragment.SchemaName,
								name,
								schemaFragment.GrantRole,
								schema.Permissions);
						}
						foreach (string name in schemaFragment.ObjectsWithSelectPermission)
						{
							AddPermission(
								"select",
								schemaFragment.SchemaName,
								name,
								schemaFragment.GrantRole,
								schema.Permissions);
						}
					}

                    // Collect the patches for each component
                    if (cs.Patches != null)
                    {
                        // Patches go into the schema this fragment belongs to. A key already set
                        // by an earlier component is overwritten, so the last component wins.
                        foreach (var patch in cs.Patches)
                        {
                            schema.Patches[patch.Key] = patch.Value;
                        }
                    }
				}
			}

			// Emit the roles for safety of re-run
			StringBuilder sqlScript = new StringBuilder();
			// Roles are created ahead of every schema section, so the grant statements that follow
			// can name them.
			if (grantRoles.Count > 0)
			{
				AddHeader("Create database roles", sqlScript);
				foreach (string grantRole in grantRoles)
				{
					AddLine(sqlScript, "create role [{0}];", grantRole);
					AddLine(sqlScript, "go");
					AddLine(sqlScript);
				}
			}

            // Emit the schema grant statements        
            AddSchema(rootSchema, sqlScript, rootSchema.DefaultGrantRole);
			// The root schema is written first, then the secondary schemas in discovery order.
			// Every schema receives the root's default grant role for its view-definition grant.
			foreach (Schema schema in otherSchemas)
            {
                AddSchema(schema, sqlScript, rootSchema.DefaultGrantRole);
			}

			return sqlScript.ToString();
		}

		/// <summary>
		/// Only Sdk SQL is rewritten. For example, with root R and schema S, "select * from
		/// {Schema}.T join {RootSchema}.U" becomes "select * from S.T join R.U".
		/// </summary>
		private static string ResolveSchemaNames(ComponentType componentType, string rootSchemaName, string schemaName, string sql)
		{
			if (componentType == ComponentType.Service)
			{
				// Not needed for the service schema
				return sql;
			}
			return sql
				.Replace("{RootSchema}", rootSchemaName)
				.Replace("{Schema}", schemaName);
		}

		/// <summary>
		/// Writes one schema section in fixed order: create schema, view-definition grant, roles,
		/// types, tables, defaults, synonyms, permissions, initialization. Patches are applied to
		/// that section text before it is appended to the script.
		/// </summary>
		private static void AddSchema(
			Schema schema,
			StringBuilder sqlScript,
            string grantSchemaVerificationRole)
		{
			StringBuilder schemaSqlScript = new StringBuilder();
			AddHeader("Create database schema: " + schema.Name, schemaSqlScript);
			AddLine(schemaSqlScript, "create schema {0};", schema.Name);
			AddLine(schemaSqlScript, "go");
			AddLine(schemaSqlScript);

			// Emit the schema grant statements
            if (grantSchemaVerificationRole != null)
			{
                AddLine(schemaSqlScript, "grant view definition on schema::{0} to {1};", schema.Name, grantSchemaVerificationRole);
                AddLine(schemaSqlScript, "go");
                AddLine(schemaSqlScript);
			}

			// Empty buffers are skipped, so a schema with no content still gets its create
			// statement and grant.
			if (schema.RolesSql.Length > 0)
				AddLine(schemaSqlScript, schema.RolesSql);

			if (schema.TypesSql.Length > 0)
				AddLine(schemaSqlScript, schema.TypesSql);

			if (schema.TablesSql.Length > 0)
				AddLine(schemaSqlScript, schema.TablesSql);

			if (schema.DefaultSql.Length > 0)
				AddLine(schemaSqlScript, schema.DefaultSql);

			if (schema.Synonyms.Length > 0)
			{
				AddHeader("Create synonyms for schema: " + schema.Name, schemaSqlScript);
				schemaSqlScript.Append(schema.Synonyms);
			}
			if (schema.Permissions.Length > 0)
			{
				AddHeader("Grant permissions for schema: " + schema.Name, schemaSqlScript);
				schemaSqlScript.Append(schema.Permissions);
			}

			if (schema.InitializationSql.Length > 0)
				AddLine(schemaSqlScript, schema.InitializationSql);

            // Update the schema script per the supplied patches
            foreach (var patch in schema.Patches)
            {
                schemaSqlScript.Replace(patch.Key, patch.Value);
            }

			sqlScript.Append(schemaSqlScript);
		}

		/// <summary>
		/// The synonym name is the prefix plus the bare object name. For example, root R, schema S,
		/// prefix "x_" and name "Foo" produce "create synonym R.x_Foo for S.Foo". A name such as
		/// "Other.Foo" keeps its own schema.
		/// </summary>
		private static void AddSynonym(
			string rootSchemaName,
			string defaultSchema,
			string prefix,
			string name,
			string grantRole,
			StringBuilder sqlScript)
		{
			string schemaName;
			string objectName;
			GetObjectNames(defaultSchema, name, out schemaName, out objectName);
			string synonymName = prefix + objectName;

			AddLine(sqlScript, "create synonym {0}.{1}", rootSchemaName, synonymName);
			AddLine(sqlScript, "    for {0}.{1};", schemaName, objectName);
			AddLine(sqlScript, "go");
			AddLine(sqlScript);

			// The execute grant on the synonym is written into the same builder, so it appears in
			// the synonyms section rather than the permissions section.
			if (grantRole != null)
			{
				AddPermission("execute", rootSchemaName, synonymName, grantRole, sqlScript);
			}
		}

		/// <summary>
		/// Writes one grant statement. For example, ("execute", "S", "type::T", "r") gives "grant
		/// execute on type::S.T to r", and "Foo" gives "grant execute on object::S.Foo to r".
		/// </summary>
		private static void AddPermission(
			string permission,
			string defaultSchema,
			string name,
			string grantRole,
			StringBuilder sqlScript)
		{
			string databaseObjectType = "object";

			if (name.StartsWith("type::", StringComparison.Ordinal))
			{
				databaseObjectType = "type";
				// The first 6 characters are removed, which is exactly the length of "type::".
				name = name.Substring(6);
			}

			string schemaName;
			string objectName;
			GetObjectNames(defaultSchema, name, out schemaName, out objectName);

			AddLine(sqlScript, "grant {0} on {1}::{2}.{3}", permission, databaseObjectType, schemaName, objectName);
			AddLine(sqlScript, "    to {0};", grantRole);
			AddLine(sqlScript, "go");
			AddLine(sqlScript);
		}

		/// <summary>
		/// The name is split at its first dot: "A.B" gives schema A and object B, and "A.B.C" gives
		/// schema A and object "B.C". A name without a dot uses the default schema.
		/// </summary>
		private static void GetObjectNames(string defaultSchemaName, string name, out string schemaName, out string objectName)
		{
			int dot = name.IndexOf('.');
			if (dot < 0)
			{
				schemaName = defaultSchemaName;
				objectName = name;
				return;
			}
			schemaName = name.Substring(0, dot);
			objectName = name.Substring(dot + 1);
		}

		private static void AddHeader(string text, StringBuilder sqlScript)
		{
			AddLine(sqlScript, Divider);
			AddLine(sqlScript, "-- {0}", text);
			AddLine(sqlScript, Divider);
			AddLine(sqlScript);
		}

		/// <summary>
		/// Reads a manifest resource from the assembly that calls this method, inflates it with
		/// Deflate and deserializes a ComponentSchema from it. The caller must therefore live in
		/// the assembly that holds the resource. A missing resource yields a null stream, which
		/// DeflateStream rejects with ArgumentNullException.
		/// </summary>
		public static ComponentSchema LoadComponentSchema(string name)
		{
			using (Stream resourceStream = Assembly.GetCallingAssembly().GetManifestResourceStream(name))
			using (DeflateStream inflateStream = new DeflateStream(resourceStream, CompressionMode.Decompress))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				return (ComponentSchema)formatter.Deserialize(inflateStream);
			}
		}

		/// <summary>
		/// Per-schema buffers that LinkComponentSchemas fills and AddSchema writes out, one
		/// instance per distinct schema name.
		/// </summary>
		private class Schema
		{
			internal readonly string Name;
			internal readonly string DefaultSynonymPrefix;
            internal readonly string DefaultGrantRole;
			internal readonly StringBuilder RolesSql = new StringBuilder();
			internal readonly StringBuilder TypesSql = new StringBuilder();
			internal readonly StringBuilder TablesSql = new StringBuilder();
			internal readonly StringBuilder DefaultSql = new StringBuilder();
			internal readonly StringBuilder Synonyms = new StringBuilder();
			internal readonly StringBuilder Permissions = new StringBuilder();
            internal readonly StringBuilder InitializationSql = new StringBuilder();            
            internal readonly IDictionary<string, string> Patches = new Dictionary<string, string>();

            /// <summary>
            /// Used only for the root schema; its prefix and role become the defaults for untagged
            /// Sdk fragments and the view-definition grantee.
            /// </summary>
            internal Schema(string name, string synonymPrefix, string grantRole)
			{
				Name = name;
				DefaultSynonymPrefix = synonymPrefix;
				DefaultGrantRole = grantRole;
			}

            /// <summary>
            /// Secondary schemas leave the default prefix and role null; only the root's defaults
            /// are ever read.
            /// </summary>
            internal Schema(string name)
            {
                Name = name;
            }
		}

		private static string LoadResource(string name)
		{
			var assembly = Assembly.GetExecutingAssembly();
            Encoding windows1252Encoding = Encoding.GetEncoding("Windows-1252");

            // The Type overload scopes the resource name to SqlBuilder's namespace, so a name such
            // as "SqlServer.CommonPreamble.sql" is looked up under Obrotro.Fma.Sdk.Dal. The text
            // is decoded as Windows-1252.
            using (Stream resourceStream = assembly.GetManifestResourceStream(typeof(SqlBuilder), name))
			using (StreamReader reader = new StreamReader(resourceStream, windows1252Encoding))
			{
				return reader.ReadToEnd();
			}
		}

        /// <summary>
        /// Serializes the SID to its binary form and writes it as uppercase hex. For example, bytes
        /// 01 05 become "01-05" from BitConverter, then "0105", then "0x0105".
        /// </summary>
        private static string ConvertAccountSidToHex(SecurityIdentifier accountSid)
        {
            byte[] data = new byte[accountSid.BinaryLength];
            accountSid.GetBinaryForm(data, 0);
            return "0x" + BitConverter.ToString(data).Replace("-", "");
        }

		/// <summary>
		/// This is the formatting overload: format items are filled with invariant culture, so
		/// literal braces in format would have to be doubled.
		/// </summary>
		private static void AddLine(this StringBuilder text, string format, params string[] args)
		{
			text.AppendFormat(CultureInfo.InvariantCulture, format, args);
			text.Append(NewLine);
		}

		/// <summary>
		/// Calls with a single string argument bind here rather than to the params form, which is
		/// why SQL text and the divider are appended verbatim.
		/// </summary>
		private static void AddLine(this StringBuilder text, string line)
		{
			text.Append(line);
			text.Append(NewLine);
		}

		private static void AddLine(this StringBuilder text, StringBuilder line)
		{
			text.Append(line);
			text.Append(NewLine);
		}

		private static void AddLine(this StringBuilder text)
		{
			text.Append(NewLine);
		}
	}
}
