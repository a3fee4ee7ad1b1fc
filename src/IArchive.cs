/*
 * Takes raw data as a byte array plus a separate size argument.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IArchive
	{
		void ProcessData(byte[] p_Buffer, int p_BufferSize);
	}
}
