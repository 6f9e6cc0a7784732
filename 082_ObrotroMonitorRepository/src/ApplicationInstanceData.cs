/*
 * Holds a flat snapshot of one application instance together with its session, client, user,
 * machine and delivery group details, keyed by a DateTime Id that the constructor fills from
 * ServiceKeyTime.Next. Every property is a plain settable value, so the object is filled field by
 * field after construction; only Id gets a non-default value from the constructor.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Data.Services.Common;

    [DataServiceKey("Id")]
    public class ApplicationInstanceData
    {
        public ApplicationInstanceData()
        {
            // The key is the local creation time, moved on where needed so that two instances
            // created within the clock's resolution each get their own key.
            this.Id = ServiceKeyTime.Next();
        }

        public string ApplicationName { get; set; }
          
        public string PublishedName { get; set; }
          
        /// <summary>
        /// ApplicationType is nullable, but ApplicationState, SessionState and SessionSupport are
        /// not, so those three read 0 when never set.
        /// </summary>
        public int? ApplicationType { get; set; }
          
        public int ApplicationState { get; set; }
          
        public DateTime? ApplicationStartDate { get; set; }
          
        public DateTime? ApplicationEndDate { get; set; }
          
        public long ApplicationInstanceId { get; set; }
          
        public int SessionState { get; set; }
          
        public DateTime? SessionIdleTime { get; set; }
          
        public bool Anonymous { get; set; }
          
        public string ClientName { get; set; }
          
        public string ClientAddress { get; set; }
          
        public string ClientVersion { get; set; }
          
        public string Protocol { get; set; }
          
        public string AssociatedUserName { get; set; }
          
        public string AssociatedUserUpn { get; set; }
          
        public string AssociatedUserFullName { get; set; }
          
        public string MachineName { get; set; }
          
        public string DnsName { get; set; }
          
        public string IPAddress { get; set; }
          
        public string AgentVersion { get; set; }
          
        public string OSType { get; set; }
          
        public string DeliveryGroupName { get; set; }
          
        public int SessionSupport { get; set; }
          
        /// <summary>
        /// Id is the DataServiceKey and is a DateTime, not the long ApplicationInstanceId;
        /// assigning it after construction replaces the generated key.
        /// </summary>
        public DateTime Id { get; set; }
          
        public long? UserId { get; set; }
          
        public string UserSid { get; set; }
          
        public Guid? MachineId { get; set; }
          
        public string MachineSid { get; set; }
          
        public Guid? DesktopGroupId { get; set; }
          
        public Guid ApplicationId { get; set; }
          
        /// <summary>
        /// SessionKey and ApplicationId are non-nullable Guids and read as Guid.Empty when unset,
        /// while MachineId and DesktopGroupId stay null.
        /// </summary>
        public Guid SessionKey { get; set; }
          
        public long? CurrentConnectionId { get; set; }
    }
}
