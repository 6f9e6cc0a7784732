#region
using System.Collections.Generic;
#endregion

namespace Obrotro.Monitor.Model.V1
{
    /// <summary>
    /// User entity. Sessions are linked through their nullable UserId.
    /// </summary>
    public class User: EntityBase
    {
        /// <summary>
        /// Identity key, assigned by the database on insert.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Security Id of user.
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        ///     Full username of the user.
        /// </summary>
        public string Upn { get; set; }

        /// <summary>
        ///     Username (login name) of the user.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        ///     Full name of the user.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        ///     Domain to which the user login credentials belong.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// A list of sessions belonging to the User
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<Session> Sessions { get; set; }
    }
}
