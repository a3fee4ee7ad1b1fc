using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// Message that contains the data for the sequence-channel.
	///
	///   +---------+---------+------------+-------------+---------------+------------------+
	///   | type    | size    | channelId  | payloadSize | payloadOffset |   DATA           |
	///   | 2 Bytes | 2 Bytes |  2 Bytes   |   4 Bytes   |    4 Bytes    | <payloadSize>    |
	///   +---------+---------+------------+-------------+---------------+------------------+
	/// </summary>
	public class CMultiChannelMessage: CMessage
	{
		[StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode, Pack=1)]
		struct SData
		{
			/// <summary>
			/// Pack=1 makes this 10 bytes on the wire: 2 for the channel and 4 each for size and
			/// offset.
			/// </summary>
			public UInt16 channelId;
			public Int32 payloadSize;
			public Int32 m_PayloadOffset;
		}

		SData m_Data;
		CDynamicHeapBuffer m_Payload = new CDynamicHeapBuffer();

		public CMultiChannelMessage()
		{
		}

		protected CMultiChannelMessage(CMultiChannelMessage p_Message): base(p_Message)
		{
			// copy dynamic buffer
			m_Data.channelId = p_Message.GetChannelId();         
			m_Data.payloadSize = p_Message.GetPayloadSize();  
			m_Data.m_PayloadOffset = p_Message.GetPayloadOffset();

			IDynamicBuffer tmp = p_Message.GetPayload();
			// Copies the whole source buffer, which may hold more than payloadSize bytes.
			m_Payload.AllocateBuffer(tmp.GetSize());
			Array.Copy(tmp.GetBuffer(), m_Payload.GetBuffer(), tmp.GetSize());
		}

		/// <summary>
		///  Method must init the message
		/// </summary>
		/// <param name="p_ChannelId">Data</param>
		/// <returns>MESSAGE_RESULT</returns>
		public MESSAGE_RESULT Create(UInt16 p_ChannelId, Int32 p_PayloadOffset, Int32 p_PayloadSize)
		{
			// DATA is the only type the multi-channel factory builds, and the header size is
			// taken before the new payload size is set here.
			Create((UInt16)MULTI_CHANNEL_MESSAGE_TYPE.DATA);

			m_Data.channelId      = p_ChannelId;
			m_Data.m_PayloadOffset    = p_PayloadOffset;            
			m_Data.payloadSize    = p_PayloadSize;  

			return MESSAGE_RESULT.OK;
		}

		public UInt16 GetChannelId()
		{
			return m_Data.channelId;
		}

		public Int32 GetPayloadSize()
		{
			return m_Data.payloadSize;
		}

		public Int32 GetPayloadOffset()
		{
			return m_Data.m_PayloadOffset;
		}

		/// <summary>
		///  Method returns the payload data. The range has to be checked by the user, when using the length dividend
		/// </summary>
		/// <returns> Returns a byte array of indeterminate size. </returns>
		public IDynamicBuffer GetPayload()
		{
			return m_Payload;
		}

		/// <summary>
		///  Method clones this channel message object with all payload date attached.
		/// </summary>
		/// <returns>
		///  a copy of this object
		/// </returns>
		public override IMessage Clone()
		{
			return new CMultiChannelMessage(this);
		}

		public override MESSAGE_RESULT Serialize(IDynamicBuffer p_Buffer)
		{
			// Create Serialization Data structure.
			int bufferPosition = base.GetSizeSerialized();
			base.Serialize(p_Buffer);
			SerializeObject(m_Data, p_Buffer, bufferPosition);

			// Fill in Buffer
			bufferPosition += Marshal.SizeOf(m_Data);
			// Copies payloadSize bytes starting at payloadOffset of the payload buffer to just
			// after the 14 header bytes.
			Array.Copy(m_Payload.GetBuffer(), m_Data.m_PayloadOffset, p_Buffer.GetBuffer(), bufferPosition, m_Data.payloadSize);

			return MESSAGE_RESULT.OK;
		}

		public override MESSAGE_RESULT Deserialize(IDynamicBuffer p_Buffer)
		{
			// parses the header into the header
			int bufferPosition = base.GetSizeSerialized();
			base.Deserialize(p_Buffer);

			object tmpData;
			if (DeserializeObject(typeof(SData), out tmpData, p_Buffer, bufferPosition) != MESSAGE_RESULT.OK)
			{
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}
			m_Data = (SData)tmpData;

			bufferPosition += Marshal.SizeOf(m_Data);

			// A negative or oversized length from the wire is rejected before any copy, and
			// payloadSize is set to 0.
			if (m_Data.payloadSize < 0 || m_Data.payloadSize > p_Buffer.GetSize() - bufferPosition)
			{
				m_Data.payloadSize = 0;
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}
			
			// The payload buffer only grows; leftover bytes from an earlier, longer payload stay
			// past payloadSize.
			if (m_Payload.GetSize() < m_Data.payloadSize)
			{
				m_Payload.AllocateBuffer(m_Data.payloadSize);
			}
			
			// Fill message payload
			Array.Copy(p_Buffer.GetBuffer(), bufferPosition, m_Payload.GetBuffer(), 0, m_Data.payloadSize);

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method returns the size of this message in serialized mode.
		///  The method must be implemented in the derived class EXPLICITLY
		/// </summary>
		/// <returns>
		///  Returns the size in bytes
		/// </returns>
		public override int GetSizeSerialized()
		{
			// Example: 4 base bytes plus 10 channel bytes plus a 100-byte payload gives 114.
			return Marshal.SizeOf(m_Data) + m_Data.payloadSize + base.GetSizeSerialized();
		}
	}
}
