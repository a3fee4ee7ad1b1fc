/*
 * Provides archive-based serialization where one Serialize method per object serves for writing,
 * reading, sizing and checksumming. CArchive turns each primitive into bytes with BitConverter, in
 * the machine's byte order, and passes them to the subclass's ProcessData. It then rebuilds the
 * value from that same buffer, so an archive that fills the buffer also overwrites the caller's
 * variable. The static helpers create a fresh archive per call and run the object's Serialize
 * through it. CArchiveCalculateSize only counts bytes, CArchiveCalculateCRC32 feeds them into a
 * CRC, and CInArchiveFromBuffer copies them from a buffer at a moving read position.
 */
using System;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public abstract class CArchive : IArchive
    {
        public void Process(ref byte p_Data)
        {
            byte[] l_Buffer = new byte[] { p_Data };
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = l_Buffer[0];
        }

        /// <summary>
        /// Each char travels as one ASCII byte, and characters outside ASCII are encoded as '?'.
        /// </summary>
        public void Process(ref char p_Data)
        {
            byte[] l_Buffer = System.Text.Encoding.ASCII.GetBytes(new char[] { p_Data });
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = System.Text.Encoding.ASCII.GetChars(l_Buffer)[0];
        }

        /// <summary>
        /// On a little-endian machine, 0x1234 goes out as {0x34, 0x12}, and bytes read back are
        /// decoded the same way.
        /// </summary>
        public void Process(ref UInt16 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToUInt16(l_Buffer, 0);
        }

        public void Process(ref Int16 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToInt16(l_Buffer, 0);
        }

        public void Process(ref UInt32 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToUInt32(l_Buffer, 0);
        }

        public void Process(ref Int32 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToInt32(l_Buffer, 0);
        }

        public void Process(ref UInt64 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToUInt64(l_Buffer, 0);
        }

        public void Process(ref Int64 p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToInt64(l_Buffer, 0);
        }

        public void Process(ref float p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToSingle(l_Buffer, 0);
        }

        public void Process(ref double p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToDouble(l_Buffer, 0);
        }

        /// <summary>
        /// A bool takes one byte, 1 or 0; when reading, any non-zero byte gives true.
        /// </summary>
        public void Process(ref bool p_Data)
        {
            byte[] l_Buffer = BitConverter.GetBytes(p_Data);
            ProcessData(l_Buffer, l_Buffer.Length);
            p_Data = BitConverter.ToBoolean(l_Buffer, 0);
        }

        /// <summary>
        /// Nested objects run through this same archive, so they share its running size, CRC or
        /// read position.
        /// </summary>
        public void Process(ISerializable p_Object)
        {
            p_Object.Serialize(this);
        }

        /// <summary>
        /// Runs the object's Serialize against an archive that only adds up byte counts.
        /// </summary>
        public static Int32 GetSerializedSize(ISerializable p_Object)
        {
            var l_Archive = new CArchiveCalculateSize();
            return l_Archive.CalculateSerializedSize(p_Object);
        }

        public static UInt32 GetCRC32(ISerializable p_Object)
        {
            CArchiveCalculateCRC32 l_Archive = new CArchiveCalculateCRC32();
            l_Archive.Create();
            return l_Archive.CalculateCRC32(p_Object);
        }

        public static void SerializeToBuffer(ISerializable p_Object, byte[] p_Buffer, int p_BufferSize, out int p_WrittenBytes)
        {
            var l_Archive = new COutArchiveToBuffer();
            l_Archive.SerializeObjectToBuffer(p_Object, p_Buffer, p_BufferSize, out p_WrittenBytes);
        }

        public static bool SerializePartiallyToBuffer(ISerializable p_Object, int p_ObjectOffset, byte[] p_Buffer, int p_BufferSize, out int p_WrittenBytes)
        {
            var l_Archive = new COutArchiveToBuffer();
            return l_Archive.SerializePartiallyObjectToBuffer(p_Object, p_ObjectOffset, p_Buffer, p_BufferSize, out p_WrittenBytes);
        }

        public static void DeserializeFromBuffer(ISerializable p_Object, byte[] p_Buffer, int p_BufferSize)
        {
            var l_Archive = new CInArchiveFromBuffer();
            l_Archive.DeserializeObjectFromBuffer(p_Object, p_Buffer, p_BufferSize);
        }

        public abstract void ProcessData(byte[] p_Buffer, int p_BufferSize);

    }

    class CArchiveCalculateCRC32 : CArchive
    {
        private CCRC32 m_CRC32 = new CCRC32();

        public void Create()
        {
            m_CRC32.Create();
        }

        public UInt32 CalculateCRC32(ISerializable p_Object)
        {
            // Resetting on each call lets one archive compute several CRCs in turn, each over a
            // single object's bytes.
            m_CRC32.ResetCRC();
            p_Object.Serialize(this);
            return m_CRC32.GetCRC();
        }

        public override void ProcessData(byte[] p_Buffer, int p_BufferSize)
        {
            m_CRC32.AppendBlock(p_Buffer, p_BufferSize);
        }
    }

    class CArchiveCalculateSize : CArchive
    {
        private int m_Size;

        /// <summary>
        /// Counts without copying data. For example, an object that processes an Int32, a UInt16
        /// and a bool gives 4 + 2 + 1 = 7.
        /// </summary>
        public int CalculateSerializedSize(ISerializable p_Object)
        {
            m_Size = 0;
            p_Object.Serialize(this);
            return m_Size;
        }

        public override void ProcessData(byte[] p_Buffer, int p_BufferSize)
        {
            m_Size += p_BufferSize;
        }
    }

    public class CInArchiveFromBuffer : CArchive
    {
        private byte[] m_Buffer;
        private int m_BufferSize;
        private int m_CurrentPos;

        /// <summary>
        /// p_BufferSize may be smaller than the array to limit what can be read, and bytes left
        /// over after Serialize returns are ignored.
        /// </summary>
        public void DeserializeObjectFromBuffer(ISerializable p_Object, byte[] p_Buffer, int p_BufferSize)
        {
            m_Buffer = p_Buffer;
            m_BufferSize = p_BufferSize;
            m_CurrentPos = 0;
            p_Object.Serialize(this);
        }

        public override void ProcessData(byte[] p_Buffer, int p_BufferSize)
        {
            // With p_BufferSize 6, reading two Int32 values first takes bytes 0 to 3, then finds
            // only 2 bytes left and throws BUFFER_UNDERRUN. Fields read before the throw keep
            // their new values.
            if(m_BufferSize - m_CurrentPos >= p_BufferSize)
            {
                Array.Copy(m_Buffer, m_CurrentPos, p_Buffer, 0, p_BufferSize);
                m_CurrentPos += p_BufferSize;
            }
            else
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.BUFFER_UNDERRUN);
            }
        }
    }
}
