namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    /// <summary>
    /// Control message with a fixed start byte and a CRC-32 over its header fields. The same
    /// Serialize method both reads and writes.
    /// </summary>
    internal class CMultiStreamControlMessage : ISerializable
    {

        private CCRC32 m_Crc32 = new CCRC32();
        public byte ControlFlags;
        public uint PayloadCrc32;
        public byte PayloadSize;
        public byte SequenzeNumber;
        public uint StreamID;

        /// <summary>
        /// Field order and byte layout here must stay in step with Serialize, or stored and
        /// recomputed checksums will never match.
        /// </summary>
        private uint CalculateCRC32()
        {
            this.m_Crc32.ResetCRC();
            byte[] buffer = BitConverter.GetBytes(this.StreamID);
            this.m_Crc32.AppendBlock(buffer, buffer.Length);
            this.m_Crc32.Append(this.PayloadSize);
            this.m_Crc32.Append(this.SequenzeNumber);
            this.m_Crc32.Append(this.ControlFlags);
            buffer = BitConverter.GetBytes(this.PayloadCrc32);
            this.m_Crc32.AppendBlock(buffer, buffer.Length);
            return this.m_Crc32.GetCRC();
        }

        public void Create()
        {
            this.m_Crc32.Create();
        }

        public void Serialize(CArchive p_Archive)
        {
            // When reading, the archive replaces 60 with the received byte; any other value means
            // the message start is misaligned.
            byte num = 60;
            p_Archive.Process(ref num);
            if (num != 60)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.DATA_MISMATCH);
            }
            // Computed before the fields are processed, so a writer sends the checksum of its
            // current fields. A reader overwrites it with the received value.
            uint num2 = this.CalculateCRC32();
            p_Archive.Process(ref this.StreamID);
            p_Archive.Process(ref this.PayloadSize);
            p_Archive.Process(ref this.SequenzeNumber);
            p_Archive.Process(ref this.ControlFlags);
            p_Archive.Process(ref this.PayloadCrc32);
            p_Archive.Process(ref num2);
            // When reading, this compares the received checksum with one computed over the
            // received fields.
            if (num2 != this.CalculateCRC32())
            {
                throw new CDataCorruptedException();
            }
        }

        public override string ToString()
        {
            string str = "";
            if ((this.ControlFlags & 4) != 0)
            {
                str = str + "Sync";
            }
            else
            {
                str = str + "Data";
            }
            if ((this.ControlFlags & 1) != 0)
            {
                str = str + " Ack";
            }
            if ((this.ControlFlags & 2) != 0)
            {
                str = str + " NAck";
            }
            if ((this.ControlFlags & 8) != 0)
            {
                str = str + " Corrupted";
            }
            return string.Format("Target: {0,3}  SeqNr: {1,5} Type: {2,14} Datasize: {3,3}", new object[] { this.StreamID, this.SequenzeNumber, str, this.PayloadSize });
        }
    }
}
