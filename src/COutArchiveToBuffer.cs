using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	///  The class is directly connected to the serialization process to copy
	///  this serialization data into a target buffer
	/// </summary>
	public class COutArchiveToBuffer: CArchive
	{
		/// <summary>
		/// Target state is reset on each call, so one instance can be reused for several objects
		/// but not by two callers at once.
		/// </summary>
		private byte[] m_TargetBuffer;
		private int m_TargetBufferSize;
		private int m_TargetBufferPos;
		/// <summary>
		/// Number of leading serialized bytes still to skip before copying begins.
		/// </summary>
		private int m_ObjectOffset;

		/// <summary>
		///  The method converts the object to a target buffer same like an serialization
		/// </summary>
		/// <param name="p_Object"> object to convert </param>
		/// <param name="p_Buffer"> empty buffer with a minimal length of p_BufferSize </param>
		/// <param name="p_BufferSize"> maximum target buffer size </param>
		/// <param name="p_WrittenBytes"> new calculated buffer size </param>
		public
		void SerializeObjectToBuffer( ISerializable p_Object, byte[] p_Buffer, int p_BufferSize, out int p_WrittenBytes)
		{
			m_TargetBuffer = p_Buffer;
			m_TargetBufferSize = p_BufferSize;
			m_ObjectOffset = 0;
			m_TargetBufferPos = 0;

			// Serialize pushes its bytes through ProcessData piece by piece; a full target buffer
			// raises CSerializationException, which this method lets through to the caller.
			p_Object.Serialize(this); 

			p_WrittenBytes = m_TargetBufferPos;
		}
		
		/// <summary>
		///  The method converts the object to a target buffer same like an serialization
		/// </summary>
		/// <param name="p_Object"> object to convert </param>
		/// <param name="p_ObjectOffset"> optional offset in bytes</param>
		/// <param name="p_Buffer"> empty buffer with a minimal length of p_BufferSize </param>
		/// <param name="p_BufferSize"> maximum target buffer size </param>
		/// <param name="p_WrittenBytes"> new calculated buffer size </param>
		public
		bool SerializePartiallyObjectToBuffer( ISerializable p_Object, int p_ObjectOffset, byte[] p_Buffer, int p_BufferSize, out int p_WrittenBytes)
		{
			m_TargetBuffer = p_Buffer;
			m_TargetBufferSize = p_BufferSize;
			m_ObjectOffset = p_ObjectOffset;
			m_TargetBufferPos = 0;

			// An overflow is not an error here; the buffer holds as much as fits, and false tells
			// the caller to continue at offset plus written bytes.
			try
			{
				p_Object.Serialize(this); 
			}
			catch (CSerializationException)
			{
				p_WrittenBytes = m_TargetBufferPos;
				return false;
			}

			p_WrittenBytes = m_TargetBufferPos;

			return true;
		}

		/// <summary>
		///  The method copies the received pieces of serialization data into the target buffer
		/// </summary>
		public
		override void ProcessData( byte[] p_Buffer, int p_BufferSize)
		{
			// A piece lying wholly inside the skipped prefix is dropped and only shrinks the
			// remaining offset.
			if (p_BufferSize <= m_ObjectOffset)
			{
				// skip the input
				m_ObjectOffset -= p_BufferSize;
				return;
			}

			// Example: piece of 10 bytes, offset 4, 3 bytes of room left: 6 bytes are available, 3
			// are copied, then overflow is raised.
			int availableBytes = p_BufferSize - m_ObjectOffset;
			int remainingBytes = m_TargetBufferSize - m_TargetBufferPos;
			if (remainingBytes > availableBytes)
			{
				remainingBytes = availableBytes;
			}
			if (remainingBytes > 0)
			{
				Array.Copy(p_Buffer, m_ObjectOffset, m_TargetBuffer, m_TargetBufferPos, remainingBytes);
				m_TargetBufferPos += remainingBytes;
				// The offset is used up after the first piece that reaches past it.
				m_ObjectOffset = 0;
			}

			// Raised after the copy, so the part that fit stays in the target.
			if (remainingBytes != availableBytes)
			{
				throw new CSerializationException(SERIALIZATION_EXCEPTION_ERROR.BUFFER_OVERFLOW);
			}
		}
	}
}
