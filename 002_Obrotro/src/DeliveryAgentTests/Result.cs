/*
 * Outcome of a test; Pass is zero, so an unset Result reads Pass.
 */
namespace Obrotro.DeliveryAgentTests
{
    public enum Result
    {
        Pass,
        Fail,
        Error
    }
}
