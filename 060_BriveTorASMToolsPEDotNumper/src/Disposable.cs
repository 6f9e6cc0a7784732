using System;

namespace BriveTor.ASM.Tools.PEDotNumper
{

	/// <summary>
	/// The type parameter T is not used in this class.
	/// </summary>
	public class Disposable<T> : IDisposable
	{
		bool _disposed;
		/// <summary>
		/// You can implement custom disposable code by overriding 
		/// these Dispose* methods on derived class, without having to re-write 
		/// the common dispose pattern.
		/// </summary>
		public void Dispose()
		{
			// The lock makes concurrent Dispose calls run one after another, so the disposal hooks
			// run only once.
			lock (this)
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Managed cleanup runs only on an explicit Dispose. Unmanaged cleanup runs on any first
		/// call. Calls after the first do nothing.
		/// </summary>
		void Dispose(bool in_dispose)
		{
			if (!_disposed)
			{
				if (in_dispose)
					DisposeManaged();

				DisposeUnmanaged();
				_disposed = true;
			}
		}

		/// <summary>
		/// Override these in a derived class. Each one runs at most once for each instance.
		/// </summary>
		protected virtual void DisposeManaged()
		{

		}

		protected virtual void DisposeUnmanaged()
		{

		}

	}
}
