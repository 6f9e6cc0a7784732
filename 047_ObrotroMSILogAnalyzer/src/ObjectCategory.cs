namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Kind of object the failing action was working on.
    /// </summary>
    public enum ObjectCategory
    {
        File,
        Registry,
        Service,
        StackTrace,
        Other
    }
}
