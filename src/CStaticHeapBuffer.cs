/*
 * Byte buffer that exposes its single array directly, empty by default or sized at construction.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CStaticHeapBuffer : CBuffer
    {
        private byte[] m_Buffer = new byte[0];

        public CStaticHeapBuffer()
        {
        }

        public CStaticHeapBuffer(int p_Size)
        {
            this.m_Buffer = new byte[p_Size];
        }

        public override byte[] GetBuffer()
        {
            return this.m_Buffer;
        }

        public override int GetSize()
        {
            return this.m_Buffer.Length;
        }

        protected override void AllocateBuffer(int p_Size)
        {
            // Reallocating only on a size change keeps the old contents when the size is
            // unchanged. A new size gives a new zeroed array.
            if (p_Size != this.m_Buffer.Length)
            {
                this.m_Buffer = new byte[p_Size];
            }
        }
    }
}
