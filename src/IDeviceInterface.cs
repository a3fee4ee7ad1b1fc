/*
 * Access points of one device: ROC client, identification, stream hub and hardware handle, plus
 * Reload.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IDeviceInterface
	{
		DEVICE_INTERFACE_RESULT Reload();

		IROCClient ROCFrameworkClient { get; }
		IFrameworkIdentification FrameworkIdentification { get; }

		ICommunicationStreamHub MultiStreamHub { get; }

		IHandle HardwareHandle { get; }
	};
}
