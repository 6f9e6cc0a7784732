namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    /// <summary>
    /// One collected property value, by its configured id.
    /// </summary>
    public class ClassProperty
    {
        public int Id { get; set; }

        public object Val { get; set; }
    }
}
