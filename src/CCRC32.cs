/*
 * Computes the checksum byte by byte from a 256-entry table that is built once and shared by all
 * instances, while each instance keeps its own running value. Create or ResetCRC loads the start
 * value, and GetCRC applies the final XOR without changing the running value, so appending can
 * continue afterwards.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// The standard CRC-32: reflected polynomial 0xEDB88320, start value and final XOR 0xFFFFFFFF.
    /// </summary>
    public class CCRC32 : ICRC32
    {
        private static uint[] m_Table = CreateTable();
        private uint m_CRC;

        /// <summary>
        /// Starts a new checksum.
        /// </summary>
        public void Create()
        {
            ResetCRC();
        }

        public void ResetCRC()
        {
            m_CRC = 0xFFFFFFFF;
        }

        public uint GetCRC()
        {
            return m_CRC ^ 0xFFFFFFFF;
        }

        public void Append(byte p_Value)
        {
            m_CRC = m_Table[(m_CRC ^ p_Value) & 0xFF] ^ (m_CRC >> 8);
        }

        public void AppendBlock(byte[] p_Value, int p_Length)
        {
            for (int l_Index = 0; l_Index < p_Length; l_Index++)
            {
                Append(p_Value[l_Index]);
            }
        }

        private static uint[] CreateTable()
        {
            uint[] l_Table = new uint[256];
            for (uint l_Index = 0; l_Index < 256; l_Index++)
            {
                uint l_Value = l_Index;
                for (int l_Bit = 0; l_Bit < 8; l_Bit++)
                {
                    // Each of the 8 rounds shifts right and XORs in the polynomial when the bit
                    // shifted out was 1; index 1 yields 0x77073096.
                    l_Value = ((l_Value & 1) != 0) ? (0xEDB88320 ^ (l_Value >> 1)) : (l_Value >> 1);
                }
                l_Table[l_Index] = l_Value;
            }
            return l_Table;
        }
    }
}
