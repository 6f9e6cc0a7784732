using System;
using System.Text;
using Obrotro.Diagnostics;

namespace Obrotro.HdxWebProxy
{
    public class SocksFacingRelayConnect : ServerFacingRelayState
    {
        AsyncPduReader m_pduReader;

        public override void onEnter()
        {
            byte[] connectRequest = prepareConnectRequest(m_context.m_requestRoute);
            m_context.m_tcpClient.GetStream().Write(connectRequest, 0, connectRequest.Length);

            // For a socks proxy there is no header. AsyncPduReader supports packet based reads.
            // The connect response has to do its own packet assembly, and it does not have to worry about 
            // the header portion assembly and per header bytes read size.
            m_pduReader = new AsyncPduReader(
                m_context.m_sessionId,
                m_context.m_tcpClient,
                onProxyDisconnect,
                onPduTimeout,
                pduReader =>
                {
                    lock (m_context.m_stateMachineLock)
                    {
                        var remainder = isConnectResponseComplete(pduReader);
                        m_context.animateStateMachine();
                        return remainder;
                    }
                });
            // An 8-second timeout, with an initial read of 2 bytes for version and reply code.
            m_pduReader.start(1000 * 8, 2);
        }

        // Returns the bytes which should be written verbatim to read the proxied connection
        public byte[] prepareConnectRequest(RequestRoute requestRoute)
        {
            // The address is either 4 bytes for IPv4, or the host name length. Fixed overhead is 6
            // bytes: version, command, reserved, type and a 2-byte port. A domain name needs one
            // more byte for its length. For "a.com" on port 443 that gives 7+5=12 bytes: 05 01 00
            // 03 05 'a.com' 01 BB.
            var socksHostNameLengthByteCount = requestRoute.isFinalHostIPv4() ? 4 : requestRoute.finalHostName.Length;
            var connectRequest = new byte[(requestRoute.isFinalHostIPv4() ? 6 : 7) + socksHostNameLengthByteCount];
            int index = 0;

            // field 1: SOCKS version number: must be 0x05 for this version
            connectRequest[index++] = 0x05;
            // field 2: command code: 1-byte / establish a TCP connection
            connectRequest[index++] = 0x01;
            // field 3: reserved and must be 0x00.
            connectRequest[index++] = 0x00;

            // field 4: address type
            int portOffset;
            if (requestRoute.isFinalHostIPv4())
            {
                connectRequest[index++] = 0x01;
                // field 5: server bound address
                requestRoute.getFinalHostIPv4Bytes().CopyTo(connectRequest, index);
                portOffset = index + 4;
            }
            else
            {
                // len field
                connectRequest[index++] = 0x03;
                // len
                connectRequest[index++] = (byte)socksHostNameLengthByteCount;
                // field 5: server bound address
                var hostNameBytes = Encoding.UTF8.GetBytes(requestRoute.finalHostName);
                hostNameBytes.CopyTo(connectRequest, index);
                portOffset = index + socksHostNameLengthByteCount;
            }


            // most significant, least significant bytes
            var portBytes = BitConverter.GetBytes((UInt16)requestRoute.finalHostPort);
            if (BitConverter.IsLittleEndian)
                // so, port is always network byte order
                Array.Reverse(portBytes);

            // field 6: server bound port: (Reply VN is 0x05)
            portBytes.CopyTo(connectRequest, portOffset);

            return connectRequest;
        }

        // returns the number of bytes remaining to be read into the connect response packet
        public int isConnectResponseComplete(AsyncPduReader pduReader)
        {
            var responseBytes = pduReader.getBytes();
            if (pduReader.getTotalBytesRead() == 2)
            {
                //VN Reply
                if (responseBytes[0] != 0x05)
                {
                    onFailureConnectResponse();
                    return 0;
                }
                else if (responseBytes[1] != 0x00)
                {
                    onFailureConnectResponse();
                    return 0;
                }
                else
                {
                    // we don't really care about the response at this moment, just skip to get the moment that 
                    // we have finished reading the handshake packet
                    return 2;
                }
            }
            else if (pduReader.getTotalBytesRead() == 4)
            {
                //CD reply
                if (responseBytes[3] == 0x01)
                {
                    //IPv4
                    return 6;
                }
                else if (responseBytes[3] == 0x03)
                {
                    //DM type
                    return 1;
                }
                else if (responseBytes[3] == 0x04)
                {
                    //IPv6
                    return 18;
                }
                else
                {
                    onFailureConnectResponse();
                    return 0;
                }
            }
            else if (pduReader.getTotalBytesRead() == 5)
            {
                //if it's DM, we can get how many bytes to follow to complete the packet
                var remainingLength = responseBytes[4];
                return remainingLength + 2;
            }
            else
            {
                onSuccessConnectResponse();
                return 0;
            }
        }

        protected virtual void onFailureConnectResponse()
        {
            m_context.m_tcpClient.Client.Disconnect(false);
            m_context.emitEvent(new EventTunnelError("Tunnel error: " + m_context.m_requestRoute.NextHost));
            m_context.setNextStateName(null);
        }

        protected virtual void onSuccessConnectResponse()
        {
            // For CONNECT the browser expects a 200 reply. For other methods the buffered request
            // is sent through the new tunnel instead.
            if( m_context.m_overlayFacingRelay.m_httpRequestHeader.getMethod() == "CONNECT")
            { 
                m_context.emitEvent(new EventTunnelFormed("200 OK"));
            }
            else
            {
                m_context.forwardHttpRequestToNextServer();
                m_context.emitEvent(new EventTunnelFormed(null));
            }
            m_context.setNextStateName("ProxyData");
        }

        void onProxyDisconnect()
        {
            DebugLogger.instance.Emit(m_context.m_sessionId, CdfMsgType.ENTRY);
            lock (m_context.m_stateMachineLock)
            {
                onProxyDisconnectImpl();
                m_context.animateStateMachine();
            }
        }

        void onProxyDisconnectImpl()
        {
            DebugLogger.instance.Emit(m_context.m_sessionId, CdfMsgType.ENTRY);
            if (m_isActive) // Check if already closed
            {
                CdfLogger.TraceMessage("SocksFacingRelayConnect.onProxyDisconnectImpl(): " + m_context.m_sessionId + " Proxy disconnected");
                m_context.emitEvent(new EventProxyDisconnect());
                m_context.setNextStateName(null);
            }
        }

        void onPduTimeout()
        {
            lock (m_context.m_stateMachineLock)
            {
                m_context.emitEvent(new EventTunnelError("Downstream proxy did not respond in time: " + m_context.m_requestRoute.NextHost));
                m_context.setNextStateName(null);
            }
        }

        public override void onOverlayDisconnect()
        {
            // There is a very rare condition that when firefox opened 2 sockets, and use
            // one to do the socks 5 handshake, we may only see error on winsock 64046 rather than the socket handle created.
            m_context.m_tcpClient.Close();
            m_context.setNextStateName(null);
        }
    }
}
