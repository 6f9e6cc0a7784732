namespace Obrotro.Monitor.Model.Pnaa
{
    /// <summary>
    /// Settings for sending notification e-mail through an SMTP server.
    /// </summary>
    public class NotificationEmailServerConfiguration : EntityBase
    {
        #region Constructors

        public NotificationEmailServerConfiguration()
            : base()
        {
            // Id starts at 0 until a key is assigned.
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the protocol to use when connecting to the SMTP server:
        /// "SMTP" to use an SMTP server, or "Secure SMTP" to connect to a server 
        /// that requires the connection to be encrypted.
        /// </summary>
        public string Protocol { get; set; }


        /// <summary>
        /// Gets or sets the host name or IP address of the SMTP server.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the port
        /// </summary>
        public long Port { get; set; }

        /// <summary>
        /// Gets or sets sender mail id
        /// </summary>
        public string Sender { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the SMTP server required authentication
        /// </summary>
        public bool RequiresAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the user name for authentication
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the delivery group UUID
        /// </summary>
        public string Site { get; set; }

        /// <summary>
        /// Gets or sets the encrypted password
        /// </summary>
        public string EncryptedPassword { get; set; }
    }
}
