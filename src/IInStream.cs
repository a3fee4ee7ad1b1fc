/*
 * Typed reader mirroring IOutStream's Put overloads, plus Sync and a count; every member but
 * GetCount returns void, so failures cannot come back as result codes.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IInStream
	{
		void Sync();

		int GetCount();

		void Get(byte[] p_Buffer, int p_BufferSize);
		void Get(ISerializable p_Object);

		void Get(out byte p_Data);
		void Get(out char p_Data);

		void Get(out ushort p_Data);
		void Get(out short p_Data);

		void Get(out uint p_Data);
		void Get(out int p_Data);

		void Get(out ulong p_Data);
		void Get(out long p_Data);

		void Get(out float p_Data);
		void Get(out double p_Data);

		void Get(out bool p_Data);
	}
}
