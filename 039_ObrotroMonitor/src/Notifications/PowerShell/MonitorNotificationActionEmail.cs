/*
 * Converts an email notification action between the model NotificationActionEmail and a
 * data-contract form. The constructor flattens it, wrapping the nested rule action and server
 * configuration in their own Monitor types, and Copy builds a new model object back from that
 * form.
 */
using System.Linq;
using System.Runtime.Serialization;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Notifications.PowerShell
{
    [DataContract]
    public class MonitorNotificationActionEmail
    {
        public MonitorNotificationActionEmail(NotificationActionEmail notificationActionEmail)
        {
            Id = notificationActionEmail.Id;
            // A missing address collection becomes an empty array, so Copy's loop gets an empty
            // list from objects made here.
            if (notificationActionEmail.EmailAddresses != null)
            {
                EmailAddressList = notificationActionEmail.EmailAddresses.Select(x => x.EmailAddress).ToArray();
            }
            else
            {
                EmailAddressList = new string[0];
            }
            RuleAction = new MonitorNotificationRuleAction(notificationActionEmail.Action);
            Configuration = new MonitorNotificationEmailServerConfiguration(notificationActionEmail.ServerConfiguration);
            CultureName = notificationActionEmail.CultureName;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public MonitorNotificationRuleAction RuleAction { get; set; }

        [DataMember]
        public MonitorNotificationEmailServerConfiguration Configuration { get; set; }

        [DataMember]
        public string[] EmailAddressList { get; set; }

        [DataMember]
        public string CultureName { get; set; }

        /// <summary>
        /// Copy needs EmailAddressList to be non-null; a snapshot whose list was set to null, or
        /// left unset by deserialization that skips constructors, makes the loop throw.
        /// </summary>
        public static NotificationActionEmail Copy(MonitorNotificationActionEmail monitorNotificationActionEmail)
        {
            NotificationActionEmail result = new NotificationActionEmail()
            {
                Id = monitorNotificationActionEmail.Id,
                CultureName = monitorNotificationActionEmail.CultureName
            };
            result.ServerConfiguration = MonitorNotificationEmailServerConfiguration.Copy(monitorNotificationActionEmail.Configuration);
            result.Action = MonitorNotificationRuleAction.Copy(monitorNotificationActionEmail.RuleAction);
            result.EmailAddresses = new System.Collections.Generic.List<NotificationEmailAddress>();
            foreach (var emailAddress in monitorNotificationActionEmail.EmailAddressList)
            {
                // Each address is rebuilt holding only its EmailAddress string, the one part the
                // constructor kept.
                result.EmailAddresses.Add(new NotificationEmailAddress(){EmailAddress = emailAddress});
            }

            return result;
        }
    }
}
