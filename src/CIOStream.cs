/*
 * Typed write and read layer over an abstract byte stream. Each Put overload first calls the
 * StartWriteStream hook, turns its value into bytes and hands them to the subclass's PutData. Each
 * Get overload calls StartReadStream, fills a buffer of the value's fixed width through GetData
 * and converts it back. Values carry no type tag or length prefix, so a reader must call the
 * matching Get overloads in the same order and with the same types as the writes.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	///  IIOStream implementation
	/// </summary>
	public abstract class CIOStream: IIOStream
	{
		// put
		public abstract void PutData( byte[] p_Buffer, int p_BufferSize);
		public abstract void PutObject( ISerializable p_Object);

		/// <summary>
		/// Passes the caller's array and count straight to PutData, so the count is the caller's
		/// choice and a reader must request the same number of bytes.
		/// </summary>
		public void Put( byte[] p_Buffer, int p_BufferSize)
		{
			StartWriteStream();
			PutData(p_Buffer, p_BufferSize);
		}
		
		public void Put( ISerializable p_Object)
		{
			StartWriteStream();
			PutObject(p_Object);
		}

		public void Put( byte p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = new byte[] {p_Data};
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( char p_Data)
		{
			StartWriteStream();
			char[] tmpVar = new char[1];
			tmpVar[0] = p_Data;
			// ASCII encoding turns any char above 0x7F into '?', so such characters do not survive
			// a round trip; exactly one byte is written.
			byte[] tmpBuffer = System.Text.Encoding.ASCII.GetBytes(tmpVar);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( ushort p_Data)
		{
			StartWriteStream();
			// BitConverter uses the machine's byte order, so 0x1234 becomes 34 12 on a
			// little-endian host; both ends must share that order.
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( short p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( uint p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( int p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( ulong p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( long p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( float p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( double p_Data)
		{
			StartWriteStream();
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public void Put( bool p_Data)
		{
			StartWriteStream();
			// A bool takes one byte: 1 for true, 0 for false.
			byte[] tmpBuffer = BitConverter.GetBytes(p_Data);
			PutData(tmpBuffer, tmpBuffer.Length);
		}

		public abstract void Flush();


		// get
		public abstract int GetCount();

		/// <summary>
		/// Fills the caller's array directly with the requested count, unlike the typed overloads
		/// whose widths are fixed.
		/// </summary>
		public void Get( byte[] p_pBuffer, int p_BufferSize)
		{
			StartReadStream();
			GetData(p_pBuffer, p_BufferSize);
		}
		
		public void Get( ISerializable p_Object)
		{
			StartReadStream();
			GetObject(p_Object);
		}

		public void Get( out byte p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[1];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = tmpBuffer[0];
		}

		public void Get( out char p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[1];
			GetData(tmpBuffer, tmpBuffer.Length);
			// A received byte above 0x7F decodes to '?'.
			p_Data = System.Text.Encoding.ASCII.GetChars(tmpBuffer)[0];
		}

		public void Get( out ushort p_Data)
		{
			StartReadStream();
			// The widths read here (2 bytes for 16-bit, 4 for 32-bit and float, 8 for 64-bit and
			// double) match what the Put overloads write for the same type.
			byte[] tmpBuffer = new byte[2];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToUInt16(tmpBuffer, 0);
		}

		public void Get( out short p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[2];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToInt16(tmpBuffer, 0);
		}

		public void Get( out uint p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[4];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToUInt32(tmpBuffer, 0);
		}

		public void Get( out int p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[4];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToInt32(tmpBuffer, 0);
		}

		public void Get( out ulong p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[8];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToUInt64(tmpBuffer, 0);
		}

		public void Get( out long p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[8];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToInt64(tmpBuffer, 0);
		}

		public void Get( out float p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[4];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToSingle(tmpBuffer, 0);
		}

		public void Get( out double p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[8];
			GetData(tmpBuffer, tmpBuffer.Length);
			p_Data = System.BitConverter.ToDouble(tmpBuffer, 0);
		}

		public void Get( out bool p_Data)
		{
			StartReadStream();
			byte[] tmpBuffer = new byte[1];
			GetData(tmpBuffer, tmpBuffer.Length);
			// Any nonzero byte reads as true.
			p_Data = System.BitConverter.ToBoolean(tmpBuffer, 0);
		}


		public abstract void GetData(byte[] p_Buffer, int p_BufferSize);
		public abstract void GetObject( ISerializable p_Object);

		public abstract void Sync();

		/// <summary>
		/// These hooks run at the start of every Put and Get and are empty here, so a subclass can
		/// override them to prepare the stream before each transfer.
		/// </summary>
		protected virtual void StartWriteStream() {}
		protected virtual void StartReadStream() {}
	}
}
