namespace Obrotro.Fma.Sdk.Filtering
{
    /// <summary>How a common get ended.</summary>
    public enum FilteringStatus
    {
        Success,

        NoScopesAccessible,

        RequestedEnumerationNotSupported
    }
}
