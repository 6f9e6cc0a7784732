/*
 * Three-way check result; Present is zero and therefore the default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum ValidateListOfDdcSidResult
    {
        Present,
        NotPresent,
        PresentButIncorrect
    }
}
