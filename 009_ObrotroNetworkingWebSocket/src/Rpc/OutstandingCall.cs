namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Handle to a pending call. Its identifying properties are read from the result handler's
    /// request on every access; only the call's connection is kept here, as the handler had it
    /// when the handle was made.
    /// </summary>
    public sealed class OutstandingCall
    {
        private readonly ResultHandlerBase m_resultHandler;
        
        internal OutstandingCall(ResultHandlerBase resultHandler)
        {
            this.m_resultHandler = resultHandler;
            this.Connection = resultHandler.Connection;
        }

        public RpcConnection Connection
        {
            get;
            private set;
        }

        public RpcItemType ItemType
        {
            get
            {
                return m_resultHandler.Request.ItemType;
            }
        }

        public string MessageId
        {
            get
            {
                return m_resultHandler.Request.MessageId;
            }
        }

        public string ServiceId
        {
            get
            {
                return m_resultHandler.Request.ServiceId;
            }
        }

        public string OperationId
        {
            get
            {
                return m_resultHandler.Request.OperationId;
            }
        }

        /// <summary>
        /// Cancellation is delegated to the result handler, so the returned flag is the handler's
        /// own answer.
        /// </summary>
        public bool TryCancel()
        {
            return this.m_resultHandler.TrySetCanceled();
        }
    }
}
