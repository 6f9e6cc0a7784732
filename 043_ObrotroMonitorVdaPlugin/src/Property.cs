namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// One property of a configured WMI class (DataType:Name:Id:Type:Aggregate).
    /// </summary>
    public class Property
    {
        public PropertyDataType DataType { get; set; }

        public string Name { get; set; }

        public int Id { get; set; }

        public PropertyType Type { get; set; }

        public AggregateType AggregateType { get; set; }
    }
}
