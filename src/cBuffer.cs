namespace VELRORA.DEVICE_FRAMEWORK
{


    /// <summary>This class is a simple buffer.</summary>
    public abstract class CBuffer : IBuffer
    {
        /// <summary>Gets the at least p_BufferSize bytes long byte buffer.</summary>
        /// <remarks>The returned buffer can be larger than the number of
        /// valid bytes as reported by GetSize().</remarks>
        /// <returns>Reference to the byte buffer.</returns>
        public abstract byte[] GetBuffer();

        /// <summary>Gets the number of valid data bytes in the buffer.</summary>
        public abstract int GetSize();

        /// <summary>Allocates a buffer of size p_Size.</summary>
        /// <param name="p_Size">Size in bytes.</param>
        protected abstract void AllocateBuffer(int p_Size);


        /// <summary>Serializes or deserializes the object.</summary>
        /// <param name="p_Archive">The serialization archive.</param>
        public void Serialize(CArchive p_Archive)
        {
            int l_BufferSize  = GetSize();

            // When reading, Process replaces the size with the archived one before the buffer is
            // allocated.
            p_Archive.Process(ref l_BufferSize);
           
            // The buffer is always reallocated, also when writing with an unchanged size.
            AllocateBuffer(l_BufferSize);
            p_Archive.ProcessData(GetBuffer(), l_BufferSize);
        }
    }
}
