using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using Obrotro.Console.Common.Properties;
using Unity;
using System.Security.Cryptography.X509Certificates;

namespace Obrotro.Console.Common
{
	/// <summary>
	/// Debug aid that flags waits on threads marked as unable to block.
	/// </summary>
	public static class UnsafeThreadHelper
	{
		private static UnsafeThreadHandler _callback = DefaultUnsafeThreadHandler;

		/// <summary>
		/// ThreadStatic gives each thread its own flag, which starts false.
		/// </summary>
		[ThreadStatic]
		private static bool _threadIsUnsafeToWaitOn;

		/// <summary>
		/// Conditional("DEBUG") removes the calls from callers compiled without DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		public static void MarkThreadAsUnsafeToWait()
		{
			_threadIsUnsafeToWaitOn = true;
		}

		[Conditional("DEBUG")]
		public static void VerifyOnSafeThread()
		{
			if (_threadIsUnsafeToWaitOn)
			{
				if (_callback != null)
				{
					_callback(StackTraceHelper.GetStackTrace(typeof(UnsafeThreadHelper))); // let the externally-defined callback handle it if we can find it
				}
				else
				{
					throw new InvalidOperationException("Attempt to wait on an unsafe thread"); // otherwise, throw an exception
				}
			}
		}

		[Conditional("DEBUG")]
		public static void SetUnsafeThreadHandler(UnsafeThreadHandler callback)
		{
			// Null restores the default handler, which throws.
			_callback = callback ?? DefaultUnsafeThreadHandler;
		}

		/// <summary>
		/// This method is not conditional, so it runs in every build.
		/// </summary>
		public static void InvokeSafeToBlock(Action action)
		{
			// Keep track of whether we're
			// on an unsafe thread.
			
			bool isUnsafe = _threadIsUnsafeToWaitOn;

			// Mark that this thread can bloc, then
			// dispatch our safe-blocking scenario
			
			try
			{
				// The flag is cleared for the action; finally restores the earlier value even if
				// it throws, which keeps nested calls correct.
				_threadIsUnsafeToWaitOn = false;
				action();
			}
			finally
			{
				// Restore our thread state.
				
				_threadIsUnsafeToWaitOn = isUnsafe;
			}
		}

		private static void DefaultUnsafeThreadHandler(string stackTrace)
		{
			throw new InvalidOperationException("Attempt to wait on an unsafe thread");
		}
	}

	public class UserCredentials : IDisposable
	{
		public UserCredentials(string userName, SecureString password)
		{
			// An empty name is rejected the same way as null.
			if (string.IsNullOrEmpty(userName))
				throw new ArgumentNullException("userName");
			if (password == null)
				throw new ArgumentNullException("password");

			// try parting it into parts. Then we'll know what the full name really is.
			var parts = userName.Split('\\');
			if (parts.Length == 2)
			{
				Domain = parts[0];
				UserName = parts[1];
			}
			else
			{
				UserName = userName;
			}
			// The caller's SecureString is held by reference and disposed with this object.
			Password = password;
			// FullName is the input exactly as given.
			FullName = userName;  //username param is always a fully qualified user name,  Do not force domain into it. Let Server side figure it out.
		}

		/// <summary>
		/// Leaves every property null.
		/// </summary>
		public UserCredentials()
		{ }

		public string UserName { get; private set; }

		public string Domain { get; private set; }

		public SecureString Password { get; private set; }


		public string FullName { get; private set; }


		#region IDisposable implementation

		/// <summary>
		/// Dispose Method
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose Method
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (_disposed)
			{   //Dispose has already been called.
				return;
			}

			// On the finalizer path Password is left alone, since it may already have been
			// finalized.
			if (disposing)
			{
				//Dispose any assets that need to be disposed here
				if (Password != null)
				{
					Password.Dispose();
				}
			}

			// don't allow it to be disposed multiple times.
			_disposed = true;
		}

		private bool _disposed;

		/// <summary>
		/// Finalizer
		/// </summary>
		~UserCredentials()
		{
			Dispose(false);
		}
		#endregion

	}
}
