using System.Collections.Generic;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Configuration for a usb device firmware upgrade with the corresponding .udfu-file images.
    /// </summary>
    public class CUDFUFileImageConfig : ISerializable
    {
        /// <summary>
        /// List of compatible device groups.
        /// </summary>
        private List<CDeviceGroup> m_DeviceGroups = new List<CDeviceGroup>();

        /// <summary>
        /// Descrete name of the upgrade.
        /// </summary>
        private string m_Name = "";

        /// <summary>
        /// Version number of the upgrade.
        /// </summary>
        private CVersionNumber m_VersionNumber = new CVersionNumber();

        /// <summary>
        /// List of the upgrade .udfu-file images.
        /// </summary>
        private List<CUDFUFileImage> m_Images = new List<CUDFUFileImage>();

        /// <summary>
        /// Creates an instance of this class with the given settings.
        /// </summary>
        /// <param name="p_Name">The name of the upgrade.</param>
        /// <param name="p_VersionNumber">The version number of the upgrade.</param>
        /// <param name="p_Images">List of the upgrade .udfu-file images</param>
        /// <param name="p_DeviceGroup">List of compatible device groups.</param>
        /// <returns>Result value with an information about the process.</returns>
        public UDFU_IMAGE_RESULT Create(string p_Name, CVersionNumber p_VersionNumber, List<CUDFUFileImage> p_Images, List<CDeviceGroup> p_DeviceGroup)
        {
            // The lists are stored by reference. CheckForOverlap sorts p_Images in place, so the
            // caller's list order changes, and on failure the fields are already replaced.
            m_Name = p_Name;
            m_VersionNumber = p_VersionNumber;
            m_Images = p_Images;
            m_DeviceGroups = p_DeviceGroup;

            UDFU_IMAGE_RESULT l_Result;
            if ((l_Result = Verify()) != UDFU_IMAGE_RESULT.OK)
            {
                return l_Result;
            }
            if ((l_Result = CheckForOverlap()) != UDFU_IMAGE_RESULT.OK)
            {
                return l_Result;
            }

            // At least one image must be bootable. OK is returned at the first bootable image
            // found.
            foreach (CUDFUFileImage l_Image in m_Images)
            {
                if (l_Image.udfuImage.Bootable)
                {
                    return UDFU_IMAGE_RESULT.OK;
                }
            }

            return UDFU_IMAGE_RESULT.ERR_IMAGE_MISSING_BOOTABLE;
        }

        /// <summary>
        /// Check is the given .p_Device is compatible with the UDFU config.
        /// </summary>
        /// <param name="p_Device">The device.</param>
        /// <returns>true, if compatible, false otherwise.</returns>
        public bool IsCompatible(IFrameworkDevice p_Device)
        {
            foreach (CDeviceGroup l_DeviceGroup in m_DeviceGroups)
            {
                // A device whose group is not valid is never compatible, even if a listed group
                // equals it.
                if (p_Device.DeviceGroup.IsValid && l_DeviceGroup.Equals(p_Device.DeviceGroup))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Verify the integrity of the UDFU config.
        /// </summary>
        /// <returns><see cref="UDFU_IMAGE_RESULT"/></returns>
        private UDFU_IMAGE_RESULT Verify()
        {
            // An empty image list is an error.
            if (m_Images.Count == 0)
            {
                return UDFU_IMAGE_RESULT.ERR_GENERAL;
            }
            foreach (CUDFUFileImage l_Image in m_Images)
            {
                if (l_Image.Verify() != UDFU_IMAGE_RESULT.OK)
                {
                    return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
                }
            }

            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Check for overlapping images.
        /// </summary>
        /// <returns><see cref="UDFU_IMAGE_RESULT"/></returns>
        private UDFU_IMAGE_RESULT CheckForOverlap()
        {
            // Sorting by storage ID and then by start address means only neighbouring images need
            // comparing.
            m_Images.Sort(SortUDFUFileImages);

            // With fewer than two images the loop does not run.
            for (int i = 0, n = m_Images.Count - 1; i < n; i++)
            {
                CUDFUImage l_CurrentImage = m_Images[i].udfuImage;
                // The end address is exclusive, so images that only touch are allowed. For
                // example, 0x200 bytes at 0x1000 followed by an image at 0x1200 pass, but one at
                // 0x11FF overlaps.
                if (l_CurrentImage.StorageID == m_Images[i + 1].udfuImage.StorageID
                    && l_CurrentImage.StartAddress + l_CurrentImage.Size > m_Images[i + 1].udfuImage.StartAddress)
                {
                    return UDFU_IMAGE_RESULT.ERR_IMAGE_OVERLAPS;
                }
            }
            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Callback method for sorting of images.
        /// </summary>
        /// <param name="p_Image1">First image to compare.</param>
        /// <param name="p_Image2">Second image to compare.</param>
        /// <returns>> 0, p_Image1 > p_Image2; == 0, p_Image1 == p_Image2; < 0, p_Image1 < p_Image2;</returns>
        private int SortUDFUFileImages(CUDFUFileImage p_Image1, CUDFUFileImage p_Image2)
        {
            if (p_Image1.udfuImage.StorageID != p_Image2.udfuImage.StorageID)
            {
                return p_Image1.udfuImage.StorageID - p_Image2.udfuImage.StorageID;
            }
            return p_Image1.udfuImage.StartAddress.CompareTo(p_Image2.udfuImage.StartAddress);
        }

        /// <summary>
        /// Descrete name of the upgrade.
        /// </summary>
        /// <value>Descrete name of the upgrade.</value>
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Version number of the upgrade.
        /// </summary>
        public CVersionNumber Version
        {
            get { return m_VersionNumber; }
        }

        /// <summary>
        /// List of the upgrade .udfu-file images.
        /// </summary>
        public List<CUDFUFileImage> Images
        {
            get { return m_Images; }
        }

        /// <summary>
        /// List of compatible device groups.
        /// </summary>
        /// <value>List of device groups.</value>
        public List<CDeviceGroup> DeviceGroups
        {
            get { return m_DeviceGroups; }
        }

        /// <summary>
        /// Serialize this object.
        /// </summary>
        /// <param name="p_Archive">The archive on which to serialize this object.</param>
        public void Serialize(CArchive p_Archive)
        {
            // Reading and writing use the same order: version, group count, groups, name, image
            // count, images.
            p_Archive.Process(m_VersionNumber);

            int l_NumberOfDeviceGroups = m_DeviceGroups.Count;
            // When writing, the current count is stored. When reading, the archive replaces it,
            // and the list is rebuilt with new objects only if the count differs.
            p_Archive.Process(ref l_NumberOfDeviceGroups);
            if (m_DeviceGroups.Count != l_NumberOfDeviceGroups)
            {
                m_DeviceGroups.Clear();
                for (int i = 0; i < l_NumberOfDeviceGroups; i++)
                {
                    m_DeviceGroups.Add(new CDeviceGroup());
                }
            }
            foreach (CDeviceGroup l_DeviceGroup in m_DeviceGroups)
            {
                p_Archive.Process(l_DeviceGroup);
            }

            // The name is stored as ASCII, so non-ASCII characters become '?'.
            CDynamicHeapBuffer l_Name = new CDynamicHeapBuffer(Encoding.ASCII.GetBytes(m_Name));
            p_Archive.Process(l_Name);
            m_Name = Encoding.ASCII.GetString(l_Name.GetBuffer());

            int l_NumberOfImages = m_Images.Count;
            p_Archive.Process(ref l_NumberOfImages);
            if (m_Images.Count != l_NumberOfImages)
            {
                m_Images.Clear();
                for (int i = 0; i < l_NumberOfImages; i++)
                {
                    m_Images.Add(new CUDFUFileImage());
                }
            }
            foreach (CUDFUFileImage l_Image in m_Images)
            {
                p_Archive.Process(l_Image);
            }
            // These checks run after both reading and writing. The bootable check from Create is
            // not repeated here.
            if(Verify() != UDFU_IMAGE_RESULT.OK)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.DATA_MISMATCH);
            }
            if (CheckForOverlap() != UDFU_IMAGE_RESULT.OK)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.DATA_MISMATCH);
            }
        }
    }
}
