namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Image object of a UDFU-file.
    /// </summary>
    public class CUDFUFileImage : ISerializable
    {
        /// <summary>
        /// The actual image payload.
        /// </summary>
        private byte[] m_BinaryImage;

        /// <summary>
        /// The image configuration.
        /// </summary>
        private CUDFUImage m_UDFUImage = new CUDFUImage();

        /// <summary>
        /// Creates an instance of this class with the given settings.
        /// </summary>
        /// <param name="p_Image">The actual image data.</param>
        /// <param name="p_StartAddress">The image start address.</param>
        /// <param name="p_StorageID">The image storage id.</param>
        /// <param name="p_Flags">The image flags.</param>
        /// <param name="p_Name">The name of the image.</param>
        /// <param name="p_Version">The version number of the image.</param>
        /// <returns>Result value with an information about the process.</returns>
        public UDFU_IMAGE_RESULT Create(byte[] p_Image, uint p_StartAddress, byte p_StorageID, byte p_Flags, string p_Name, CVersionNumber p_Version)
        {
            // The array is kept by reference. If the caller changes it later, the stored CRC no
            // longer matches and Verify fails.
            m_BinaryImage = p_Image;
            // The CRC is taken over the whole payload, and the payload length becomes the
            // configured size.
            return m_UDFUImage.Create(CalculateImageCRC32(), p_StartAddress, m_BinaryImage.Length, p_StorageID, p_Flags, p_Name, p_Version);
        }

        /// <summary>
        /// Creates an instance of this class with the given settings.
        /// </summary>
        /// <param name="p_BinaryImage">The actual image data.</param>
        /// <param name="p_UDFUImage">The image configuration.</param>
        /// <returns>Result value with an information about the process.</returns>
        public UDFU_IMAGE_RESULT Create(byte[] p_BinaryImage, CUDFUImage p_UDFUImage)
        {
            // This overload adopts the stored CRC instead of computing a new one, so Verify
            // decides whether the data matches.
            m_BinaryImage = p_BinaryImage;
            m_UDFUImage = p_UDFUImage;

            return Verify();
        }

        /// <summary>
        /// Verify the UDFU-object integrity.
        /// </summary>
        /// <returns>Result value with an information about the process.</returns>
        public UDFU_IMAGE_RESULT Verify()
        {
            if (m_UDFUImage.Verify() != UDFU_IMAGE_RESULT.OK)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // Verify fails if the payload changed after its CRC was recorded.
            if (m_UDFUImage.CRC32 != CalculateImageCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Calculates the CRC32-value on the given image data.
        /// </summary>
        /// <returns>The resulting CRC32-value.</returns>
        private uint CalculateImageCRC32()
        {
            CCRC32 l_CRC32 = new CCRC32();
            l_CRC32.Create();
            l_CRC32.AppendBlock(m_BinaryImage, m_BinaryImage.Length);

            return l_CRC32.GetCRC();
        }

        /// <summary>
        /// The actual image payload.
        /// </summary>
        /// <value>The actual image payload.</value>
        public byte[] BinaryImage
        {
            get { return m_BinaryImage; }
        }

        /// <summary>
        /// The image configuration.
        /// </summary>
        /// <value>The image configuration.</value>
        public CUDFUImage udfuImage
        {
            get { return m_UDFUImage; }
        }

        /// <summary>
        /// Serialize this object.
        /// </summary>
        /// <param name="p_Archive">The archive on which to serialize this object.</param>
        public void Serialize(CArchive p_Archive)
        {
            // The configuration is processed first, so when reading, Size is known before the
            // payload buffer is sized.
            p_Archive.Process(m_UDFUImage);
            if (m_BinaryImage == null || m_BinaryImage.Length != m_UDFUImage.Size)
            {
                // When the length already matches, the existing array is reused. Otherwise it is
                // replaced by a zeroed array of Size bytes.
                m_BinaryImage = new byte[m_UDFUImage.Size];
            }
            p_Archive.ProcessData(m_BinaryImage, m_BinaryImage.Length);
        }
    }
}
