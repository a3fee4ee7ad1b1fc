/*
 * Callback signature used by IDeviceManager's add and remove events, receiving one
 * IFrameworkDevice.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public delegate void DeviceEventHandler(IFrameworkDevice p_Device);
}
