/*
 * Event signatures for IInterfaceManager, passing the sending manager and the interface, plus its
 * result codes.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public delegate void InterfaceAddEventHandler(IInterfaceManager p_Sender, IDeviceInterface p_Interface);

	public delegate void InterfaceRemoveEventHandler(IInterfaceManager p_Sender, IDeviceInterface p_Interface);

	public enum INTERFACE_MANAGER_RESULT
	{
		OK = 0,
		ERR_GENERAL
	}
}
