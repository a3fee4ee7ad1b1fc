namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>This class implements the command messages.</summary>
    public class CFrameworkMessageCommand : CCRC32Message
    {
        /// <summary>
        /// Pack=1 keeps the wire layout at exactly two bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct SData
        {
            public UInt16           m_Command;
        }

        private SData               m_Data;


        /// <summary>Creates a new message object.</summary>
        public CFrameworkMessageCommand()
        {
        }


        /// <summary>Creates a new message by copying an existing one.</summary>
        /// <param name="p_Message">The message to copy.</param>
        public CFrameworkMessageCommand(CFrameworkMessageCommand p_Message) : base(p_Message)
        {
            m_Data.m_Command    = p_Message.GetCommand();
        }

        
        /// <summary>Creates a new CFrameworkMessageCommand of the given message type.</summary>
        /// <returns>FRAMEWORK_RESULT.OK on success.</returns>
        public new FRAMEWORK_RESULT Create(UInt16 p_MessageType, ICRC32 p_CRC32)
        {
            if (base.Create(p_MessageType, p_CRC32) != CRC32MESSAGE_RESULT.OK)
            {
                return FRAMEWORK_RESULT.ERR_GENERAL;
            }

            return FRAMEWORK_RESULT.OK;
        }


        /// <summary>Get the command value.</summary>
        /// <returns>Command value.</returns>
        public UInt16 GetCommand()
        {
            return m_Data.m_Command;
        }


        /// <summary>Set the command value.</summary>
        /// <param name="p_Command">Command value.</param>
        public void SetCommand(UInt16 p_Command)
        {
            m_Data.m_Command    = p_Command;
        }


        /// <summary>Appends the command message to a CRC-32.</summary>
        /// <param name="p_CRC32">The CRC-32 to append.</param>
        public override void AppendCRC32(ICRC32 p_CRC32)
        {
            // Only the command is added to the CRC; the base class covers its own fields.
            Byte[] l_Buffer;
            CStructConverter.Serialize(m_Data, out l_Buffer);

            p_CRC32.AppendBlock(l_Buffer, l_Buffer.Length);
        }


        /// <summary>Clones a message.</summary>
        /// <remarks>This method implements parts of the prototype pattern.</remarks>
        /// <returns>The cloned message object.
        /// </returns>
        public override IMessage Clone()
        {
            return new CFrameworkMessageCommand(this);
        }


        /// <summary>Serialize the message object into a buffer.</summary>
        /// <param name="p_Buffer">Buffer to serialize into.</param>
        /// <returns>MESSAGE_RESULT.OK on success.</returns>
        public override MESSAGE_RESULT Serialize(IDynamicBuffer p_Buffer)
        {
            // The command follows the data of the base class.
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

            return MESSAGE_RESULT.OK;
        }


        /// <summary>Deserialize the message object from a buffer.</summary>
        /// <param name="p_Buffer">Buffer to deserialize from.</param>
        /// <returns>MESSAGE_RESULT.OK on success.</returns>
        public override MESSAGE_RESULT Deserialize(IDynamicBuffer p_Buffer)
        {
            // Deserialize base class.
            //
            int l_Offset    = base.GetSizeSerialized();

            base.Deserialize(p_Buffer);


            Object l_Data;
            if (DeserializeObject(typeof(SData), out l_Data, p_Buffer, l_Offset) != MESSAGE_RESULT.OK)
            {
                return MESSAGE_RESULT.ERR_SERIALIZE_MEMORY_FAIL;
            }
            m_Data  = (SData)l_Data;

            return MESSAGE_RESULT.OK;
        }

        /// <summary>Gets the number of bytes required to serialize this object.</summary>
        /// <returns>Size in bytes required.</returns>
        public override int GetSizeSerialized()
        {
            // Size is the two-byte command plus the base header.
            return Marshal.SizeOf(m_Data) + base.GetSizeSerialized();
        }
    }
}
