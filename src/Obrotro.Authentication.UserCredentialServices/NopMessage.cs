namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 0: no operation; the answer to a message that is not served.
    /// </summary>
    public class NopMessage : NamedPipeMessage
    {
        public NopMessage() : base(0)
        {
        }
    }
}
