/*
 * Holds a cloud customer's name, ID and user name as plain settable strings.
 */
namespace Obrotro.Monitor.Logic
{
    public class ConfiguredCloudCustomerDetails
    {
        public string CloudCustomerName {get; set;}
        public string CloudCustomerId {get; set;}
        public string CloudCustomerUserName {get; set;}
    
    }
}
