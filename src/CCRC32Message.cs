using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// CCRC32Message
	/// contains methods which handles writing SerializationData from CRC32Message-Objects
	/// </summary>
	public abstract class CCRC32Message: CMessage
	{
		[StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode, Pack=1)]
		struct SData
		{
			/// <summary>
			/// Only the checksum; it is serialized after the base message header.
			/// </summary>
			public UInt32 m_CRC32;
		}

		ICRC32 m_CRC32;
		SData m_Data;

		public CCRC32Message()
		{
			m_Data.m_CRC32 = 0;
		}

		public CCRC32Message(CCRC32Message p_Message): base (p_Message)
		{
			m_Data				= p_Message.m_Data;
			m_CRC32				= p_Message.m_CRC32;
		}

		public abstract void AppendCRC32(ICRC32 p_CRC32);

		/// <summary>
		///  Method creates / converts data to send to serial interface
		/// </summary>
		/// <param name="p_MessageType">
		///  Type of Message which should be send
		/// </param>
		/// <returns>
		///  a CRC32MESSAGE_RESULT. If not OK, the message was NOT converted or is invalid
		/// </returns>
		public CRC32MESSAGE_RESULT Create(UInt16 p_MessageType, ICRC32 p_CRC32)
		{
			// The generator is kept for the later Serialize, which fails with ERR_GENERAL without
			// it.
			if (p_CRC32 == null)
			{
				return CRC32MESSAGE_RESULT.ERR_INVALID_CRC32_GENERATOR;
			}

			m_CRC32 = p_CRC32;

			// Create sets the header size from GetSizeSerialized, so the 4-byte checksum is
			// included.
			Create(p_MessageType);

			return CRC32MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method checks if received data has (in terms of CRC) a valid Message.
		/// </summary>
		/// <param name="p_CRC32">
		///  CRC32 generator used to check the message
		/// </param>
		/// <returns>
		///  a CRC32MESSAGE_RESULT with OK if the data could be processed as CRC32Message
		/// </returns>
		public CRC32MESSAGE_RESULT Verify(ICRC32 p_CRC32)
		{
			UInt32 tmpCRC32;
			// Recomputes the checksum over the message content and compares it with the received
			// value.
			CRC32MESSAGE_RESULT tmpResult = GenerateCRC32(p_CRC32, out tmpCRC32);
			if (tmpResult != CRC32MESSAGE_RESULT.OK)
			{
				return tmpResult;
			}
			
			// the tmpCRC is the current one, which should be equal to m_Data.m_CRC32
			if (tmpCRC32 == m_Data.m_CRC32)
			{
				return CRC32MESSAGE_RESULT.OK;
			}

			return CRC32MESSAGE_RESULT.ERR_CORRUPTED;
		}
		
		private CRC32MESSAGE_RESULT GenerateCRC32(
			ICRC32 p_CRC32,
			out UInt32 p_CRC32Checksum)
		{
			p_CRC32Checksum = 0;

			if (p_CRC32 == null)
			{
				return CRC32MESSAGE_RESULT.ERR_INVALID_PARAM;
			}

			// Reset must come before appending, otherwise an earlier message's state enters the
			// result.
			p_CRC32.ResetCRC();
			AppendCRC32(p_CRC32);
			p_CRC32Checksum = p_CRC32.GetCRC();

			return CRC32MESSAGE_RESULT.OK;
		}
		
		public override MESSAGE_RESULT Serialize(IDynamicBuffer p_Buffer)
		{
			// Create Serialization Data structure.
			base.Serialize(p_Buffer);

			if (GenerateCRC32(m_CRC32, out m_Data.m_CRC32) != CRC32MESSAGE_RESULT.OK)
			{
				return MESSAGE_RESULT.ERR_GENERAL;
			}

			// Convert data and target buffer accordingly
			int bufferPosition = base.GetSizeSerialized();
			SerializeObject(m_Data, p_Buffer, bufferPosition);

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method deserializes data to Message-Object.
		/// </summary>
		/// <param name="p_Buffer">
		///  Array in which the data should be deserialized
		/// </param>
		/// <returns>
		///  a MESSAGE_RESULT. If not OK, the message is invalid
		/// </returns>
		public override MESSAGE_RESULT Deserialize(IDynamicBuffer p_Buffer)
		{
			// parses serialized header information
			base.Deserialize(p_Buffer);

			// Convert data and target buffer accordingly
			object tmpData;
			int bufferPosition = base.GetSizeSerialized();
			if (DeserializeObject(typeof(SData), out tmpData, p_Buffer, bufferPosition) != MESSAGE_RESULT.OK)
			{
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}
			m_Data = (SData)tmpData;

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method returns the size of this message in serialized mode.
		/// </summary>
		/// <returns>
		///  Returns the size in bytes
		/// </returns>
		public override int GetSizeSerialized()
		{
			// Example: 4 header bytes plus 4 checksum bytes gives 8.
			return Marshal.SizeOf(m_Data) + base.GetSizeSerialized();
		}
	}
}
