/*
 * Ties an email rule action to its recipient addresses, a server configuration and a culture name.
 * The constructor sets nothing, so Id starts at 0 and all references start null.
 */
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationActionEmail : EntityBase
    {
        #region Constructors

        public NotificationActionEmail()
            : base()
        {
        }

        #endregion Constructors

        public long Id { get; set; }

        public NotificationRuleAction Action { get; set; }

        public virtual IList<NotificationEmailAddress> EmailAddresses { get; set; }

        public NotificationEmailServerConfiguration ServerConfiguration { get; set; }

        public string CultureName { get; set; }
    }
}
