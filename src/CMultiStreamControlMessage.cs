/*
 * Header of a multi-stream transfer, read and written through the same Serialize method. It holds
 * a fixed start byte, the stream ID, payload size, sequence number, control flags and payload CRC,
 * followed by a CRC32 over those fields. Create must run before use to prepare the CRC engine.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    internal class CMultiStreamControlMessage : ISerializable
    {

        private CCRC32 m_Crc32 = new CCRC32();
        public byte ControlFlags;
        public uint PayloadCrc32;
        public byte PayloadSize;
        public byte SequenzeNumber;
        public uint StreamID;

        /// <summary>
        /// Covers the header fields in wire order, with the two uint fields taken as BitConverter
        /// bytes in machine byte order. The start byte is not included.
        /// </summary>
        private uint CalculateCRC32()
        {
            this.m_Crc32.ResetCRC();
            byte[] l_Buffer = BitConverter.GetBytes(this.StreamID);
            this.m_Crc32.AppendBlock(l_Buffer, l_Buffer.Length);
            this.m_Crc32.Append(this.PayloadSize);
            this.m_Crc32.Append(this.SequenzeNumber);
            this.m_Crc32.Append(this.ControlFlags);
            l_Buffer = BitConverter.GetBytes(this.PayloadCrc32);
            this.m_Crc32.AppendBlock(l_Buffer, l_Buffer.Length);
            return this.m_Crc32.GetCRC();
        }

        public void Create()
        {
            this.m_Crc32.Create();
        }

        public void Serialize(CArchive p_Archive)
        {
            // Processing the local value writes it when sending and replaces it when reading, so
            // the check fails only when a different byte is received.
            byte l_StartByte = 60;
            p_Archive.Process(ref l_StartByte);
            if (l_StartByte != 60)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.DATA_MISMATCH);
            }
            // Computed from the current fields first. When writing, this value is sent and the
            // recheck below matches. When reading, it is overwritten by the received CRC and
            // compared with the CRC of the freshly read fields.
            uint l_CRC32 = this.CalculateCRC32();
            p_Archive.Process(ref this.StreamID);
            p_Archive.Process(ref this.PayloadSize);
            p_Archive.Process(ref this.SequenzeNumber);
            p_Archive.Process(ref this.ControlFlags);
            p_Archive.Process(ref this.PayloadCrc32);
            p_Archive.Process(ref l_CRC32);
            if (l_CRC32 != this.CalculateCRC32())
            {
                throw new CDataCorruptedException();
            }
        }

        public override string ToString()
        {
            string l_Type = "";
            if ((this.ControlFlags & (byte)MULTI_STREAM_CONTROL_FLAG.SYNC) != 0)
            {
                l_Type += "Sync";
            }
            else
            {
                l_Type += "Data";
            }
            if ((this.ControlFlags & (byte)MULTI_STREAM_CONTROL_FLAG.ACK) != 0)
            {
                l_Type += " Ack";
            }
            if ((this.ControlFlags & (byte)MULTI_STREAM_CONTROL_FLAG.NACK) != 0)
            {
                l_Type += " NAck";
            }
            if ((this.ControlFlags & (byte)MULTI_STREAM_CONTROL_FLAG.CORRUPTED) != 0)
            {
                l_Type += " Corrupted";
            }
            return string.Format("Target: {0,3}  SeqNr: {1,5} Type: {2,14} Datasize: {3,3}", this.StreamID, this.SequenzeNumber, l_Type, this.PayloadSize);
        }
    }
}
