/*
 * Hands out communication streams by uint ID; a release names the same ID.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ICommunicationStreamHub
	{
		void AcquireStream(uint p_ID, out ICommunicationStream p_Stream);
		void ReleaseStream(uint p_ID);
	}
}
