/*
 * Carries one schema's share of a component: the target schema name, its tags, synonym prefix and
 * grant role, the SQL text for roles, types, tables, defaults and initialization, and the names to
 * grant execute or select on. SchemaName, SynonymPrefix and GrantRole keep public setters because
 * SqlBuilder overwrites them on Sdk fragments, moving each one to a tagged Service fragment's
 * schema or to the root schema.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fma.Sdk.Dal
{
	[Serializable]
	public class SchemaFragment
	{
		public SchemaFragment(
			string schemaName,
            ICollection<string> tags,
			string synonymPrefix,
            string grantRole,
			string rolesSql,
			string typesSql,
			string tablesSql,
			string defaultSql,
			string initializationSql,
			IList<string> objectsWithExecutePermission,
			IList<string> objectsWithSelectPermission)
		{
			SchemaName = schemaName;
			Tags = tags;
			SynonymPrefix = synonymPrefix;
            GrantRole = grantRole;
			RolesSql = rolesSql;
			TypesSql = typesSql;
			TablesSql = tablesSql;
			DefaultSql = defaultSql;
			InitializationSql = initializationSql;
			ObjectsWithExecutePermission = objectsWithExecutePermission;
            ObjectsWithSelectPermission = objectsWithSelectPermission;

		}

		public string SchemaName { get; set; }

		/// <summary>
		/// For an Sdk fragment at most one tag is allowed, because SqlBuilder reads it with
		/// SingleOrDefault; Service fragments may carry several tags to match against.
		/// </summary>
		public ICollection<string> Tags { get; private set; }

		public string SynonymPrefix { get; set; }

        public string GrantRole { get; set; }

		public string RolesSql { get; private set; }

		public string TypesSql { get; private set; }

		public string TablesSql { get; private set; }

		public string DefaultSql { get; private set; }

        public string InitializationSql { get; private set; }

		/// <summary>
		/// Entries may start with "type::" to mark a type rather than an object, and may be written
		/// "schema.name" to point outside the fragment's schema.
		/// </summary>
		public IList<string> ObjectsWithExecutePermission { get; private set; }

        public IList<string> ObjectsWithSelectPermission { get; private set; }
	}
}
