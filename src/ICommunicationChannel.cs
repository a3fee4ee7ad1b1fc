/*
 * Message channel with a ushort ID, the ID type IProtocol acquires channels by; it sends and
 * receives CMessage objects and takes a factory, a timeout and an MTU.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ICommunicationChannel
	{
		ushort					GetChannelID();

		COMMUNICATION_RESULT	SendMessage(CMessage p_Message);
		COMMUNICATION_RESULT	RecvMessage(out CMessage p_Message);
		COMMUNICATION_RESULT	SetMessageFactory(IMessageFactory p_MessageFactory);
		COMMUNICATION_RESULT	SetTimeout(int p_Timeout);
		int						GetTimeout();

		ushort					GetMTU();
	};
}
