/*
 * Client-side proxy for a named server object. Create stores its name, object version and protocol
 * version as ASCII bytes. SetROCClient later binds it to a client connection and to the server ID
 * found by registration. Until it is bound, the ID stays at ushort.MaxValue and the client is
 * null.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    public abstract class CROCClientObject : IROCClientObject
    {
        protected IROCClient m_ROCClient;
        private ushort m_ServerObjectID = ushort.MaxValue;
        private CDynamicHeapBuffer m_ObjectName = new CDynamicHeapBuffer();
        private CDynamicHeapBuffer m_ObjectVersion = new CDynamicHeapBuffer();
        private CDynamicHeapBuffer m_ProtocolVersion = new CDynamicHeapBuffer();
        
        public void Create(string p_ObjectName, string p_ObjectVersion, string p_ProtocolVersion)
        {
            // Encoding.ASCII replaces each non-ASCII character with '?', so such characters are
            // not preserved in the stored name.
            byte[] l_Bytes = System.Text.Encoding.ASCII.GetBytes(p_ObjectName);
            this.m_ObjectName.AllocateBuffer(l_Bytes.Length);
            // The copy length is the allocated buffer size, which matches the encoded length.
            Array.Copy(l_Bytes, this.m_ObjectName.GetBuffer(), this.m_ObjectName.GetSize());
            l_Bytes = System.Text.Encoding.ASCII.GetBytes(p_ObjectVersion);
            this.m_ObjectVersion.AllocateBuffer(l_Bytes.Length);
            Array.Copy(l_Bytes, this.m_ObjectVersion.GetBuffer(), this.m_ObjectVersion.GetSize());
            l_Bytes = System.Text.Encoding.ASCII.GetBytes(p_ProtocolVersion);
            this.m_ProtocolVersion.AllocateBuffer(l_Bytes.Length);
            Array.Copy(l_Bytes, this.m_ProtocolVersion.GetBuffer(), this.m_ProtocolVersion.GetSize());
        }

        public ushort ServerObjectID
        {
            get
            {
                return this.m_ServerObjectID;
            }
        }
        public override void SetROCClient(IROCClient p_ROCClient, ushort p_ServerObjectID)
        {
            // Called by CROCClient.RegisterObject with the object's position in the server's list.
            this.m_ROCClient = p_ROCClient;
            this.m_ServerObjectID = p_ServerObjectID;
        }

        // Properties
        public override IBuffer ObjectName
        {
            get
            {
                return this.m_ObjectName;
            }
        }

        public override IBuffer ObjectVersion
        {
            get
            {
                return this.m_ObjectVersion;
            }
        }

        public override IBuffer ProtocolVersion
        {
            get
            {
                return this.m_ProtocolVersion;
            }
        }
    }
}
