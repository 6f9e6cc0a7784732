/*
 * Declares an empty data contract with only a parameterless constructor and no members.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Runtime.Serialization;

    [DataContract]
    public class MonitorParameterMapping
    {
        public MonitorParameterMapping()
        {
        }
    }
}
