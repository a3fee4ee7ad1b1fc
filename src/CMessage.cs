using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// CMessage
	/// contains methods which handles writing SerializationData from  Message-Objects
	/// </summary>
	public class CMessage: IMessage
	{
		[StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode, Pack=1)]
		protected struct Data
		{
			/// <summary>
			/// Pack=1 keeps the header at exactly 4 bytes with no padding, matching the wire
			/// layout.
			/// </summary>
			public UInt16 m_MessageType;
			public UInt16 m_MessageSize;
		}

		protected Data m_MessageHeader;

		public CMessage()
		{
		}

		public CMessage(UInt16 p_MessageType)
		{
			Create(p_MessageType);
		}

		protected CMessage(CMessage p_Message)
		{
			// This is an internal constructor for cloning messages
			m_MessageHeader.m_MessageType = p_Message.GetMessageType();
			m_MessageHeader.m_MessageSize = p_Message.GetMessageSize();
		}

		public UInt16 GetMessageSize()
		{
			return m_MessageHeader.m_MessageSize;
		}

		/// <summary>
		///  Method creates / converts data to send to serial interface
		/// </summary>
		/// <param name="p_MessageType">
		///  Type of Message which should be send
		/// </param>
		/// <returns>
		///  a MESSAGE_RESULT. If not OK, the message was NOT converted or is invalid
		/// </returns>
		public MESSAGE_RESULT Create(UInt16 p_MessageType)
		{
			m_MessageHeader.m_MessageType = p_MessageType;
			// Uses the virtual GetSizeSerialized, so derived fields must be set before Create for
			// the stored size to match them; the cast to UInt16 drops anything above 65535.
			m_MessageHeader.m_MessageSize = (UInt16)GetSizeSerialized();

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method clones this message object with all payload date attached.
		/// </summary>
		/// <returns>
		///  a copy of this object
		/// </returns>
		public virtual IMessage Clone()
		{
			// Derived messages override Clone; otherwise only the header would be copied.
			return new CMessage(this);
		}
				
		/// <summary>
		///  Method returns message type
		/// </summary>
		/// <returns>
		///  Returns message type
		/// </returns>
		public UInt16 GetMessageType()
		{
			return m_MessageHeader.m_MessageType;
		}

		/// <summary>
		///  Method serializes data to buffer.
		///  This method must be called if assuming the dervived classes override the GetSizeSerialized()
		/// </summary>
		/// <param name="p_Buffer">
		///  Array in which the data should be serialized
		/// </param>
		/// <returns>
		///  a MESSAGE_RESULT. If not OK, the message was NOT serialized
		/// </returns>
		public virtual MESSAGE_RESULT Serialize(IDynamicBuffer p_Buffer)
		{

			// The buffer grows only when it is too small; a larger buffer is reused as is.
			if (p_Buffer.GetSize() < m_MessageHeader.m_MessageSize)
			{
				p_Buffer.AllocateBuffer(m_MessageHeader.m_MessageSize);
			}

			// The header always sits at offset 0.
			return SerializeObject(m_MessageHeader, p_Buffer, 0);
		}
		
		/// <summary>
		///  Method deserializes data to Message-Object
		/// </summary>
		/// <param name="p_Buffer">
		///  Array in which the data should be deserialized
		/// </param>
		/// <returns>
		///  a MESSAGE_RESULT. If not OK, the message is invalid
		/// </returns>
		public virtual MESSAGE_RESULT Deserialize(IDynamicBuffer p_Buffer)
		{	
			// Convert data and target buffer accordingly
			object tmpData;
			// A header that cannot be read leaves the message as it was and gives an error.
			if (DeserializeObject(typeof(Data), out tmpData, p_Buffer, 0) != MESSAGE_RESULT.OK)
			{
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}
			m_MessageHeader = (Data)tmpData;

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method returns the size of this message in serialized mode.
		///  The method must be implemented in the derived class EXPLICITLY
		/// </summary>
		/// <returns>
		///  Returns the size in bytes
		/// </returns>
		public virtual int GetSizeSerialized()
		{
			// Marshal size of the header struct, 4 bytes.
			return Marshal.SizeOf(m_MessageHeader);
		}
		
		protected MESSAGE_RESULT SerializeObject(
			object p_Anything, 
			IDynamicBuffer p_Buffer, 
			int p_Offset)
		{
			byte[] tmpBuffer;

			// Create Serialization Data structure.
			CStructConverter.Serialize(p_Anything, out tmpBuffer);			

			// Fails without writing anything when the struct does not fit after the offset.
			if (tmpBuffer.Length > p_Buffer.GetSize() - p_Offset)
			{
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}

			Array.Copy(tmpBuffer, 0, p_Buffer.GetBuffer(), p_Offset, tmpBuffer.Length);

			return MESSAGE_RESULT.OK;
		}

		protected MESSAGE_RESULT DeserializeObject(
			Type p_ObjectType,
			out object p_Anything, 
			IDynamicBuffer p_Buffer,
			int p_Offset)
		{	
			if (CStructConverter.Deserialize(p_ObjectType, p_Buffer.GetBuffer(), (UInt32)p_Offset, out p_Anything) != STRUCT_CONVERTER_RESULT.OK)
			{
				return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
			}

			return MESSAGE_RESULT.OK;
		}

		/// <summary>
		///  Method returns a string with information about the message
		/// </summary>
		/// <returns>
		///  Returns a string with information about the message
		/// </returns>
		public virtual string ConvertToString()
		{
			return String.Format("Type: {0}   Size: {1}", m_MessageHeader.m_MessageType, m_MessageHeader.m_MessageSize);
		}
	}
}
