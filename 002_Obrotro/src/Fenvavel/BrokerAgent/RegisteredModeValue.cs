/*
 * Registration states; Soft, not NotRegistered, is zero and so the default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum RegisteredModeValue
    {
        Soft,
        Hard,
        NotRegistered,
    }
}
