namespace Obrotro.Monitor.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// An instance of this class holds the details of a user.
    /// </summary>
    public class User : EntityBase
    {
        /// <summary>
        /// Sessions link back to a user through Session.UserId, which may be null.
        /// </summary>
        public User()
        {
            // Zero marks the user as new; a stored user carries its database key here instead.
            this.Id = 0;
        }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the user's SID.
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        /// Gets or sets the user's UPN.
        /// </summary>
        public string Upn { get; set; }

        /// <summary>
        /// Gets or sets the user's user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the user's full name.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets the user domain.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the Sessions of the User.
        /// </summary>
        public virtual IList<Session> Sessions { get; set; }
    }
}
