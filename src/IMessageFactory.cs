/*
 * Builds CMessage objects either from buffer contents or from a ushort message type.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IMessageFactory
    {
		MESSAGE_FACTORY_RESULT CreateMessage(out CMessage p_Message, IDynamicBuffer p_Buffer);
		MESSAGE_FACTORY_RESULT CreateMessageObject(ushort p_MessageType, out CMessage p_Message);
	};
}
