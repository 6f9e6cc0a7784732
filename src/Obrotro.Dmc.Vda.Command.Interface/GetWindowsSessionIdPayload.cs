namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System;

    /// <summary>The broker's key of a session, whose Windows session number is asked for.</summary>
    public class GetWindowsSessionIdPayload
    {
        public Guid BrokerSessionKey { get; set; }
    }
}
