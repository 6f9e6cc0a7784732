using System;
using System.Diagnostics;
using System.Linq;

namespace Obrotro.Console.Common
{
    public static class StackTraceHelper
    {
        /// <summary>The current stack trace from the first frame outside <paramref name="skipType"/> and this helper.</summary>
        public static string GetStackTrace(Type skipType)
        {
            var frames = new StackTrace(true).GetFrames() ?? new StackFrame[0];
            return string.Concat(frames
                .Where(f => f.GetMethod() != null)
                .SkipWhile(f => f.GetMethod().DeclaringType == typeof(StackTraceHelper) || f.GetMethod().DeclaringType == skipType)
                .Select(f => new StackTrace(f).ToString()));
        }
    }
}
