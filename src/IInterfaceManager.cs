/*
 * Source of device interfaces, with add and remove events naming the sender and the interface, a
 * refreshable list, Eject and Stop.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IInterfaceManager
	{
		event InterfaceAddEventHandler		InterfaceAddEvent;
		event InterfaceRemoveEventHandler	InterfaceRemoveEvent;

		INTERFACE_MANAGER_RESULT	Eject(IDeviceInterface p_Interface);

		List<IDeviceInterface> Interfaces { get; }

		INTERFACE_MANAGER_RESULT	RefreshDevices();
		void Stop();
	};
}
