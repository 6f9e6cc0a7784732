/*
 * A user identified by SID, UPN and name, with the sessions that point to it through
 * Session.UserId. New users start with Id 0.
 */
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.V2
{
    public class User : EntityBase
    {
        #region Constructors

        public User()
            : base()
        {
            this.Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }
        public string Sid { get; set; }
        public string Upn { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Domain { get; set; }
        public virtual IList<Session> Sessions { get; set; }
    }
}
