/*
 * Acquires and releases communication channels by ushort ID, the type
 * ICommunicationChannel.GetChannelID returns.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IProtocol
	{
		PROTOCOL_RESULT AcquireCommunicationChannel(ushort p_ID, out ICommunicationChannel p_CommunicationChannel);
		PROTOCOL_RESULT ReleaseCommunicationChannel(ushort p_ID);
	}
}
