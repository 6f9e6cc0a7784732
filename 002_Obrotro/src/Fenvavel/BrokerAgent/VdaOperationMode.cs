/*
 * Operation modes; None is zero, so an unset value means None.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum VdaOperationMode
    {
        None,
        Brokered,
        BrokeredHa,
        StandAlone,
        HdxDemo,
        Client,
    }
}
