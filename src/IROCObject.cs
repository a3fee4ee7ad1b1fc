/*
 * Serializable object description with name, object version and protocol version buffers.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IROCObject : ISerializable
    {
		IBuffer ObjectName { get; }
		IBuffer ObjectVersion { get; }
		IBuffer ProtocolVersion { get; }
	}
}
