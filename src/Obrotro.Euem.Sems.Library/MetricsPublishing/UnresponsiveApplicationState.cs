namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// Whether an application has stopped answering or answers again.
    /// </summary>
    public enum UnresponsiveApplicationState
    {
        Unresponsive,
        Responsive
    }
}
