/*
 * Holds a per-thread context for the RPC request currently being handled. Set wraps a work item
 * before dispatch and Clear removes it afterwards. Current creates an empty context when none is
 * set. Request data is read through to the work item's Request. Outbound headers are collected
 * lazily in a dictionary that the context owns.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public sealed class RpcRequestContext
    {
        private readonly RpcWorkItem m_rpcWorkItem;
        private System.Collections.Generic.IDictionary<string, string> m_headersToSend;
        /// <summary>
        /// ThreadStatic gives each thread its own value, so a context set on one thread is not
        /// visible from any other thread.
        /// </summary>
        [System.ThreadStatic]
        private static RpcRequestContext t_current;

        public static RpcRequestContext Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var context = t_current;
                if (context == null)
                {
                    // The empty context is stored, so later calls on this thread return the same
                    // instance until Set or Clear replaces it.
                    t_current = context = new RpcRequestContext();
                }
                return context;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string GetInboundHeader(string key)
        {
            // These null checks let an empty context from Current return null instead of throwing.
            if (m_rpcWorkItem == null)
                return null;

            if (m_rpcWorkItem.Request == null)
                return null;

            if (m_rpcWorkItem.Request.Headers == null)
                return null;

            string value;
            // TryGetValue leaves value null when the key is absent, so a missing key and a stored
            // null look the same to the caller.
            m_rpcWorkItem.Request.Headers.TryGetValue(key, out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string GetOutboundHeader(string key)
        {
            if (m_headersToSend == null)
                return null;

            string value;
            m_headersToSend.TryGetValue(key, out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetOutboundHeader(string key, string value)
        {
            if (m_headersToSend == null)
            {
                // Ordinal comparison makes header keys case-sensitive, so "Id" and "id" are
                // separate entries.
                m_headersToSend = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            }
            // The indexer overwrites any earlier value for the same key, so the last write wins.
            m_headersToSend[key] = value;
        }

        /// <summary>
        /// Unlike GetInboundHeader, this property and the ones below dereference the work item
        /// directly, so they need a context created by Set.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, string> InboundHeaders
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.Headers; }
        }

        public System.Collections.Generic.IDictionary<string, string> OutboundHeaders
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_headersToSend; }
            // Assigning null discards the collected headers, and the next SetOutboundHeader call
            // allocates a fresh dictionary.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_headersToSend = value; }
        }

        public RpcConnection Connection
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Connection; }
        }

        public RpcItemType ItemType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.ItemType; }
        }

        public string MessageId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.MessageId; }
        }

        public string ServiceId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.ServiceId; }
        }

        public string OperationId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.OperationId; }
        }

        public object[] Args
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_rpcWorkItem.Request.Args; }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static RpcRequestContext Get()
        {
            // Unlike Current, this never creates a context, so a null result means no context is
            // set on this thread.
            return t_current;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void Set(RpcWorkItem rpcWorkItem)
        {
            // A fresh instance is created every time, so outbound headers from a previous request
            // on this thread are not carried over.
            t_current = new RpcRequestContext(rpcWorkItem);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void Clear()
        {
            // After this, the next read of Current creates a new empty context.
            t_current = null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private RpcRequestContext()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private RpcRequestContext(RpcWorkItem rpcWorkItem)
        {
            m_rpcWorkItem = rpcWorkItem;
        }
    }
}
