namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Determines the format we use to generate our ouput. Can be used as a later enhancement to get output in
    /// XML format for example.
    /// </summary>
    public enum OutputType
    {
        /// <summary>
        /// Console is currently the only format.
        /// </summary>
        Console
    }
}
