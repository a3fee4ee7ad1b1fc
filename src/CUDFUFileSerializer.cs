/*
 * Reads and writes the image configuration file format: a fixed-size header struct holding a CRC32
 * and a byte count, followed by the serialized CUDFUFileImageConfig. WriteToFile serializes the
 * config into a buffer, checksums it, and writes the header and then the payload. ReadFromFile and
 * ReadFromBinary only open a source and pass a BinaryReader to ReadFromBinaryReader, which checks
 * the header, the length and the CRC before deserializing. Failures come back as UDFU_FILE_RESULT
 * values rather than exceptions.
 */
using System;
using System.IO;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Class that represents an UDFU image serializer
    /// </summary>
    public class CUDFUFileSerializer : IUDFUFileSerializer
    {
        public UDFU_FILE_RESULT ReadFromFile(string p_Filename, out CUDFUFileImageConfig p_FileImageConfig)
        {
            BinaryReader reader = null;
            p_FileImageConfig = null;
            try
            {
                FileStream stream = File.Open(p_Filename, FileMode.Open);
                reader = new BinaryReader(stream);
                return ReadFromBinaryReader(reader, out p_FileImageConfig);
            }
            catch (FileNotFoundException)
            {
                // Only a missing file maps to ERR_INVALID_FILENAME. Every other exception,
                // including one raised while parsing, becomes ERR_DATA_CORRUPTED.
                return UDFU_FILE_RESULT.ERR_INVALID_FILENAME;
            }
            catch (Exception)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }
            finally
            {
                if (reader != null)
                {
                    // Closing the BinaryReader also closes the FileStream it wraps.
                    reader.Close();
                }
            }
        }

        public UDFU_FILE_RESULT ReadFromBinary(byte[] p_Binary, out CUDFUFileImageConfig p_FileImageConfig)
        {
            BinaryReader reader = null;
            p_FileImageConfig = null;
            try
            {
                // The array is wrapped in a MemoryStream so files and in-memory images share the
                // same parsing path.
                reader = new BinaryReader(new MemoryStream(p_Binary));
                return ReadFromBinaryReader(reader, out p_FileImageConfig);
            }
            catch (Exception)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        public UDFU_FILE_RESULT WriteToFile(string p_Filename, CUDFUFileImageConfig p_FileImageConfig)
        {
            BinaryWriter writer = null;
            // get the size of the serialized file image first
            byte[] data = new byte[CArchive.GetSerializedSize(p_FileImageConfig)];
            int bytes_written = 0;
            // serialize file image config
            try
            {
                CArchive.SerializeToBuffer(p_FileImageConfig, data, data.Length, out bytes_written);
            }
            catch (CSerializationException)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }
            // The buffer was sized by GetSerializedSize before serializing. If the archive writes
            // a different number of bytes, ERR_GENERAL is returned before the file is opened.
            if (bytes_written != data.Length)
            {
                return UDFU_FILE_RESULT.ERR_GENERAL;
            }
            // calculate CRC of serialized file image config
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            // The CRC covers only the payload, not the header. ReadFromBinaryReader recomputes it
            // the same way over the same bytes.
            crc32.AppendBlock(data, data.Length);
            // create header
            SUDFUBinaryFileHeader header;
            header.m_CRC32 = crc32.GetCRC();
            header.m_Size = bytes_written;
            try
            {
                FileStream stream = File.Open(p_Filename, FileMode.OpenOrCreate);
                writer = new BinaryWriter(stream);
                // writer header
                byte[] header_binary;
                // The header is written first in its struct layout, which is why the reader sizes
                // it with Marshal.SizeOf of the same struct.
                CStructConverter.Serialize(header, out header_binary);
                writer.Write(header_binary, 0, header_binary.Length);
                // writer config
                writer.Write(data, 0, data.Length);
                return UDFU_FILE_RESULT.OK;
            }
            catch (FileNotFoundException)
            {
                return UDFU_FILE_RESULT.ERR_INVALID_FILENAME;
            }
            catch (Exception)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        private UDFU_FILE_RESULT ReadFromBinaryReader(BinaryReader binaryReader, out CUDFUFileImageConfig p_FileImageConfig)
        {
            p_FileImageConfig = null;
            // read header
            byte[] header_data = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(SUDFUBinaryFileHeader))];
            // A short read here is caught below by comparing data_read with the expected header
            // size.
            binaryReader.Read(header_data, 0, header_data.Length);
            SUDFUBinaryFileHeader header;
            
            uint data_read;
            if (CStructConverter.Deserialize(out header, header_data, 0, out data_read) != STRUCT_CONVERTER_RESULT.OK
                || data_read != header_data.Length)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }
            // read file image config
            byte[] data = new byte[header.m_Size];
            // A negative m_Size from a damaged header makes the allocation above throw
            // OverflowException, which the calling method turns into ERR_DATA_CORRUPTED. A read
            // returning fewer bytes than m_Size is likewise reported as corrupted.
            if (binaryReader.Read(data, 0, header.m_Size) != header.m_Size)
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }

            // check CRC of serialized file image config
            CCRC32 crc32 = new CCRC32();
            crc32.Create();
            crc32.AppendBlock(data, data.Length);

            // Deserialization starts only after the CRC over the payload matches the stored value.
            if (header.m_CRC32 != crc32.GetCRC())
            {
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }

            // serialize data into file image config object
            p_FileImageConfig = new CUDFUFileImageConfig();
            try
            {
                CArchive.DeserializeFromBuffer(p_FileImageConfig, data, data.Length);
            }
            catch (CSerializationException)
            {
                // The partly filled object is dropped, so callers always get null along with any
                // error result.
                p_FileImageConfig = null;
                return UDFU_FILE_RESULT.ERR_DATA_CORRUPTED;
            }

            return UDFU_FILE_RESULT.OK;
        }
    }
}
