/*
 * A device as the framework sees it: interface, identity fields and run mode, with Reload,
 * Enumerate and Close returning results.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IFrameworkDevice
	{
		FRAMEWORK_DEVICE_RESULT Reload();

		FRAMEWORK_DEVICE_RESULT Enumerate();
		FRAMEWORK_DEVICE_RESULT Close();

		IDeviceInterface		Interface { get; }
		/// <summary>
		/// A string, the key type that IDeviceManager.GetDevice looks devices up by.
		/// </summary>
		string					UniqueID { get; }
		CDeviceGroup			DeviceGroup { get; }
		IDeviceManager			DeviceManager { get; }
		CSerialNumber			SerialNumber { get; }
		CVersionNumber			FirmwareVersion { get; }
		FRAMEWORK_MODE			OperatingMode { get; }
	};
}
