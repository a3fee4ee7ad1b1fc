/*
 * Typed message that serializes into and out of a dynamic buffer, reports its serialized size and
 * clones itself.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IMessage
	{
		ushort					GetMessageType();
		MESSAGE_RESULT			Serialize(IDynamicBuffer p_Buffer);
		MESSAGE_RESULT			Deserialize(IDynamicBuffer p_Buffer);
		int						GetSizeSerialized();
		IMessage Clone();
	};
}
