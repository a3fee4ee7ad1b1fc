/*
 * Device registry fed by added interface managers; it exposes the device list, add and remove
 * events, a lookup by unique ID string and ejection.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IDeviceManager
	{
		event DeviceEventHandler DeviceAddEvent;
		event DeviceEventHandler DeviceRemoveEvent;

		DEVICE_MANAGER_RESULT AddInterfaceManager(IInterfaceManager p_InterfaceManager);
		DEVICE_MANAGER_RESULT RefreshDevices();

		List<IFrameworkDevice>	Devices { get; }

		DEVICE_MANAGER_RESULT GetDevice(string p_UniqueId, out IFrameworkDevice p_FrameworkDevice);
		/// <summary>
		/// Takes the concrete CFrameworkDevice, not the IFrameworkDevice interface.
		/// </summary>
		DEVICE_MANAGER_RESULT Eject(CFrameworkDevice p_Device);
	}
}
