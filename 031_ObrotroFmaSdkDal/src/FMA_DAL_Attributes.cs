/*
 * Declares the enums and attributes that mark data-access methods and their parameters.
 * DALAttribute goes on a method: it picks a Call kind and sets transaction, tracing and
 * result-shape options. The parameter attributes carry SQL names, DbTypes, sizes, trace tokens,
 * table-valued parameter types and value checks. Several options are stored as nullable fields.
 * Each has a plain property whose getter reads .Value, which throws when the option was never set,
 * and a matching "Setting" property that returns the raw nullable, so readers can tell "unset"
 * from false.
 */
using System;
using System.Data;

namespace Obrotro.Fma.Sdk.Dal
{
	#region AttributeTarget enum

	/// <summary>
	/// Read through GenAttributeAttribute.Target, where All is the value reported when no target
	/// was assigned.
	/// </summary>
	public enum AttributeTarget
	{
		All,
		Wrapper,
		TransactionBody
	}

	#endregion

	#region Call enum

	/// <summary>
	/// The parameterless DALAttribute constructor selects SqlInt from this list; any other member
	/// has to be passed to the other constructor.
	/// </summary>
	public enum Call
	{
		ExceptionWrapper,
		TransactionWrapper,
		SqlVoid,
		SqlBoolean,
        SqlInt,
		SqlQuery,
		SqlQueryRetValue,
		NonQuery,
		Scalar,
		Reader,
		Table,
		Insert,
		Select,
	}
	#endregion

	#region DALAttribute class
	/// <summary>
	/// At most one per method. Call is set only by a constructor because its setter is private, so
	/// a named argument cannot change it.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method, AllowMultiple = false )]
	public sealed class DALAttribute : Attribute
	{
		public DALAttribute()
		{
			Call = Call.SqlInt;
		}

		public DALAttribute( Call call )
		{
			Call = call;
		}
	    
		/// <summary>
		/// The three nullable fields stay null until their property is assigned. The plain getters
		/// then throw InvalidOperationException, so check the matching Setting property first.
		/// </summary>
		private bool? epilog;

		private bool? txBodyOnly;

		public bool Internal { get; set; }

		private bool? passTxToReader;

		/// <summary>
		/// Left unassigned, this is FenvavelTxOptions.None (0), the enum default.
		/// </summary>
		public FenvavelTxOptions TxOptions { get; set; }

		public Call Call { get; private set; }

		/// <summary>
		/// Left unassigned, this is MethodTracing.Default, the first member and value 0.
		/// </summary>
		public MethodTracing Tracing { get; set; }

		public bool SingleRow { get; set; }

		public bool MultipleResults { get; set; }

		/// <summary>
		/// For example, [DAL(Call.Scalar, Epilog = true)] makes EpilogSetting true. Without the
		/// named argument EpilogSetting is null and reading Epilog throws.
		/// </summary>
		public bool Epilog
		{
			get { return epilog.Value; }
			set { epilog = value; }
		}

		public bool? EpilogSetting
		{
			get { return epilog; }
		}

		public bool TransactionBodyOnly
		{
			get { return txBodyOnly.Value; }
			set { txBodyOnly = value; }
		}

		public bool? TransactionBodyOnlySetting
		{
			get { return txBodyOnly; }
		}

		public bool PassTxToReader
		{
			get { return passTxToReader.Value; }
			set { passTxToReader = value; }
		}

		public bool? PassTxToReaderSetting
		{
			get { return passTxToReader; }
		}
	}
	#endregion

	#region TraceInOutAttribute class
	/// <summary>
	/// Built with the parameterless constructor, Token is null. The same holds for TraceIn and
	/// TraceOut below.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class TraceInOutAttribute : Attribute
	{
		public TraceInOutAttribute()
		{
		}

		public TraceInOutAttribute( string token )
		{
			this.token = token;
		}

		private readonly string token;

		public string Token
		{
			get { return token; }
		}
	}
	#endregion

	#region TraceInAttribute class
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class TraceInAttribute : Attribute
	{
		public TraceInAttribute()
		{
		}

		public TraceInAttribute( string token )
		{
			this.token = token;
		}

		private readonly string token;

		public string Token
		{
			get { return token; }
		}
	}
	#endregion

	#region TraceOutAttribute class
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class TraceOutAttribute : Attribute
	{
		public TraceOutAttribute()
		{
		}

		public TraceOutAttribute( string token )
		{
			this.token = token;
		}

		private readonly string token;

		public string Token
		{
			get { return token; }
		}
	}
	#endregion

	#region SqlTvpAttribute class
	/// <summary>
	/// Attaches a table-valued parameter type name to a parameter, with an optional name.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class SqlTvpAttribute : Attribute
	{
		public SqlTvpAttribute( string name, string typeName )
		{
			this.name = name;
			this.typeName = typeName;
		}

		/// <summary>
		/// Only the type name is given here, so Name stays null.
		/// </summary>
		public SqlTvpAttribute( string typeName )
		{
			this.typeName = typeName;
		}

		private readonly string name;

		private readonly string typeName;

		public string Name
		{
			get { return name; }
		}

		public string TypeName
		{
			get { return typeName; }
		}
	}
	#endregion

	#region SqlAttribute class
	/// <summary>
	/// Each constructor leaves out whatever it is not given: name stays null and the DbType stays
	/// unset.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class SqlAttribute : Attribute
	{
		public SqlAttribute( string name )
		{
			this.name = name;
		}

		public SqlAttribute( string name, DbType dbType )
		{
			this.name = name;
			this.dbType = dbType;
		}

		public SqlAttribute( DbType dbType )
		{
			this.dbType = dbType;
		}

		public SqlAttribute()
		{
		}

		private readonly string name;

		/// <summary>
		/// Null until a constructor or the DBType setter assigns it. DBTypeSetting exposes the
		/// null, whereas DBType throws on it.
		/// </summary>
		private DbType? dbType;

		/// <summary>
		/// -1 means no size was given. The setter below cannot store it again, because it rejects
		/// every value below 1.
		/// </summary>
		private int size = -1;

		public string Name
		{
		    get { return name; }
		}
		
		public DbType DBType
		{
			get { return dbType.Value; }
		    set { dbType = value; }
		}

		public DbType? DBTypeSetting
		{
			get { return dbType; }
		}
		
		public int Size
		{
			get { return size; }
			
		    set
		    {
		        // For example, Size = 0 or Size = -1 throws ArgumentException, and Size = 50 is
		        // stored.
		        if (value < 1)
		            throw new ArgumentException( "Size must be > 0" );
		        size = value;
		    }
		}
	}
	#endregion

	#region NotNullAttribute class
	/// <summary>
	/// Like NEZero and GTZero below, this marker takes no arguments; only its presence on a
	/// parameter carries meaning.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class NotNullAttribute : Attribute
	{
		public NotNullAttribute()
		{
		}
	}
	#endregion

	#region NEZeroAttribute class
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class NEZeroAttribute : Attribute
	{
		public NEZeroAttribute()
		{
		}
	}
	#endregion

	#region GTZeroAttribute class
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class GTZeroAttribute : Attribute
	{
		public GTZeroAttribute()
		{
		}
	}
	#endregion

    #region ValidateAttribute class
	/// <summary>
	/// Carries a name, given to the constructor, for a parameter check; it is fixed once built.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class ValidateAttribute : Attribute
	{
		public ValidateAttribute( string name )
		{
		    Name = name;
		}

	    public string Name { get; private set; }
	}
	#endregion

	#region PassToReaderAttribute class
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class PassToReaderAttribute : Attribute
	{
		public PassToReaderAttribute()
		{
		}
	}
	#endregion

	#region TranslateAttribute class
	/// <summary>
	/// Holds a function name, fixed at construction.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class TranslateAttribute : Attribute
	{
		public TranslateAttribute( string functionName )
		{
			FunctionName = functionName;
		}

		public string FunctionName { get; private set; }
	}
	#endregion

	#region ConditionalUponAttribute class

	/// <summary>
	/// Holds a condition name, fixed at construction.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false )]
	public sealed class ConditionalUponAttribute : Attribute
	{
		public ConditionalUponAttribute( string conditionName )
		{
			ConditionName = conditionName;
		}

		public string ConditionName { get; private set; }
	}

	#endregion

	#region GenAttributeAttribute class

	/// <summary>
	/// Can be placed several times on a method or interface, each instance holding one attribute
	/// string.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true )]
	public sealed class GenAttributeAttribute : Attribute
	{
		public GenAttributeAttribute( string attribute )
		{
			Attribute = attribute;
		}

		public string Attribute { get; private set; }

	    private AttributeTarget? target;

	    public AttributeTarget Target
		{
			// Unlike Epilog and the other plain getters in DALAttribute, this one does not throw
			// when unset; it falls back to All, while TargetSetting still reports null.
			get { return target.HasValue ? target.Value : AttributeTarget.All; }
		    set { target = value; }
		}

		public AttributeTarget? TargetSetting
		{
			get { return target; }
		}
	}

	#endregion

	#region SQLDefineAttribute class

	/// <summary>
	/// Allowed on enum declarations only, and holds the prefix given to the constructor.
	/// </summary>
	[AttributeUsage( AttributeTargets.Enum, AllowMultiple = false )]
	public sealed class SQLDefineAttribute : Attribute
	{
		public SQLDefineAttribute( string prefix )
		{
			Prefix = prefix;
		}

		public string Prefix { get; private set; }
	}

	#endregion

	#region FenvavelTxOptions enum

	/// <summary>
	/// Flags: options combine bitwise, e.g. NoTransaction | ReadOnly is 0x09; None (0) means no
	/// option is set.
	/// </summary>
	[Flags]
	public enum FenvavelTxOptions
	{
		None						= 0x00,
		NoTransaction				= 0x01,
		IdempotentInsert			= 0x02,
		ReaperAction				= 0x04,
		ReadOnly					= 0x08
	}

	#endregion

	#region MethodTracing enum

	/// <summary>
	/// Enum representing the tracing to generate for the method
	/// </summary>
	public enum MethodTracing
	{
		/// <summary>
		/// Generated tracing matches tracing declared on parameters
		/// </summary>
		Default,

		/// <summary>
		/// Generated tracing shows parameter data on method in and method out.  This is the safest option
		/// for trace collection
		/// </summary>
		InOut,

		/// <summary>
		/// Generated tracing shows parameter data on method in, but not method out
		/// </summary>
		InOnly,

		/// <summary>
		/// Generated tracing shows parameter data on method out, but not method in
		/// </summary>
		OutOnly,

		/// <summary>
		/// Generated tracing does NOT include parameter data
		/// </summary>
		None,
	}

	#endregion
}
