/*
 * Describes one access window into a bootloader storage: a storage ID, an access mode, a size and
 * a start address. All four are filled from an archive and then exposed read-only.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFUBootloaderStorageAccessConfig : ISerializable
    {
        #region Data

        // start address
        private uint m_StartAddress;

        // size
        private int m_Size;

        // storage id
        private byte m_StorageID;

        // mode
        UDFU_STORAGE_ACCESS m_AccessMode;
        #endregion

        #region Properties

        public UDFU_STORAGE_ACCESS AccessMode 
        {
            get
            {
                return m_AccessMode;
            }
        }

        /// <summary>
        /// Gets the storage ID
        /// </summary>
        public byte StorageID
        {
            get
            {
                return m_StorageID;
            }
        }

        /// <summary>
        /// Gets the size
        /// </summary>
        public int Size
        {
            get
            {
                return m_Size;
            }
        }

        /// <summary>
        /// Gets the start address
        /// </summary>
        public uint StartAddress
        {
            get
            {
                return m_StartAddress;
            }
        }

        #endregion

        public void Serialize(CArchive p_Archive)
        {
            // Fields are processed in the stream's order: storage ID, mode, size, start address.
            // Reordering these lines breaks compatibility with that stream. The mode travels as a
            // raw byte and is cast to the enum, so a value with no named member is kept as its
            // bare number.
            p_Archive.Process(ref m_StorageID);
            byte mode = 0;
            p_Archive.Process(ref mode);
            m_AccessMode = (UDFU_STORAGE_ACCESS)mode;
            p_Archive.Process(ref m_Size);
            p_Archive.Process(ref m_StartAddress);
        }

        public override string ToString()
        {
            return String.Format("Storage ID: {0:G2}  start: 0x{1:X8}  size: 0x{2:X8}  mode: {3}",
                m_StorageID, m_StartAddress, m_Size, m_AccessMode);
        }
    }
}
