using System;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>
    /// Carries the FMA transaction id from service to service: a call that arrives with the transaction
    /// header is served under that id, any other call under a new one; calls made meanwhile send the id on.
    /// </summary>
    public sealed class FmaTransactionDispatchMessageInspector : IDispatchMessageInspector
    {
        public const string HeaderName = "FmaTransactionId";
        public const string HeaderNamespace = "http://obrotro.fma.sdk/transaction";
        private const string SlotName = "Obrotro.Fma.Sdk.TransactionId";

        /// <summary>The transaction id of the call being served, or null outside a call.</summary>
        public static Guid? CurrentTransactionId
        {
            get { return CallContext.LogicalGetData(SlotName) as Guid?; }
            private set { CallContext.LogicalSetData(SlotName, value); }
        }

        /// <summary>The header that hands the current transaction id to a called service; null outside a call.</summary>
        public static MessageHeader CreateFmaTransactionHeader()
        {
            Guid? id = CurrentTransactionId;
            return id.HasValue ? MessageHeader.CreateHeader(HeaderName, HeaderNamespace, id.Value) : null;
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            Guid? previous = CurrentTransactionId;
            int index = request.Headers.FindHeader(HeaderName, HeaderNamespace);
            CurrentTransactionId = index >= 0 ? request.Headers.GetHeader<Guid>(index) : Guid.NewGuid();
            return previous;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            CurrentTransactionId = (Guid?)correlationState;
        }
    }
}
