// Stand-in for a message link (no link class or device is here; a program hands its own link to
// CMultiChannelProtocol). Two connected ends: a message sent on one end arrives as bytes at the
// other, which turns them back into a message with its factory.
using System.Collections.Generic;
using System.Threading;
using VELRORA.DEVICE_FRAMEWORK;

namespace Stubs
{
    public class CMessageLink : ICommunicationChannel
    {
        private CMessageLink m_Peer;
        private ushort m_MTU;
        private int m_Timeout;
        private IMessageFactory m_MessageFactory;
        private Queue<byte[]> m_Received = new Queue<byte[]>();

        /// <summary>
        /// Creates two connected ends that carry frames of at most p_MTU bytes.
        /// </summary>
        public static void CreatePair(ushort p_MTU, out CMessageLink p_End1, out CMessageLink p_End2)
        {
            p_End1 = new CMessageLink();
            p_End2 = new CMessageLink();
            p_End1.m_Peer = p_End2;
            p_End2.m_Peer = p_End1;
            p_End1.m_MTU = p_End2.m_MTU = p_MTU;
        }

        public ushort GetChannelID()
        {
            return 0;
        }

        public COMMUNICATION_RESULT SendMessage(CMessage p_Message)
        {
            int l_Size = p_Message.GetSizeSerialized();
            if (l_Size > m_MTU)
            {
                return COMMUNICATION_RESULT.ERR_SEND_MESSAGE_TX;
            }
            CDynamicHeapBuffer l_Buffer = new CDynamicHeapBuffer(new byte[l_Size]);
            if (p_Message.Serialize(l_Buffer) != MESSAGE_RESULT.OK)
            {
                return COMMUNICATION_RESULT.ERR_SEND_MESSAGE_SERIALIZE;
            }
            lock (m_Peer.m_Received)
            {
                m_Peer.m_Received.Enqueue(l_Buffer.GetBuffer());
                Monitor.PulseAll(m_Peer.m_Received);
            }
            return COMMUNICATION_RESULT.OK;
        }

        /// <summary>
        /// Waits up to the timeout for a frame; a timeout of 0 waits without limit.
        /// </summary>
        public COMMUNICATION_RESULT RecvMessage(out CMessage p_Message)
        {
            p_Message = null;
            if (m_MessageFactory == null)
            {
                return COMMUNICATION_RESULT.ERR_INVALID_MESSAGE_FACTORY;
            }
            byte[] l_Frame;
            lock (m_Received)
            {
                CTimeoutMonitor l_Timeout = new CTimeoutMonitor();
                l_Timeout.Start(m_Timeout > 0 ? m_Timeout : -1);
                while (m_Received.Count == 0)
                {
                    if (!Monitor.Wait(m_Received, l_Timeout.GetTimeLeft()))
                    {
                        return COMMUNICATION_RESULT.ERR_RECV_TIMEOUT;
                    }
                }
                l_Frame = m_Received.Dequeue();
            }
            if (m_MessageFactory.CreateMessage(out p_Message, new CDynamicHeapBuffer(l_Frame)) != MESSAGE_FACTORY_RESULT.OK)
            {
                return COMMUNICATION_RESULT.ERR_MSG_FACTORY_FAIL;
            }
            return COMMUNICATION_RESULT.OK;
        }

        public COMMUNICATION_RESULT SetMessageFactory(IMessageFactory p_MessageFactory)
        {
            m_MessageFactory = p_MessageFactory;
            return COMMUNICATION_RESULT.OK;
        }

        public COMMUNICATION_RESULT SetTimeout(int p_Timeout)
        {
            m_Timeout = p_Timeout;
            return COMMUNICATION_RESULT.OK;
        }

        public int GetTimeout()
        {
            return m_Timeout;
        }

        public ushort GetMTU()
        {
            return m_MTU;
        }
    }
}
