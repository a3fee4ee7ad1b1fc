namespace VELRORA.DEVICE_FRAMEWORK
{


    /// <summary>This class is a simple buffer that can be enlarged
    /// dynamically.</summary>
    public abstract class CDynamicBuffer : IDynamicBuffer
    {
        /// <summary>Gets the at least GetSize() bytes long byte buffer.</summary>
        /// <returns>Reference to the byte buffer.</returns>
        public abstract byte[] GetBuffer();

        /// <summary>Gets the number of valid data bytes in the buffer.</summary>
        public abstract int GetSize();

        /// <summary>Allocates a buffer of size p_Size.</summary>
        /// <param name="p_Size">Size in bytes.</param>
        public abstract void AllocateBuffer(int p_Size);


        /// <summary>Serializes or deserializes the object.</summary>
        /// <param name="p_Archive">The serialization archive.</param>
        public void Serialize(CArchive p_Archive)
        {
            int l_BufferSize  = GetSize();

            p_Archive.Process(ref l_BufferSize);

            // Reallocates only when the archived size differs, so writing keeps the existing
            // buffer.
            if (l_BufferSize != GetSize())
            {
                AllocateBuffer(l_BufferSize);
            }

            p_Archive.ProcessData(GetBuffer(), l_BufferSize);
        }

        public override string ToString()
        {
            // Decodes the valid bytes as ASCII; bytes above 127 become question marks.
            return System.Text.Encoding.ASCII.GetString(GetBuffer(), 0, GetSize());
        }
    }
}
