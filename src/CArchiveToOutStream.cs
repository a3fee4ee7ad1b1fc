/*
 * Adapts an archive to an output stream: each block the archive processes is passed to the
 * stream's PutData with the same buffer and size.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    internal class CArchiveToOutStream : CArchive
    {
        // Fields
        private CIOStream m_IOStream;

        // Methods
        public void Create(CIOStream p_IOStream)
        {
            this.m_IOStream = p_IOStream;
        }

        public override void ProcessData(byte[] p_Buffer, int p_BufferSize)
        {
            this.m_IOStream.PutData(p_Buffer, p_BufferSize);
        }
    }
}
