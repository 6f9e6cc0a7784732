using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// A machine that hosts V1 sessions, with its catalog.
    /// </summary>
    public class HostedMachine
    {
        public long Id { get; set; }

        public string Uid { get; set; }

        public virtual Catalog Catalog { get; set; }
    }
}
