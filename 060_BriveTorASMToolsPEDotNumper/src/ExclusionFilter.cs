/*
 * Holds two lists: names of method sources and of methods to exclude.
 */
using System.Collections.Generic;

namespace BriveTor.ASM.Tools.PEDotNumper{
	public class ExclusionFilter
	{
		public List<string> ExcludedMethodSources = new List<string>();
		public List<string> ExcludedMethods = new List<string>();
	}
}
