/*
 * Names the operational modes an agent can run in, with zero meaning no mode is chosen.
 */
namespace Obrotro.ICA
{
    ///<summary>
    /// AgentOperationalMode
    /// </summary>
    public enum AgentOperationalMode
    {
        NotSet                  = 0, 
        Brokered                = 1,  
        BrokeredHA              = 2,  
        Standalone              = 3, 
    };
}
