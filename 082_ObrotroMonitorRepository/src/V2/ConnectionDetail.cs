/*
 * Carries one connection attempt for a data service, keyed by SessionKey, with the client IP, an
 * optional connection time, a failure flag and a failure code.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("SessionKey")]
    public class ConnectionDetail
    {
        public ConnectionDetail()
        {
            // A new instance uses the empty Guid as its key until a caller sets a real session
            // key.
            this.SessionKey = Guid.Empty;
        }

        public System.Guid SessionKey
        {
            get;
            set;
        }

        public string ClientIP
        {
            get;
            set;
        }

        public System.DateTime? ConnectionDateTime
        {
            get;
            set;
        }

        public bool Failed
        {
            get;
            set;
        }

        public int ConnectionFailureCode
        {
            get;
            set;
        }
    }
}
