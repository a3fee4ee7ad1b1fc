namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	///  The class is directly connected to the serialization process to read
	///  this serialization binary data directly from the CIOStream interface
	/// </summary>
	internal class CArchiveFromInStream: CArchive
	{		
		/// <summary>
		/// Must be set through Create before the archive is used, otherwise ProcessData has no
		/// stream.
		/// </summary>
		CIOStream m_IOStream;

		public void Create( CIOStream p_IOStream)
		{
			m_IOStream = p_IOStream;
		}

		/// <summary>
		///  The method reads the serialization data from the stream
		/// </summary>
		public
		override void ProcessData( byte[] p_Buffer, int p_BufferSize)
		{
			// Fills the archive's buffer straight from the stream, with no stream start hook.
			m_IOStream.GetData(p_Buffer, p_BufferSize);
		}
	}
}
