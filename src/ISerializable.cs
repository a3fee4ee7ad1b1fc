/*
 * Types serialized through a single CArchive-based method.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ISerializable
	{
		void Serialize(CArchive p_Archive);
	}
}
