/*
 * Wraps a managed byte array as a dynamic buffer. Its size is the array's length, and resizing
 * swaps in a new zeroed array.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CDynamicHeapBuffer : CDynamicBuffer {
        private byte[] m_Buffer;

        public CDynamicHeapBuffer()
        {
            m_Buffer = new byte[0];
        }

        public CDynamicHeapBuffer(byte[] p_Buffer)
        {
            // Stores the caller's array itself, not a copy, so both sides see each other's writes.
            m_Buffer = p_Buffer;
        }

        public override int GetSize()
        {
            return m_Buffer.Length;
        }

        public override byte[] GetBuffer()
        {
            return m_Buffer;
        }

        public override void AllocateBuffer(int p_Size)
        {
            if (p_Size == m_Buffer.Length)
            {
                return;
            }

            m_Buffer = new byte[p_Size];
        }
    }
}
