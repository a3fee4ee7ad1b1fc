/*
 * Request-level device access: read or write data per FRAMEWORK_REQUEST, start the bootloader,
 * ping, and ask which application runs.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IFrameworkInterface
	{
		FRAMEWORK_INTERFACE_RESULT ReadData(FRAMEWORK_REQUEST p_Request, out byte[] p_Data);
		FRAMEWORK_INTERFACE_RESULT WriteData(FRAMEWORK_REQUEST p_Request, byte[] p_Data);

		FRAMEWORK_INTERFACE_RESULT StartBootloader();

		FRAMEWORK_INTERFACE_RESULT Ping();
		/// <summary>
		/// The out value is a FRAMEWORK_ACK_RESPONSE, which includes CURRENT_APPLICATION,
		/// CURRENT_BOOTLOADER and CURRENT_INVALID.
		/// </summary>
		FRAMEWORK_INTERFACE_RESULT GetCurrentApplication(out FRAMEWORK_ACK_RESPONSE p_Application);
	};
}
