/*
 * Exposes a byte array and its size separately, and can be serialized through a CArchive.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IBuffer : ISerializable
	{
		byte[] GetBuffer();
		int GetSize();
	}
}
