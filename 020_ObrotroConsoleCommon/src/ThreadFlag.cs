/*
 * Marks a named flag as active on the current thread while a ThreadFlag instance lives, so methods
 * called further down can test it with IsSet. Each thread keeps a count per name: construction
 * increments it and disposal decrements it, removing the name at zero. Nested flags with the same
 * name therefore stay set until the outermost one is disposed.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// A Thread Flag allows one method to pass info to another another method that it calls,
    /// without passing anything explicitly to the second method.
    /// </summary>
    public class ThreadFlag : IDisposable
    {
        public const string RunBackgroundTask = "RBT";

        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, starting as null, so the constructor
        /// creates it when first needed.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, int> _threadFlags;

        private readonly string _flagName;

        private bool _isDisposed;

        public ThreadFlag(string flagName)
        {
            _flagName = flagName;
            if (_threadFlags == null) _threadFlags = new Dictionary<string, int>();
            if (!_threadFlags.ContainsKey(flagName))
            {
                _threadFlags.Add(flagName, 1);
            }
            else
            {
                _threadFlags[flagName]++;
            }
        }

        /// <summary>
        /// Check if the flag is set
        /// </summary>
        public static bool IsSet(string flagName)
        {
            return _threadFlags != null && _threadFlags.ContainsKey(flagName);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                int flagCount;
                // The finalizer passes false, so only explicit disposal on the creating thread
                // clears the flag.
                if (disposing && _threadFlags.TryGetValue(_flagName, out flagCount))
                {
                    if (flagCount > 1)
                    {
                        _threadFlags[_flagName]--;
                    }
                    else
                    {
                        _threadFlags.Remove(_flagName);
                    }
                }
                _isDisposed = true;
            }
        }

        ~ThreadFlag()
        {
            Dispose(false);
        }
    }
}
