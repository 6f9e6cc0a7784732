/*
 * Chooses whether a test targets a Vda or a Controller; Vda is the default.
 */
namespace Obrotro.DeliveryAgentTests
{
    public enum TestTargetType
    {
        Vda,
        Controller
    }
}
