using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Class representation of a single hex-line in an .hex-file.
    /// </summary>
    public class CIntelHexLine
    {
        /// <summary>
        /// The payload bytes of this hex-line.
        /// </summary>
        private byte[] m_Data;

        /// <summary>
        /// The address offset of this hex-line.
        /// </summary>
        private uint m_Address;

        /// <summary>
        /// The type of this hex-line.
        /// </summary>
        private INTEL_HEX_LINE_TYPE m_Type;

        /// <summary>
        /// Creates an instance of this class with the given settings.
        /// </summary>
        /// <param name="p_Line">The representative string of the hex-line.</param>
        /// <returns>Result value with an information about the process.</returns>
        public FILE_CONVERTER Create(string p_Line)
        {
            // An empty line is rejected before Substring(1) and the colon check index into it.
            if (p_Line.Length == 0)
            {
                return FILE_CONVERTER.ERR_DATA_CORRUPTED;
            }
            // The leading colon is skipped here and checked below. An odd trailing character is
            // ignored, and an invalid hex digit yields an empty array.
            byte[] l_Line = HexStringToByteArray(p_Line.Substring(1));

            // The byte sum wraps modulo 256 and includes the checksum byte, so a valid line sums
            // to zero. For example, the end-of-file bytes 00 00 00 01 FF sum to 0x100, which wraps
            // to 0.
            byte l_Checksum = 0x00;
            for (int i = 0; i < l_Line.Length; i++)
            {
                l_Checksum += l_Line[i];
            }

            if ( p_Line[(int)INTEL_HEX_LINE.POS_COLON] != ':'
              || l_Line.Length < (int)INTEL_HEX_LINE.MIN_LENGTH
              || l_Line.Length - (int)INTEL_HEX_LINE.MIN_LENGTH != l_Line[(int)INTEL_HEX_LINE.POS_DATA_COUNT]
              || l_Checksum != 0x00
              || l_Line[(int)INTEL_HEX_LINE.POS_TYPE] >= (int)INTEL_HEX_LINE_TYPE.COUNT)
            {
                return FILE_CONVERTER.ERR_DATA_CORRUPTED;
            }

            // The address field is big-endian.
            m_Address = (UInt16)((l_Line[(int)INTEL_HEX_LINE.POS_ADDRESS] << 8) + l_Line[(int)INTEL_HEX_LINE.POS_ADDRESS + 1]);
            m_Type = (INTEL_HEX_LINE_TYPE)l_Line[(int)INTEL_HEX_LINE.POS_TYPE];
            m_Data = new byte[l_Line[(int)INTEL_HEX_LINE.POS_DATA_COUNT]];
            Array.Copy(l_Line, (int)INTEL_HEX_LINE.POS_DATA, m_Data, 0, l_Line[(int)INTEL_HEX_LINE.POS_DATA_COUNT]);

            switch (m_Type)
            {
                // Data lines return here before the address check, so only data lines may carry a
                // non-zero address.
                case INTEL_HEX_LINE_TYPE.DATA:
                    return FILE_CONVERTER.OK;
                case INTEL_HEX_LINE_TYPE.END_OF_FILE:
                    if (m_Data.Length != (int)INTEL_HEX_LINE.DATA_COUNT_EOF)
                    {
                        return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                    }
                    break;
                case INTEL_HEX_LINE_TYPE.EXTENDED_LINEAR_ADDRESS:
                    if (m_Data.Length != (int)INTEL_HEX_LINE.DATA_COUNT_ELA)
                    {
                        return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                    }
                    break;
                case INTEL_HEX_LINE_TYPE.EXTENDED_SEGMENT_ADDRESS:
                    if (m_Data.Length != (int)INTEL_HEX_LINE.DATA_COUNT_ESA)
                    {
                        return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                    }
                    break;
                case INTEL_HEX_LINE_TYPE.START_LINEAR_ADDRESS:
                    if (m_Data.Length != (int)INTEL_HEX_LINE.DATA_COUNT_SLA)
                    {
                        return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                    }
                    break;
                case INTEL_HEX_LINE_TYPE.START_SEGMENT_ADDRESS:
                    if (m_Data.Length != (int)INTEL_HEX_LINE.DATA_COUNT_SSA)
                    {
                        return FILE_CONVERTER.ERR_DATA_CORRUPTED;
                    }
                    break;
            }

            // Every non-data record must have the address 0000.
            if (m_Address != 0x0000)
            {
                return FILE_CONVERTER.ERR_DATA_CORRUPTED;
            }

            return FILE_CONVERTER.OK;
        }

        /// <summary>
        /// Convert the given string-wise hex data to actual byte representation.
        /// </summary>
        /// <param name="p_HexString">The hex string.</param>
        /// <returns>The converted byte[] array.</returns>
        private byte[] HexStringToByteArray(string p_HexString)
        {
            int l_ArrayLength = p_HexString.Length / 2;
            byte[] l_Array = new byte[l_ArrayLength];
            try
            {
                for (int i = 0; i < l_ArrayLength; i++)
                {
                    l_Array[i] = Convert.ToByte(p_HexString.Substring(i * 2, 2), 16);
                }
            }
            catch (Exception)
            {
                return new byte[0];
            }
            return l_Array;
        }

        /// <summary>
        /// The payload of this hex-line.
        /// </summary>
        /// <value>The payload of this hex-line.</value>
        public byte[] Data
        {
            get { return m_Data; }
        }

        /// <summary>
        /// The address offset of this hex-line.
        /// </summary>
        /// <value>The address offset of this hex-line.</value>
        public uint Address
        {
            get { return m_Address; }
        }

        /// <summary>
        /// The type of this hex-line.
        /// </summary>
        /// <value>The type of this hex-line.</value>
        public INTEL_HEX_LINE_TYPE Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// Retrieve the string representation of an EOF hex-line.
        /// </summary>
        /// <returns>The resulting string.</returns>
        public static string GetEOFHexLine()
        {
            return ":00000001FF";
        }

        /// <summary>
        /// Retrieve the string representation of a data hex-line.
        /// </summary>
        /// <param name="p_Address">The address offset of the line.</param>
        /// <param name="p_Data">The payload of the line.</param>
        /// <param name="p_DataCount">Number of data bytes to use from the payload array.</param>
        /// <returns>The resulting string.</returns>
        public static string GetDataHexLine(UInt16 p_Address, byte[] p_Data, byte p_DataCount)
        {
            string l_Data = String.Format(":{0:X2}{1:X4}00", p_DataCount, p_Address);
            byte l_Checksum = p_DataCount;

            // BitConverter byte order depends on the platform, but the sum of the two bytes is the
            // same either way.
            byte[] l_Address = BitConverter.GetBytes(p_Address);
            for (int i = 0; i < l_Address.Length; i++)
            {
                l_Checksum += l_Address[i];
            }

            for (int i = 0; i < p_DataCount; i++)
            {
                l_Data += String.Format("{0:X2}", p_Data[i]);
                l_Checksum += p_Data[i];
            }

            // Inverting and adding one gives the two's complement, so all bytes of the line sum to
            // zero. For example, count 02, address 0000 and data 01 02 sum to 0x05, giving a
            // checksum of 0xFB.
            l_Checksum ^= 0xFF;
            l_Checksum += 0x01;
            l_Data += String.Format("{0:X2}", l_Checksum);

            return l_Data;
        }

        /// <summary>
        /// Retrieve the string representation of an address offset hex-line.
        /// </summary>
        /// <param name="p_Offset">The address value of the line.</param>
        /// <returns>The resulting string.</returns>
        public static string GetAddressOffsetHexLine(UInt16 p_Offset)
        {
            // The count 2 plus the type 4 gives 6, and the zero address adds nothing. For example,
            // offset 0x0800 gives 6 + 8 = 0x0E, a checksum of 0xF2 and the line ":020000040800F2".
            byte l_Checksum = 2 * 0x01 + 0x04;

            byte[] l_Offset = BitConverter.GetBytes(p_Offset);
            for (int i = 0; i < l_Offset.Length; i++)
            {
                l_Checksum += l_Offset[i];
            }

            l_Checksum ^= 0xFF;
            l_Checksum += 0x01;
            return String.Format(":02000004{0:X4}{1:X2}", p_Offset, l_Checksum);
        }
    }
}
