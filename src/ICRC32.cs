/*
 * Running CRC32: reset it, append bytes singly or as a counted block, then read the value.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ICRC32
	{
		void ResetCRC();
		uint GetCRC();
		void Append(byte p_Value);
		void AppendBlock(byte[] p_Value, int p_Length);
	}
}
