// Stand-in for PowerShell's error records and the exceptions that the App-V code catches.
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public enum ErrorCategory { NotSpecified = 0, ObjectNotFound = 13, InvalidArgument = 5, ResourceExists = 9, InvalidOperation = 6 }

    public class ErrorDetails
    {
        public ErrorDetails(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString()
        {
            return Message;
        }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            // PowerShell's CategoryInfo is an ErrorCategoryInfo object with a Category property,
            // but here it is the bare ErrorCategory value.
            CategoryInfo = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; }

        public string FullyQualifiedErrorId { get; }

        public ErrorCategory CategoryInfo { get; }

        public object TargetObject { get; }

        public ErrorDetails ErrorDetails { get; set; }

        public override string ToString()
        {
            return ErrorDetails?.Message ?? Exception.Message;
        }
    }

    /// <summary>
    /// This carries no ErrorRecord, unlike PowerShell's RuntimeException, which exposes one.
    /// </summary>
    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message) { }

        public RuntimeException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class ItemNotFoundException : RuntimeException
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class CmdletInvocationException : RuntimeException
    {
        public CmdletInvocationException(string message) : base(message) { }
    }

    public class GetValueInvocationException : RuntimeException
    {
        public GetValueInvocationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MethodInvocationException : RuntimeException
    {
        public MethodInvocationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SetValueException : RuntimeException
    {
        public SetValueException(string message) : base(message) { }
    }

    namespace Remoting
    {
        public class PSRemotingTransportException : RuntimeException
        {
            public PSRemotingTransportException(string message) : base(message) { }
        }
    }

    namespace Runspaces
    {
        public class InvalidRunspaceStateException : SystemException
        {
            public InvalidRunspaceStateException(string message) : base(message) { }
        }
    }

    namespace Language
    {
        public static class CodeGeneration
        {
            /// <summary>Doubles each single quote (and its typographic forms), as a single-quoted string needs.</summary>
            public static string EscapeSingleQuotedStringContent(string value)
            {
                var builder = new Text.StringBuilder(value.Length);
                foreach (var c in value)
                {
                    builder.Append(c);
                    if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    {
                        builder.Append(c);
                    }
                }

                return builder.ToString();
            }
        }
    }
}
