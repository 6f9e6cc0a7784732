using System;
using System.Collections.Generic;

namespace Obrotro.Console.Common
{
	/// <summary>
	/// Container to return the differences between two lists.
	/// </summary>
	/// <typeparam name="T">Type of the list</typeparam>
	public class ListDifferences<T>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="added">Items that where added</param>
		/// <param name="removed">Items that were removed</param>
		public ListDifferences(IList<T> added, IList<T> removed)
		{
			// The lists are stored as given, not copied; the private setters mean only this
			// constructor assigns them.
			Added = added;
			Removed = removed;
		}

		/// <summary>
		/// Items that where added
		/// </summary>
		public IList<T> Added
		{
			get;
			private set;
		}

		/// <summary>
		/// Items that where removed
		/// </summary>
		public IList<T> Removed
		{
			get;
			private set;
		}
	}
}
