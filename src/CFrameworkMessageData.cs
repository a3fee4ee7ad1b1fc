namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>This class implements a framework data message.</summary>
    public class CFrameworkMessageData : CCRC32Message
    {
        /// <summary>
        /// Pack=1 keeps the valid-count field at exactly four bytes on the wire.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct SData
        {
            public Int32            m_ValidData;
        }

        private SData               m_Data;
        private CDynamicHeapBuffer  m_DataBuffer                    = new CDynamicHeapBuffer();

        /// <summary>Creates a new message object.</summary>
        public CFrameworkMessageData()
        {
        }


        /// <summary>Creates a new message by copying an existing one.</summary>
        /// <param name="p_Message">The message to copy.</param>
        public CFrameworkMessageData(CFrameworkMessageData p_Message) : base(p_Message)
        {
            // Copies the whole source buffer but keeps the source's valid count, so the clone
            // matches byte for byte.
            m_Data.m_ValidData = 0;

            IDynamicBuffer l_Buffer = p_Message.GetDataBuffer();
            m_DataBuffer.AllocateBuffer(l_Buffer.GetSize());
            m_Data.m_ValidData  = p_Message.GetValidData();
            Array.Copy(l_Buffer.GetBuffer(), m_DataBuffer.GetBuffer(), l_Buffer.GetSize());        
        }

        /// <summary>Creates a new CFrameworkMessageData.</summary>
        /// <returns>FRAMEWORK_RESULT.OK on success.</returns>
        public FRAMEWORK_RESULT Create(ICRC32 p_CRC32)
        {
            if (Create((UInt16)FRAMEWORK_TYPE.DATA, p_CRC32) != CRC32MESSAGE_RESULT.OK)
            {
                return FRAMEWORK_RESULT.ERR_GENERAL;
            }

            return FRAMEWORK_RESULT.OK;
        }

        /// <summary>Gets the framework message data buffer.</summary>
        /// <returns>Reference to the data buffer.</returns>
        public IDynamicBuffer GetDataBuffer()
        {
            return m_DataBuffer;
        }


        /// <summary>Get the number of valid data in the data buffer.</summary>
        /// <returns>Number of valid data.</returns>
        public int GetValidData()
        {
            return m_Data.m_ValidData;
        }


        /// <summary>Set the number of valid data in the data buffer.</summary>
        /// <param name="p_ValidData">Number of valid data in data buffer.</param>
        public void SetValidData(int p_ValidData)
        {
            // The valid count is clamped to the buffer size; e.g. 100 into a 64-byte buffer
            // becomes 64.
            if (p_ValidData <= m_DataBuffer.GetSize())
            {
                m_Data.m_ValidData  = p_ValidData;
            }
            else
            {
                m_Data.m_ValidData  = m_DataBuffer.GetSize();
            }

            // The header size is kept in step with the payload so serialization writes the right
            // length.
            m_MessageHeader.m_MessageSize  = (UInt16)GetSizeSerialized();
        }


        /// <summary>Appends the command to a CRC-32.</summary>
        /// <param name="p_CRC32">The CRC-32 to append.</param>
        public override void AppendCRC32(ICRC32 p_CRC32)
        {
            Byte[] l_Buffer;
            CStructConverter.Serialize(m_Data, out l_Buffer);

            p_CRC32.AppendBlock(l_Buffer, l_Buffer.Length);
            // Only the valid bytes enter the CRC, so bytes beyond the count do not affect it.
            p_CRC32.AppendBlock(m_DataBuffer.GetBuffer(), m_Data.m_ValidData);
        }


        /// <summary>Clones a message.</summary>
        /// <remarks>This method implements parts of the prototype pattern.</remarks>
        /// <returns>The cloned message object.</returns>
        public override IMessage Clone()
        {
            return new CFrameworkMessageData(this);
        }


        /// <summary>Serialize the message object into a buffer.</summary>
        /// <param name="p_Buffer">Buffer to serialize into.</param>
        /// <returns>MESSAGE_RESULT.OK on success.</returns>
        public override MESSAGE_RESULT Serialize(IDynamicBuffer p_Buffer)
        {
            // The message data follows the data of the base class.
            //
            int l_Offset    = base.GetSizeSerialized();

            // Serialize base class.
            //
            if (base.Serialize(p_Buffer) != MESSAGE_RESULT.OK)
            {
                return MESSAGE_RESULT.ERR_GENERAL;
            }

            SerializeObject(m_Data, p_Buffer, l_Offset);
            l_Offset    += Marshal.SizeOf(m_Data); 

            // Copy data...
            byte[] l_Buffer = m_DataBuffer.GetBuffer();
            // Writes the payload right after the four-byte count; p_Buffer must already hold
            // GetSizeSerialized bytes.
            Array.Copy(
                l_Buffer                , 
                0                       , 
                p_Buffer.GetBuffer()    , 
                l_Offset                , 
                m_Data.m_ValidData);

            return MESSAGE_RESULT.OK;
        }


        /// <summary>Deserialize the message object from a buffer.</summary>
        /// <param name="p_Buffer">Buffer to deserialize from.</param>
        /// <returns>MESSAGE_RESULT.OK on success.</returns>
        public override MESSAGE_RESULT Deserialize(IDynamicBuffer p_Buffer)
        {
            // Deserialize base class.
            //
            int l_Offset        = base.GetSizeSerialized();

            base.Deserialize(p_Buffer);

            // Deserialize command..
            Object l_Data;
            if (DeserializeObject(typeof(SData), out l_Data, p_Buffer, l_Offset) != MESSAGE_RESULT.OK)
            {
                return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
            }
            m_Data    = (SData)l_Data;

            l_Offset    += Marshal.SizeOf(m_Data);

            // The number of valid data must fit into the received buffer.
            byte[] l_ReceivedBuffer = p_Buffer.GetBuffer();
            // Rejects a negative count or one larger than the bytes left after the header; e.g. 20
            // bytes left and a count of 30 throws.
            if ((m_Data.m_ValidData < 0) ||
                (l_ReceivedBuffer == null) ||
                (l_Offset > l_ReceivedBuffer.Length) ||
                (m_Data.m_ValidData > l_ReceivedBuffer.Length - l_Offset))
            {
                m_Data.m_ValidData  = 0;
                throw new CDataCorruptedException();
            }

            // Copy data...
            if (m_DataBuffer.GetSize() < m_Data.m_ValidData)
            {
                m_DataBuffer.AllocateBuffer(m_Data.m_ValidData);
            }

            Array.Copy(
                p_Buffer.GetBuffer()    ,
                l_Offset                ,
                m_DataBuffer.GetBuffer(),
                0,
                m_Data.m_ValidData);

            return MESSAGE_RESULT.OK;
        }


        /// <summary>Gets the number of bytes required to serialize this object.</summary>
        /// <returns>Size in bytes required.</returns>
        public override int GetSizeSerialized()
        {
            // Clamps the count first so the reported size never exceeds the bytes actually held.
            if (m_Data.m_ValidData > m_DataBuffer.GetSize())
            {
                m_Data.m_ValidData  = m_DataBuffer.GetSize();
            }

            return Marshal.SizeOf(m_Data) + base.GetSizeSerialized() + m_Data.m_ValidData;
        }
    }
}
