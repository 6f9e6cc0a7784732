/*
 * Identifies the Cbp version in use, with zero meaning none is set.
 */
namespace Obrotro.ICA
{
    ///<summary>
    /// CbpVersionEnum
    /// </summary>
    public enum CbpVersionEnum
    {
        NotSet              = 0, 
        CbpV1               = 1,  
        CbpV1_5             = 2,  
    };
}
