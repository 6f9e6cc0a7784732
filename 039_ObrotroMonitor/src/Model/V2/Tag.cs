namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// A tag of a desktop group.
    /// </summary>
    public class Tag
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
