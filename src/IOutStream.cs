/*
 * Typed writer with one Put per primitive, a raw byte-array write, an ISerializable write and
 * Flush; all return void, so failures cannot come back as result codes.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IOutStream
	{	
		void Flush();

		void Put(byte[] p_Buffer, int p_BufferSize);
		void Put(ISerializable p_Object);

		void Put(byte p_Data);
		void Put(char p_Data);

		void Put(ushort p_Data);
		void Put(short p_Data);

		void Put(uint p_Data);
		void Put(int p_Data);

		void Put(ulong p_Data);
		void Put(long p_Data);

		void Put(float p_Data);
		void Put(double p_Data);

		void Put(bool p_Data);
	}
}
