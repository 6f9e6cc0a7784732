/*
 * Distinguishes single-session from multi-session brokered operation, with zero as the unset
 * default.
 */
namespace Obrotro.ICA
{
    ///<summary>
    /// BrokeredSessionMode
    /// </summary>
    public enum BrokeredSessionMode
    {
        NotSet                  = 0, 
        SingleSession           = 1,  
        MultiSession            = 2,  
    };
}
