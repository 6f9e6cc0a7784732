/*
 * Loads a .NET assembly with Mono.Cecil and records, at construction, which native libraries its
 * P/Invoke methods import and with what marshalling settings. The constructor switches the current
 * directory to the file's folder, reads the assembly, then walks every type of every module,
 * removes duplicate methods and groups each P/Invoke method's details under its lowercased native
 * module name. The properties then read this stored grouping and the main module's assembly
 * references, and nothing is recomputed after construction. The loaded assembly can also be turned
 * into a byte array through binary serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Mono.Cecil;
using System.Runtime.InteropServices;

namespace BriveTor.ASM.Tools.PEDotNumper
{	
	internal class AttributeSnapshot
	{
		/// <summary>
		/// Settings of one P/Invoke import, stored in read-only fields that are set once by the
		/// constructor.
		/// </summary>
		internal class ImportedFunction
		{
			// only valid for P-Invoke
			public readonly bool _exact_spelling;	
			public readonly CharSet _char_set;
			public readonly string _entry_point;
			public readonly bool _best_fit_mapping;

			public ImportedFunction(bool exact_spelling, CharSet char_set, string entry_point, bool best_fit_mapping)
			{
				_exact_spelling = exact_spelling;
				_char_set = char_set;
				_entry_point = entry_point;
				_best_fit_mapping = best_fit_mapping;
			}
		}
		
		private string _path_file;
		private AssemblyDefinition _assembly;
		private Dictionary<string, List<ImportedFunction>> _unmanged_references;
		private global::Mono.Collections.Generic.Collection<TypeDefinition> _exported_types;
					
		internal AttributeSnapshot(string path_file)
		{
			// The process-wide current directory is switched to the file's folder before loading,
			// and it stays changed after the constructor returns.
			_path_file = path_file;			
			//we don't need the project dir we just need the file and directory			
			Directory.SetCurrentDirectory(Path.GetDirectoryName(_path_file));
			// On a load failure the path and message go to standard error and the exception is
			// rethrown, so no snapshot is built.
			try
			{				
				_assembly = AssemblyDefinition.ReadAssembly(_path_file);					
			}
			catch(Exception ex)
			{
				System.Console.Error.WriteLine(string.Format("Failed to load assembly [{0}]", _path_file));
				System.Console.Error.WriteLine(string.Format("Exception [{0}]",ex.Message));				
				throw ex;
			}
			// The unmanaged references are computed once here, and the properties below only read
			// the result.
			_unmanged_references = DetermineUnmangedReferences(_assembly);			
			_exported_types = _assembly.MainModule.Types;
			
		}
		
		/// <summary>
		/// Gathers methods from every type of every module, including nested types through
		/// GetTypes, then passes them to AnalyseMethods, which fills the returned dictionary.
		/// </summary>
		private static Dictionary<string, List<ImportedFunction>> DetermineUnmangedReferences(AssemblyDefinition assembly)
		{
			var retval = new Dictionary<string, List<AttributeSnapshot.ImportedFunction>>();
			var modules = assembly.Modules;
			var assemplyname = assembly.MainModule.Name;
			Dictionary<string, MethodDefinition> all_methods = new Dictionary<string, MethodDefinition>();
			foreach (var module in modules) {				
				foreach (var type in module.GetTypes()) {					
					foreach (var method in type.Methods) {
						string type_name = method.DeclaringType.Name;
						string method_name = method.ToString();

						//ensure that all methods are unique
						string uniqueidentifier = type_name + method_name;
						// The key is the declaring type's short name followed by the method's
						// ToString text. A later method with the same key is skipped, so only the
						// first one seen is analysed.
						if (!all_methods.ContainsKey(uniqueidentifier)) {
							all_methods.Add(uniqueidentifier, method);
						}
					}
				}
			}

			AnalyseMethods(all_methods, retval); 
			
			return retval;
		}
		
		private static void AnalyseMethods(Dictionary<string, MethodDefinition> all_methods, Dictionary<string, List<ImportedFunction>> imported_file_functions)
		{
			foreach(var aggregated_method in all_methods.Values)
			{
				// Only methods that carry P/Invoke info are recorded. The native module name is
				// lowercased, so "Kernel32.dll" and "kernel32.dll" share one group.
				if (aggregated_method.PInvokeInfo != null && aggregated_method.HasPInvokeInfo) {					
					//pinvokes						
					string filename = aggregated_method.PInvokeInfo.Module.Name.ToString().ToLower();
										
					bool doesPreserveSigs = true;
					bool isExactSpelling = true;															
					string entryPoint = null;											
					CharSet charSet = CharSet.None;					

					entryPoint = aggregated_method.PInvokeInfo.EntryPoint;
					
					// The flags are tested in order and the last one that is set wins. If no flag
					// is set, charSet stays CharSet.None.
					if (aggregated_method.PInvokeInfo.IsCharSetAnsi)
					{
						charSet = CharSet.Ansi;
					}
					if (aggregated_method.PInvokeInfo.IsCharSetAuto)
					{
						charSet = CharSet.Auto;
					}
					if(aggregated_method.PInvokeInfo.IsCharSetUnicode)
					{
						charSet = CharSet.Unicode;
					}
					if(aggregated_method.PInvokeInfo.IsCharSetNotSpec)
					{
						charSet = CharSet.None;
					}
					// Exact spelling is taken from the no-mangle flag of the import.
					isExactSpelling = aggregated_method.PInvokeInfo.IsNoMangle;
					
					//we need to handle multiple referneces to the same file				
					ImportedFunction newfunction =  new ImportedFunction(isExactSpelling, 
					                                                     charSet, 
					                                                     entryPoint, 
					                                                     aggregated_method.PInvokeInfo.IsBestFitEnabled);
					
					// Each method appends a new entry, so the same entry point imported twice from
					// one library appears twice in that library's list.
					if (!imported_file_functions.ContainsKey(filename))
					{
						List<ImportedFunction> methods = new List<ImportedFunction>();
						methods.Add(newfunction);
						imported_file_functions.Add(filename,methods);					
					}
					else
					{
						imported_file_functions[filename].Add(newfunction);
					}																										
				}											
			}
		}					
		
		/// <summary>
		/// Returns true if the file has P/Invoke declarations.
		/// </summary>
		public bool HasUnmanagedReferences
		{
			get
			{
				return _unmanged_references.Count > 0  ;
			}
		}
		
		/// <summary>
		/// Returns the P/Invoke references for the file.
		/// </summary>
		public IEnumerable<KeyValuePair<string, List<AttributeSnapshot.ImportedFunction>>> UnmanagedReferences
		{
			get
			{
				// Wraps the dictionary in an iterator, so callers receive only an enumerable of
				// its library-to-imports pairs.
				foreach(var item in _unmanged_references.AsEnumerable())				
					yield return item;
				
			}
		}
		
		/// <summary>
		/// Returns true if the file has assembly depedencies.
		/// </summary>
		public bool HasManagedReferences
		{
			get
			{
				return _assembly.MainModule.HasAssemblyReferences;
			}
		}
		
		/// <summary>
		/// Returns the assembly dependencies for the file.
		/// </summary>
		public global::Mono.Collections.Generic.Collection<AssemblyNameReference> ManagedReferences
		{
			get
			{
				return _assembly.MainModule.AssemblyReferences;
			}
		}

		public bool FromGAC
		{
			get
			{
				return false;
			}
		}
					
		
		/// <summary>
		/// Returns the binary-serialized assembly. It returns an empty array when no assembly is
		/// loaded or serialization throws, and the exception is discarded.
		/// </summary>
		public byte[] SerialiseAssemblyInfo()
		{
			try {
				if(_assembly != null)
				{
				//serialise the assembly def
						BinaryFormatter bf = new BinaryFormatter();
						using (MemoryStream str = new MemoryStream())
						{
							bf.Serialize(str,_assembly);
							return str.ToArray();											
						}
				}
			}
			catch(Exception) {
			
			}
			return new byte[]{};
		
		}
	}


}
