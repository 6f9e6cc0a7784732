/*
 * Grades registration from none through soft to hard.
 */
namespace Obrotro.ICA
{
    ///<summary>
    /// RegisteredValues
    /// </summary>
    public enum RegisteredValues
    {
        NotRegistered        = 0, 
        SoftRegistered       = 1,  
        HardRegistered       = 2,
        /// <summary>
        /// Shares zero with NotRegistered, so an unset value cannot be told apart from an
        /// unregistered one.
        /// </summary>
        NotSet               = 0,      
    };
}
