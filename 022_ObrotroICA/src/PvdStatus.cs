/*
 * Reports Pvd status as ready, initializing or failed.
 */
namespace Obrotro.ICA
{
     /// <summary>
    /// PvdStatus
    /// </summary>
    public enum PvdStatus
    {
        Ready               =  0,
        Initializing        =  1,
        Failed              =  2,
        /// <summary>
        /// Shares zero with Ready, so an unset value compares equal to Ready.
        /// </summary>
        NotSet              =  0,
    }
}
