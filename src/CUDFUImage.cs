/*
 * Represents one firmware image entry: a fixed header struct plus an ASCII name. The header holds
 * the storage ID, start address, size, flags, version, image CRC and name length. An entry is
 * built either from explicit values or parsed from a byte buffer, and in both cases the header
 * carries a CRC32 over the name and a CRC32 over its own bytes. Verify recomputes both checks,
 * ConvertToBootloaderImageConfig emits the header followed by the name, and Serialize moves the
 * same two parts through an archive. CUDFUImageConfig parses and emits sequences of these entries
 * back to back.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFUImage : ISerializable
    {
        private String m_Name = "";
        private CVersionNumber m_VersionNumber = new CVersionNumber();
        private SUDFUImageHeader m_Header;

        /// <summary>
        /// Header fields are set before any CRC because the header CRC covers them. The name CRC is
        /// stored in the header first and the header CRC is computed last, so the header CRC
        /// includes the name CRC. If the name is too long, the other header fields are already set
        /// but neither CRC is updated.
        /// </summary>
        public UDFU_IMAGE_RESULT Create(uint p_CRC32, uint p_StartAddress, int p_Size, byte p_StorageID, byte p_Flags,
            String p_Name, CVersionNumber p_Version)
        {
            m_Header.m_ImageCRC32 = p_CRC32;
            m_Header.m_StartAddress = p_StartAddress;
            m_Header.m_Size = p_Size;
            m_Header.m_StorageID = p_StorageID;
            m_Header.m_Flags = p_Flags;
            // set version number
            m_VersionNumber = p_Version;
            m_Header.m_Version = m_VersionNumber.StructVersionNumber;
            // set the name
            m_Name = p_Name;
            // check length restriction
            if (m_Name.Length > 0xFF)
            {
                return UDFU_IMAGE_RESULT.ERR_DESCRIPTION_TOO_LONG;
            }
            // The check above keeps the length within the one-byte field. ASCII encoding yields
            // one byte per character, so a 255-character name gives exactly 255 name bytes.
            m_Header.m_NameLength = (byte)m_Name.Length;
            // calculate name CRC32
            m_Header.m_NameCRC32 = CalculateNameCRC32();

            // calculate header CRC32
            m_Header.m_HeaderCRC32 = CalculateHeaderCRC32();

            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Parses one entry starting at p_ReadPos and advances it past the header and name, so
        /// consecutive calls walk a packed list. For a header of H bytes and a 5-character name,
        /// p_ReadPos moves from P to P+H+5. On a failure after the header has been read, it is left
        /// at P+H.
        /// </summary>
        public UDFU_IMAGE_RESULT Create(byte[] p_Buffer, ref uint p_ReadPos)
        {
            uint data_read;
            // deserialize image header
            if (CStructConverter.Deserialize(out m_Header, p_Buffer, p_ReadPos, out data_read) != STRUCT_CONVERTER_RESULT.OK)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            p_ReadPos += data_read;
            
            // The header CRC is checked before m_NameLength is trusted for the bounds test and the
            // name read.
            if (m_Header.m_HeaderCRC32 != CalculateHeaderCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // read the name
            if (p_ReadPos + m_Header.m_NameLength > p_Buffer.Length)
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            m_Name = Encoding.ASCII.GetString(p_Buffer, (int)p_ReadPos, m_Header.m_NameLength);
            // check name CRC
            if (m_Header.m_NameCRC32 != CalculateNameCRC32())
            {
                return UDFU_IMAGE_RESULT.ERR_DATA_CORRUPTED;
            }
            // set the offset
            p_ReadPos += m_Header.m_NameLength;
            // set version nubmer
            m_VersionNumber.Create(m_Header.m_Version);

            return UDFU_IMAGE_RESULT.OK;
        }

        /// <summary>
        /// Entries with neither the BOOTABLE nor the PERFOM_CHECK flag produce an empty array. This
        /// matches the filter CUDFUImageConfig.Create applies when picking images.
        /// </summary>
        public byte[] ConvertToBootloaderImageConfig()
        {
            // only bootable images are converted
            if (!Bootable && !PerformCheck)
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
            return list.ToArray();
        }

        public UDFU_IMAGE_RESULT Verify()
        {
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
            return UDFU_IMAGE_RESULT.OK;
        }

        protected uint CalculateHeaderCRC32()
        {
            // calculate CRC
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            byte[] buffer;
            CStructConverter.Serialize(m_Header, out buffer);
            // The final four bytes of the serialized header are left out of the CRC. The header
            // CRC field must therefore stay the last four bytes of the struct layout, or the
            // stored CRC would feed into its own check.
            crc32.AppendBlock(buffer, buffer.Length - 4);
            return crc32.GetCRC();
        }

        protected uint CalculateNameCRC32()
        {
            // calculate CRC
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            byte[] buffer = Encoding.ASCII.GetBytes(m_Name);
            crc32.AppendBlock(buffer, buffer.Length);
            return crc32.GetCRC();
        }

        /// <summary>
        /// Gets the storage ID
        /// </summary>
        public byte StorageID
        {
            get
            {
                return m_Header.m_StorageID;
            }
        }

        /// <summary>
        /// Gets the start address
        /// </summary>
        public uint StartAddress
        {
            get
            {
                return m_Header.m_StartAddress;
            }
        }

        /// <summary>
        /// Gets the size
        /// </summary>
        public int Size
        {
            get
            {
                return m_Header.m_Size;
            }
        }

        /// <summary>
        /// Gets the image CRC
        /// </summary>
        public uint CRC32
        {
            get
            {
                return m_Header.m_ImageCRC32;
            }
        }

        /// <summary>
        /// Gets the version nubmer
        /// </summary>
        public CVersionNumber VersionNumber
        {
            get
            {
                return m_VersionNumber;
            }
        }

        /// <summary>
        /// Gets the name of the image
        /// </summary>
        public String Name
        {
            get
            {
                return m_Name;
            }
        }

        public bool Bootable
        {
            get
            {
                // True when the BOOTABLE bit is set, regardless of any other bits in m_Flags.
                return (m_Header.m_Flags & (byte)UDFU_IMAGE_FLAG.BOOTABLE) > 0;
            }
        }

        public bool PerformCheck
        {
            get
            {
                return (m_Header.m_Flags & (byte)UDFU_IMAGE_FLAG.PERFOM_CHECK) > 0;
            }
        }

        public bool IsCorrupted
        {
            get
            {
                return (m_Header.m_Flags & (byte)UDFU_IMAGE_FLAG.CORRUPTED) > 0;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}):\n  Storage ID {2}  Flag: {3}\n  Start: 0x{4:x8}\n  Size: 0x{5:x8}",
                m_Name, m_VersionNumber.ToString(), m_Header.m_StorageID, m_Header.m_Flags, m_Header.m_StartAddress , m_Header.m_Size);
        }

        /// <summary>
        /// Serializes the objet using the given archive object
        /// </summary>
        /// <param name="p_Archive">Archive object</param>
        public void Serialize(CArchive p_Archive)
        {
            // serialize header
            byte[] buffer;
            // The header passes through the archive as raw struct bytes and is converted back
            // afterwards. This way m_Header and the version number reflect whatever the archive
            // left in the buffer.
            CStructConverter.Serialize(m_Header, out buffer);
            p_Archive.ProcessData(buffer, buffer.Length);
            if (CStructConverter.Deserialize(out m_Header, buffer, 0) != STRUCT_CONVERTER_RESULT.OK)
            {
                throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.BUFFER_UNDERRUN);
            }
            m_VersionNumber.Create(m_Header.m_Version);
            // serialize name
            buffer = Encoding.ASCII.GetBytes(m_Name);
            // When the current name's byte count differs from m_NameLength, as on a fresh object,
            // a zeroed buffer of exactly m_NameLength bytes is used instead. The archive therefore
            // always moves the number of name bytes the header declares.
            if (buffer.Length != m_Header.m_NameLength)
            {
                buffer = new byte[m_Header.m_NameLength];
            }
            p_Archive.ProcessData(buffer, buffer.Length);
            m_Name = Encoding.ASCII.GetString(buffer);
        }
    }
}
