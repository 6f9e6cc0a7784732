namespace Obrotro.StackControlCallback
{
    /// <summary>The broker agent's callback COM object that the ICA stack notifies (CLSID 122CEBD5-E7B5-468E-9D3E-08DFC2C2818C).</summary>
    public interface StackControlCallback
    {
        void NotifyConnectEvent(PROTOCOL_TYPE protocolType);
    }
}
