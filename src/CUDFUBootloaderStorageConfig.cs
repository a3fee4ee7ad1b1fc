/*
 * Describes one bootloader storage region with its ID, start address, size, runnable flag and
 * ASCII name. All of these are filled by Serialize and afterwards only read through the properties
 * and ToString.
 */
using System;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFUBootloaderStorageConfig : ISerializable
    {
        private byte m_StorageID;
        private bool m_Runnable;
        private int m_Size;
        private uint m_StartAddress;
        private string m_Name = "";
        
        public bool IsRunnable
        {
            get
            {
                return m_Runnable;
            }
        }

        public byte StorageID
        {
            get
            {
                return m_StorageID;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        public int Size
        {
            get
            {
                return m_Size;
            }
        }

        public uint StartAddress
        {
            get
            {
                return m_StartAddress;
            }
        }

        public void Serialize(CArchive p_Archive)
        {
            // The order here is size, start address, storage ID, runnable flag, then the name
            // buffer, which differs from the access config's order. The name is decoded as ASCII,
            // so any byte above 0x7F becomes '?'.
            p_Archive.Process(ref m_Size);
            p_Archive.Process(ref m_StartAddress);
            p_Archive.Process(ref m_StorageID);
            p_Archive.Process(ref m_Runnable);
            CDynamicHeapBuffer buffer = new CDynamicHeapBuffer();
            p_Archive.Process(buffer);
            m_Name = Encoding.ASCII.GetString(buffer.GetBuffer());
        }

        public override string ToString()
        {
            return String.Format("Storage ID: {0:G2} Start: 0x{1:X8}  Size: 0x{2:X8}   runnable: {3}  description: {4}",
                m_StorageID, m_StartAddress, m_Size, m_Runnable, m_Name);
        }
    }
}
