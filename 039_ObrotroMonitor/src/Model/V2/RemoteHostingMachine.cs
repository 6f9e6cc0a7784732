using System;

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// The machine that hosts a connection, as the later read side reads it.
    /// </summary>
    public class RemoteHostingMachine
    {
        public Guid Id { get; set; }

        public string MachineName { get; set; }

        public string Platform { get; set; }

        public string ControllerId { get; set; }

        public string Catalog { get; set; }
    }
}
