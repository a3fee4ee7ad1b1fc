/*
 * Base for streams that implement only raw byte transfer. Object reads and writes become Serialize
 * calls on two archives bound to this stream, so subclasses supply only the data-level methods.
 * Create must run first to bind both archives.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public abstract class CIOStreamToBuffer : CIOStream
    {
        // Fields
        private CArchiveFromInStream m_ArchiveFromInStream = new CArchiveFromInStream();
        private CArchiveToOutStream m_ArchiveToOutStream = new CArchiveToOutStream();

        // Methods
        public void Create()
        {
            this.m_ArchiveFromInStream.Create(this);
            this.m_ArchiveToOutStream.Create(this);
        }

        public override void GetObject(ISerializable p_Object)
        {
            p_Object.Serialize(this.m_ArchiveFromInStream);
        }

        public override void PutObject(ISerializable p_Object)
        {
            p_Object.Serialize(this.m_ArchiveToOutStream);
        }
    }
}
