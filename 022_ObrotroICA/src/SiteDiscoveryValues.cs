namespace Obrotro.ICA
{
    ///<summary>
    /// Site discovery values
    /// - enumerations describe how the active site was discovered.
    /// </summary>
    public enum SiteDiscoveryValues
    {
        /// <summary>
        /// Zero is the enum default, so a value never assigned a discovery method reads as NotSet.
        /// </summary>
        NotSet                  = 0, 
        FarmGuid                = 1,  
        ListOfDdcs              = 2,  
        AutoListOfDdcs          = 3,  
        PersonalityIni          = 4,  
    };
}
