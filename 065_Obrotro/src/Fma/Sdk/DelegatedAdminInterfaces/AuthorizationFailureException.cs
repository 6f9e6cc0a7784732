namespace Obrotro.Fma.Sdk.DelegatedAdminInterfaces
{
    using System;

    /// <summary>The permission of an operation could not be checked, so it is refused.</summary>
    [Serializable]
    public class AuthorizationFailureException : Exception
    {
        public AuthorizationFailureException(string message, string operation)
            : base(message)
        {
            this.Operation = operation;
        }

        public AuthorizationFailureException(string message, string operation, Exception innerException)
            : base(message, innerException)
        {
            this.Operation = operation;
        }

        public string Operation { get; }
    }
}
