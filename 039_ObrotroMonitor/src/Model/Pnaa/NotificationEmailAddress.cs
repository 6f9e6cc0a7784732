/*
 * One recipient address for an email action. NotificationActionEmailId is nullable, so an address
 * row may exist without an owning email action.
 */
namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationEmailAddress : EntityBase
    {
        #region Constructors

        public NotificationEmailAddress()
            : base()
        {
        }

        #endregion Constructors

        public long Id { get; set; }

        public string EmailAddress { get; set; }

        public virtual NotificationActionEmail NotificationActionEmail { get; set; }

        public long? NotificationActionEmailId { get; set; }
    }
}
