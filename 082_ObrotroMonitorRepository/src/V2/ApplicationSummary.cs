using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// An application with its usage count.
    /// </summary>
    public class ApplicationSummary
    {
        public int Value { get; set; }

        public Application Details { get; set; }
    }
}
