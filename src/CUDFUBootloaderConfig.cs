/*
 * Holds the bootloader's storage layout as read from an archive: one list of storage descriptions
 * and one list of access windows into those storages. Serialize empties both lists and checks a
 * version byte. For each list in turn it then reads a count byte and that many entries, each entry
 * reading itself through its own Serialize. GetImageConfigAccess then searches the access list for
 * the entry whose mode marks the image configuration.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Class that represents the bootloader configuration
    /// </summary>
    public class CUDFUBootloaderConfig : ISerializable
    {
        #region Data

        // version
        private byte m_Version = 1;

        /// <summary>
        /// List with storage configurations
        /// </summary>
        private List<CUDFUBootloaderStorageConfig> m_Storages = new List<CUDFUBootloaderStorageConfig>();

        /// <summary>
        /// List with storage access configurations
        /// </summary>
        private List<CUDFUBootloaderStorageAccessConfig> m_StorageAccess = new List<CUDFUBootloaderStorageAccessConfig>();

        #endregion

        #region Methods

        /// <summary>
        /// Gets the imae confg storage access configuration
        /// </summary>
        public bool GetImageConfigAccess(out CUDFUBootloaderStorageAccessConfig p_ImageConfigAccess)
        {
            // Scans in list order and returns the first entry whose mode is IMAGE_CONFIG. With no
            // match, or with an empty list before Serialize has run, the out value stays null and
            // the result is false.
            p_ImageConfigAccess = null;
            foreach (CUDFUBootloaderStorageAccessConfig config in m_StorageAccess)
            {
                if (config.AccessMode == UDFU_STORAGE_ACCESS.IMAGE_CONFIG)
                {
                    p_ImageConfigAccess = config;
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Properties

        /// <summary>
        ///  Gets the storages
        /// </summary>
        public List<CUDFUBootloaderStorageConfig> Storages
        {
            get
            {
                return m_Storages;
            }
        }

        /// <summary>
        /// Gets the storage access configs 
        /// </summary>
        public List<CUDFUBootloaderStorageAccessConfig> StorageAccess
        {
            get
            {
                return m_StorageAccess;
            }
        }

        public void Serialize(CArchive p_Archive)
        {
            // Both lists are emptied first, so a repeated Serialize replaces entries rather than
            // appending them. Storages and StorageAccess hand out these same list objects, so
            // callers already holding them see the change.
            m_Storages.Clear();
            m_StorageAccess.Clear();
            byte version = 0;
            p_Archive.Process(ref version);
            // The archive's version byte must equal m_Version, which is 1. Any other value throws
            // DATA_MISMATCH before any entry is read, leaving both lists empty.
            if (m_Version != version)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.DATA_MISMATCH);
            }
            // storage configs
            byte count = 0;
            // The count is a single byte, so each list holds at most 255 entries. The two
            // count-and-list blocks always follow in this fixed order: storages first, then access
            // windows.
            p_Archive.Process(ref count);
            for (int i = 0; i < count; i++)
            {
                CUDFUBootloaderStorageConfig config = new CUDFUBootloaderStorageConfig();
                p_Archive.Process(config);
                m_Storages.Add(config);
            }
            // storage access configs
            count = 0;
            p_Archive.Process(ref count);
            for (int i = 0; i < count; i++)
            {
                CUDFUBootloaderStorageAccessConfig config = new CUDFUBootloaderStorageAccessConfig();
                p_Archive.Process(config);
                m_StorageAccess.Add(config);
            }
        }

        #endregion
    }
}
