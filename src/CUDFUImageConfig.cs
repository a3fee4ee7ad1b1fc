/*
 * Builds and parses the image configuration: a header struct, then an ASCII name, then a packed
 * list of CUDFUImage entries. The header holds an initial-value marker, version, name length, name
 * CRC, image count and header CRC. The object is created either from a CUDFUFileImageConfig,
 * keeping only images flagged bootable or to be checked, or from a byte buffer in the same layout.
 * Both paths reject overlapping images and set IsValid only when every step succeeds.
 * ConvertToBootloaderImageConfig and Verify refuse to work while the object is invalid.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Class that represents an UDFU image config
    /// </summary>
    public class CUDFUImageConfig
    {
        /// <summary>
        /// Marker byte placed in every built header and required when parsing one.
        /// </summary>
        const byte INITIAL_VALUE = (byte)0x01;

        private SUDFUImageConfigHeader m_Header;

        private CVersionNumber m_Version = new CVersionNumber();
        private String m_Name = "";
        private List<CUDFUImage> m_Images = new List<CUDFUImage>();
        private bool m_IsValid;

        /// <summary>
        /// Creates the image config from the given file image config
        /// </summary>
        /// <param name="p_FileImageConfig">File image config</param>
        /// <returns>Result</returns>
        public UDFU_IMAGE_RESULT Create(CUDFUFileImageConfig p_FileImageConfig)
        {
            // IsValid is cleared first, so any early return leaves the object marked invalid.
            m_IsValid = false;
            m_Version = p_FileImageConfig.Version;
            m_Header.m_Version = m_Version.StructVersionNumber;
            m_Name = p_FileImageConfig.Name;
            // check length restriction
            if (m_Name.Length > 0xFF)
            {
                return UDFU_IMAGE_RESULT.ERR_DESCRIPTION_TOO_LONG;
            }
            m_Header.m_NameLength = (byte)m_Name.Length;
            m_Header.m_NameCRC32 = CalculateNameCRC32();

            ushort image_count = 0;
            // see how many images are bootable
            m_Images.Clear();
            foreach (CUDFUFileImage image in p_FileImageConfig.Images)
            {
                // The same CUDFUImage objects are kept rather than copied. Images with neither
                // flag are skipped, so image_count matches the entries
                // ConvertToBootloaderImageConfig later emits.
                if (image.udfuImage.PerformCheck || image.udfuImage.Bootable)
                {
                    image_count++;
                    m_Images.Add(image.udfuImage);
                }
            }
            // check if any image is bootable
            if (image_count == 0)
            {
                return UDFU_IMAGE_RESULT.ERR_IMAGE_MISSING_BOOTABLE;
            }
            // check if images are overlapping
            if (CheckForOverlap() != UDFU_IMAGE_RESULT.OK)
            {
                return UDFU_IMAGE_RESULT.ERR_IMAGE_OVERLAPS;
            }

            // CheckForOverlap above has sorted m_Images in place, so the stored and emitted order
            // is by storage ID, then start address.
            m_Header.m_InitialValue = INITIAL_VALUE;
            m_Header.m_ImageCount = image_count;
            // Computed last because it covers the marker, image count, version, name length and
            // name CRC set above.
            m_Header.m_HeaderCRC32 = CalculateHeaderCRC32();
            m_IsValid = true;

            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Creates the image config from the serialized data
        /// </summary>
        /// <param name="p_Buffer">serialized data</param>
        /// <returns>Result</returns>
        public UDFU_IMAGE_RESULT Create(byte[] p_Buffer)
        {
            m_IsValid = false;
            m_Images.Clear();
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            // deserialize header
            uint data_read;
            // The header is read from offset 0. From here on, data_read serves as the running
            // offset through the name and the images.
            if (CStructConverter.Deserialize(out m_Header, p_Buffer, 0, out data_read) != STRUCT_CONVERTER_RESULT.OK)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // check inital value
            if (m_Header.m_InitialValue != INITIAL_VALUE)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // check header CRC
            if (m_Header.m_HeaderCRC32 != CalculateHeaderCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // set version
            m_Version.Create(m_Header.m_Version);
            // deserialize name
            if (data_read + m_Header.m_NameLength >= p_Buffer.Length)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // The test above requires the buffer to reach at least one byte beyond the name, where
            // the image entries begin.
            m_Name = Encoding.ASCII.GetString(p_Buffer, (int)data_read, m_Header.m_NameLength);
            data_read += m_Header.m_NameLength;
            // deserialize images
            for (ushort image_offset = 0; image_offset < m_Header.m_ImageCount; image_offset++)
            {
                CUDFUImage image = new CUDFUImage();
                // Each entry advances data_read past its own header and name. Any bad entry aborts
                // the whole parse with ERR_DATA_CORRUPTED, leaving IsValid false.
                if (image.Create(p_Buffer, ref data_read) != UDFU_IMAGE_RESULT.OK)
                {
                    return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
                }
                m_Images.Add(image);
            }
            UDFU_IMAGE_RESULT result;
            // check if images are overlapping
            if ((result = CheckForOverlap()) != UDFU_IMAGE_RESULT.OK)
            {
                return result;
            }
            m_IsValid = true;
            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Converts the image config to the format is known by the bootloader
        /// </summary>
        /// <returns>Serialized config</returns>
        public byte[] ConvertToBootloaderImageConfig()
        {
            // An object whose last Create failed, or that was never created, yields an empty
            // array.
            if (!IsValid)
            {
                return new byte[0];
            }
            // serialize header
            List<byte> list = new List<byte>();
            byte[] data;
            CStructConverter.Serialize(m_Header, out data);
            list.AddRange(data);
            // add name
            list.AddRange(Encoding.ASCII.GetBytes(m_Name));
            // serialize images
            foreach (CUDFUImage image in m_Images)
            {
                list.AddRange(image.ConvertToBootloaderImageConfig());
            }
          
            return list.ToArray();
        }

        /// <summary>
        /// Checks if the images are overlapping
        /// </summary>
        /// <returns>Result</returns>
        public UDFU_IMAGE_RESULT CheckForOverlap()
        {
            // Sorting in place by storage ID, then start address, puts possible overlaps next to
            // each other, so only adjacent pairs need comparing. Example on one storage: an image
            // at 0x1000 with size 0x800 ends at 0x1800. A next image starting at 0x1800 passes;
            // one starting at 0x17FF overlaps. Lists of zero or one image always pass.
            m_Images.Sort(SortUDFUImages);
            int last_image_index = m_Images.Count - 1;
            for (int image_index = 0; image_index < last_image_index; image_index++)
            {
                CUDFUImage image = m_Images[image_index];
                CUDFUImage next_image = m_Images[image_index + 1];
                if (image.StorageID == next_image.StorageID
                    && image.StartAddress + (uint)image.Size > next_image.StartAddress)
                {
                    return UDFU_IMAGE_RESULT.ERR_IMAGE_OVERLAPS;
                }
            }
            return UDFU_IMAGE_RESULT.OK;
        }

        public UDFU_IMAGE_RESULT Verify()
        {
            if (!IsValid)
            {
                return UDFU_IMAGE_RESULT.ERR_GENERAL;
            }
            // check header CRC
            if (m_Header.m_HeaderCRC32 != CalculateHeaderCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // check name CRC
            if (m_Header.m_NameCRC32 != CalculateNameCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // verfiy all images
            foreach (CUDFUImage image in m_Images)
            {
                if (image.Verify() != UDFU_IMAGE_RESULT.OK)
                {
                    return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
                }
            }
            return UDFU_IMAGE_RESULT.OK;
        }

        private uint CalculateHeaderCRC32()
        {
            // calculate CRC
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            byte[] buffer;
            CStructConverter.Serialize(m_Header, out buffer);
            crc32.AppendBlock(buffer, buffer.Length - 4);
            return crc32.GetCRC();
        }

        private uint CalculateNameCRC32()
        {
            // calculate CRC
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            byte[] buffer = Encoding.ASCII.GetBytes(m_Name);
            crc32.AppendBlock(buffer, buffer.Length);
            return crc32.GetCRC();
        }

        private int SortUDFUImages(CUDFUImage p_Image1, CUDFUImage p_Image2)
        {
            // sort first by storage ID, next by start address
            if (p_Image1.StorageID != p_Image2.StorageID)
            {
                // Both IDs are bytes promoted to int, so the difference lies within -255 to 255
                // and cannot overflow.
                return p_Image1.StorageID - p_Image2.StorageID;
            }
            return p_Image1.StartAddress.CompareTo(p_Image2.StartAddress);
        }

        public bool IsValid
        {
            get
            {
                return m_IsValid;
            }
        }

        /// <summary>
        /// Gets the name
        /// </summary>
        public String Name
        {
            get
            {
                return m_Name;
            }
        }

        /// <summary>
        /// Gets the version object
        /// </summary>
        public CVersionNumber Version
        {
            get
            {
                return m_Version;
            }
        }

        /// <summary>
        /// Gets the UDFU images
        /// </summary>
        public ReadOnlyCollection<CUDFUImage> Images
        {
            get
            {
                // A read-only view over the live list, so later Create calls and the sorting done
                // by CheckForOverlap show through it.
                return m_Images.AsReadOnly();
            }
        }
    }
}
