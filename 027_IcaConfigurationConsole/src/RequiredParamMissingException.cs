using System;

namespace Obrotro.Ica.Tools
{
    /// <summary>A switch that the chosen execution mode needs was not given.</summary>
    public class RequiredParamMissingException : ArgumentException
    {
        public RequiredParamMissingException(string paramName)
            : base(paramName, paramName)
        {
        }
    }
}
