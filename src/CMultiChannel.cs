using System;
using System.Collections.Generic;
using System.Threading;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public class CMultiChannel: ICommunicationChannel
	{
		// The time in ms to wait before terminating any send or receive operation (-1: infinity)
		int m_Timeout;

		// Channel-ID
		UInt16 m_ChannelID;

		// The multi-channel protocol for sending and receiving messages
		CMultiChannelProtocol m_Protocol;

		// The factory for creating messages from received data
		IMessageFactory m_MessageFactory;

		// Receive queue
		Queue <CMessage> m_ReceivedMessages;

		// Counts the number of messages in the receive queue
		Semaphore m_ReceivedMessagesSemaphore;
		
		public CMultiChannel()
		{
			// defaults (will be overwritten during Create)
			m_Timeout = -1;
			m_ChannelID = 0;
			m_MessageFactory = null;
		}

		public COMMUNICATION_RESULT Create(CMultiChannelProtocol p_Protocol, UInt16 p_ChannelID)
		{	
			m_ChannelID = p_ChannelID;
			m_Protocol = p_Protocol;

			// RecvQueue
			m_ReceivedMessages = new Queue<CMessage>();
			// Counts queued messages; at most 1000 may wait, PutMessage drops any further one.
			m_ReceivedMessagesSemaphore = new Semaphore(0, 1000); // per-channel queue size

			return COMMUNICATION_RESULT.OK;
		}

		public UInt16 GetChannelID()
		{
			return m_ChannelID;
		}

		public COMMUNICATION_RESULT SendMessage(CMessage p_Message)
		{	
			PROTOCOL_RESULT status = m_Protocol.SendMessage(m_ChannelID, p_Message, m_Timeout);
			switch (status)
			{
				case PROTOCOL_RESULT.OK:
					return COMMUNICATION_RESULT.OK;
				case PROTOCOL_RESULT.ERR_SEND_TIMEOUT:
					return COMMUNICATION_RESULT.ERR_SEND_TIMEOUT;
				case PROTOCOL_RESULT.ERR_SEND_FAIL:
					return COMMUNICATION_RESULT.ERR_SEND_MESSAGE_TX;
				default:
					return COMMUNICATION_RESULT.ERR_SEND_MESSAGE_TX;
			}
		}

		public COMMUNICATION_RESULT RecvMessage(out CMessage p_Message)
		{	
			int tmpTimeout = m_Timeout;
			p_Message = null;

			if (m_MessageFactory == null)
			{
				return COMMUNICATION_RESULT.ERR_INVALID_MESSAGE_FACTORY;
			}

			while (true)
			{
				// Polls in 2 ms steps so the protocol can be driven from this thread between
				// checks.
				if (m_ReceivedMessagesSemaphore.WaitOne(2))
				{
					// There was a message to recv - don't wait for a new packet at the lower-level true-physical receiver
					lock (m_ReceivedMessages)
					{
						p_Message = m_ReceivedMessages.Dequeue();
					}
					return COMMUNICATION_RESULT.OK;
				}
				else
				{
					// A timeout of 0 or -1 never expires.
					if (m_Timeout > 0) // 0, -1 - indefinitely try to receive a message
					{
						// Example: timeout 10 gives five 2 ms waits before ERR_RECV_TIMEOUT, apart
						// from time spent in ReceiveMessage.
						tmpTimeout -= 2;
						if (tmpTimeout < 0)
						{
							return COMMUNICATION_RESULT.ERR_RECV_TIMEOUT;
						}
					}

					// A received message is expected to arrive through PutMessage, possibly for
					// this channel, and is picked up on the next pass.
					PROTOCOL_RESULT status = m_Protocol.ReceiveMessage(m_ChannelID, tmpTimeout);

					if (status == PROTOCOL_RESULT.OK)
					{
					}
					else if (status == PROTOCOL_RESULT.ERR_RECEIVE_TIMEOUT)
					{
						return COMMUNICATION_RESULT.ERR_RECV_TIMEOUT;
					}
					else if (status == PROTOCOL_RESULT.ERR_RECEIVE_BUSY)
					{
						// Busy means another reader is active, so polling goes on.
						continue;
					}
					else
					{
						return COMMUNICATION_RESULT.ERR_RECV_MESSAGE_RX;
					}
				}
			}
		}

		public COMMUNICATION_RESULT SetMessageFactory(IMessageFactory p_MessageFactory)
		{
			if (p_MessageFactory == null)
			{
				return COMMUNICATION_RESULT.ERR_INVALID_MESSAGE_FACTORY;
			}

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
		
		public UInt16 GetMTU()
		{
			return m_Protocol.GetMTU();
		}
		
		/// <summary>
		/// Returns a message from the serial protocol
		/// </summary>
		/// <param name="p_Data">The data where the message needs to be parsed from</param>
		internal COMMUNICATION_RESULT PutMessage(IDynamicBuffer p_Data)
		{
			if (m_MessageFactory == null)
			{
				return COMMUNICATION_RESULT.ERR_INVALID_MESSAGE_FACTORY;
			}

			// deserialize
			CMessage tmpMessage;
			// Messages the factory cannot build are dropped and not queued.
			if (m_MessageFactory.CreateMessage(out tmpMessage, p_Data) != MESSAGE_FACTORY_RESULT.OK)
			{
				return COMMUNICATION_RESULT.ERR_MSG_FACTORY_FAIL;
			}
	
			// The queue is locked because receivers dequeue from other threads; the semaphore is
			// released only after the enqueue so a woken reader always finds an item. A message
			// beyond the 1000 that may wait is dropped.
			lock (m_ReceivedMessages)
			{
				if (m_ReceivedMessages.Count >= 1000)
				{
					return COMMUNICATION_RESULT.ERR_RECV_QUEUE_FULL;
				}
				m_ReceivedMessages.Enqueue(tmpMessage);
			}

			m_ReceivedMessagesSemaphore.Release();

			return COMMUNICATION_RESULT.OK;
		}
	}
}
