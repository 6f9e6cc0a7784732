namespace Obrotro.Fma.Sdk.Filtering
{
    using System;

    /// <summary>The filter criteria of a common get don't fit its query schema.</summary>
    [Serializable]
    public class FilteringException : Exception
    {
        public FilteringException(string message)
            : base(message)
        {
        }
    }
}
