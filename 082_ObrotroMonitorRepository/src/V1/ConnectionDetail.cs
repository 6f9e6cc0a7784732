namespace Obrotro.Monitor.Repository.V1
{
    using Obrotro.Monitor.Model.V1;
    using System;
    using System.Data.Services.Common;

    /// <summary>
    /// ConnectionDetail - Used in the status summary page.
    /// </summary>
    [DataServiceKey("SessionKey")]
    public class ConnectionDetail
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDetail"/> class.
        /// </summary>
        public ConnectionDetail()
        {
            // Rows keyed by SessionKey for the data service. An unset key stays Guid.Empty.
            this.SessionKey = default(Guid);
        }

        /// <summary>
        /// Gets or sets a unique identifier for the session.
        /// </summary>
        /// <value>The session key.</value>
        public Guid SessionKey { get; set; }
                    
        /// <summary>
        /// Gets or sets the client IP.
        /// </summary>
        /// <value>The client IP.</value>
        public string ClientIP { get; set; }

        /// <summary>
        /// Gets or sets the connection date time.
        /// </summary>
        /// <value>The connection date time.</value>
        public DateTime? ConnectionDateTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ConnectionDetail"/> is failed.
        /// </summary>
        /// <value><c>true</c> if failed; otherwise, <c>false</c>.</value>
        public bool Failed { get; set; }

        /// <summary>
        /// Gets or sets the connection failure code.
        /// </summary>
        /// <value>The connection failure code.</value>
        public int ConnectionFailureCode { get; set; }
    }
}
