namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The broker session to which Remote Assistance is offered.</summary>
    public class GetRAConnectionStringPayload
    {
        public string SessionId { get; set; }
    }
}
