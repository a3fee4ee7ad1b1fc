// Stand-in for a device's framework on the far end of a message link (no device is here). It
// runs its own CMultiChannelProtocol with channel 65535 and answers the requests that
// CFrameworkInterface sends, keeping the values that SET_ requests write.
using System;
using System.Collections.Generic;
using System.Threading;
using VELRORA.DEVICE_FRAMEWORK;

namespace Stubs
{
    public class CFrameworkChannelDeviceStub
    {
        private ICommunicationChannel m_Channel;
        private CCRC32 m_Crc = new CCRC32();
        private FRAMEWORK_ACK_RESPONSE m_Application;
        private Dictionary<FRAMEWORK_REQUEST, byte[]> m_Values;
        private FRAMEWORK_REQUEST? m_PendingSet;

        /// <summary>
        /// p_Values holds the answers to the GET_ requests; a GET_ request without a value is
        /// refused.
        /// </summary>
        public CFrameworkChannelDeviceStub(ICommunicationChannel p_Link, FRAMEWORK_ACK_RESPONSE p_Application, IDictionary<FRAMEWORK_REQUEST, byte[]> p_Values)
        {
            m_Application = p_Application;
            m_Values = new Dictionary<FRAMEWORK_REQUEST, byte[]>(p_Values);
            m_Crc.Create();

            CMultiChannelProtocol l_Protocol = new CMultiChannelProtocol();
            l_Protocol.Create(p_Link);
            l_Protocol.AcquireCommunicationChannel(65535, out m_Channel);
            CFrameworkMessageFactory l_Factory = new CFrameworkMessageFactory();
            l_Factory.Create();
            m_Channel.SetMessageFactory(l_Factory);
            m_Channel.SetTimeout(0);

            Thread l_Thread = new Thread(Serve);
            l_Thread.IsBackground = true;
            l_Thread.Start();
        }

        private void Serve()
        {
            for (;;)
            {
                CMessage l_Message;
                if (m_Channel.RecvMessage(out l_Message) == COMMUNICATION_RESULT.OK)
                {
                    Answer(l_Message);
                }
            }
        }

        private void Answer(CMessage p_Message)
        {
            if (((CCRC32Message)p_Message).Verify(m_Crc) != CRC32MESSAGE_RESULT.OK)
            {
                SendCommand(FRAMEWORK_TYPE.NACK, (ushort)FRAMEWORK_NACK_RESPONSE.CORRUPT);
                return;
            }
            if (p_Message.GetMessageType() == (ushort)FRAMEWORK_TYPE.DATA && m_PendingSet.HasValue)
            {
                CFrameworkMessageData l_Data = (CFrameworkMessageData)p_Message;
                byte[] l_Value = new byte[l_Data.GetValidData()];
                Array.Copy(l_Data.GetDataBuffer().GetBuffer(), l_Value, l_Value.Length);
                m_Values[m_PendingSet.Value] = l_Value;
                m_PendingSet = null;
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)FRAMEWORK_ACK_RESPONSE.OK);
                return;
            }
            if (p_Message.GetMessageType() != (ushort)FRAMEWORK_TYPE.REQUEST)
            {
                SendCommand(FRAMEWORK_TYPE.NACK, (ushort)FRAMEWORK_NACK_RESPONSE.NOT_SUPPORTED);
                return;
            }

            FRAMEWORK_REQUEST l_Request = (FRAMEWORK_REQUEST)((CFrameworkMessageCommand)p_Message).GetCommand();
            string l_Name = l_Request.ToString();
            if (l_Request == FRAMEWORK_REQUEST.PING)
            {
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)FRAMEWORK_ACK_RESPONSE.PING);
            }
            else if (l_Request == FRAMEWORK_REQUEST.GET_APPLICATION_TYPE)
            {
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)m_Application);
            }
            else if (l_Request == FRAMEWORK_REQUEST.START_BOOTLOADER)
            {
                m_Application = FRAMEWORK_ACK_RESPONSE.CURRENT_BOOTLOADER;
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)FRAMEWORK_ACK_RESPONSE.OK);
            }
            else if (l_Name.StartsWith("GET_") && m_Values.ContainsKey(l_Request))
            {
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)FRAMEWORK_ACK_RESPONSE.DATA);
                CFrameworkMessageData l_Data = new CFrameworkMessageData();
                l_Data.Create(m_Crc);
                l_Data.GetDataBuffer().AllocateBuffer(m_Values[l_Request].Length);
                Array.Copy(m_Values[l_Request], l_Data.GetDataBuffer().GetBuffer(), m_Values[l_Request].Length);
                l_Data.SetValidData(m_Values[l_Request].Length);
                m_Channel.SendMessage(l_Data);
            }
            else if (l_Name.StartsWith("SET_"))
            {
                m_PendingSet = (FRAMEWORK_REQUEST)Enum.Parse(typeof(FRAMEWORK_REQUEST), "GET_" + l_Name.Substring(4));
                SendCommand(FRAMEWORK_TYPE.ACK, (ushort)FRAMEWORK_ACK_RESPONSE.OK);
            }
            else
            {
                SendCommand(FRAMEWORK_TYPE.NACK, (ushort)FRAMEWORK_NACK_RESPONSE.NOT_SUPPORTED);
            }
        }

        private void SendCommand(FRAMEWORK_TYPE p_Type, ushort p_Command)
        {
            CFrameworkMessageCommand l_Command = new CFrameworkMessageCommand();
            l_Command.Create((ushort)p_Type, m_Crc);
            l_Command.SetCommand(p_Command);
            m_Channel.SendMessage(l_Command);
        }
    }
}
