using System.Collections.Generic;
using BriveTor.ASM.Tools.PEDotNumper.MethodParams;
using Mono.Cecil;

namespace BriveTor.ASM.Tools.PEDotNumper
{
	/// <summary>
	/// Generic class which can be used to aid xml reporter to mark up a method signature and
	/// its compile time parameters if any. Really only used by the reflection source scanning
	/// at the moment.
	/// </summary>
	public class DotNetMethodCallInfo
	{
		/// <summary>
		/// This is the full method signature passed into the reflection call,
		/// i.e "System.Reflection.Assembly.LoadFrom"
		/// </summary>
		public string MethodCall { get; private set; }

		/// <summary>
		/// This is a list of compile time parameters to the method which have been specified yet
		/// </summary>
		private List<DotNetArgumentBase> _parameters;
		/// <summary>
		/// The list is created on first access, so this never returns null.
		/// </summary>
		public List<DotNetArgumentBase> Parameters 
		{ 
			get
			{
				return _parameters ?? (_parameters = new List<DotNetArgumentBase>());
			}
		}

		public DotNetMethodCallInfo(string methodSignature)
		{
			this.MethodCall = methodSignature;
		}

		/// <summary>
		/// Starts the parameter list with a single known argument. More arguments can be added
		/// through Parameters.
		/// </summary>
		public DotNetMethodCallInfo(string methodSignature, DotNetArgumentBase parameter)
			: this(methodSignature)
		{
			Parameters.Add(parameter);
		}
	}

	
}
