/*
 * Protocol codes for framework messages: a message type, the request it carries, and the codes of
 * positive and negative replies.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum FRAMEWORK_TYPE
	{
		/// <summary>
		/// These enums start at 0x1, so zero, the enum default, matches no member; REQUEST through
		/// DATA are 1 to 4.
		/// </summary>
		REQUEST = 0x1,
		ACK,
		NACK,
		DATA
	}

	public enum FRAMEWORK_REQUEST
	{
		GET_UNIQUE_ID = 0x1,
		GET_APPLICATION_TYPE,
		GET_DEVICE_DESCRIPTION,
		GET_SERIAL_NUMBER,
		GET_FIRMWARE_VERSION,
		SET_DEVICE_DESCRIPTION,
		SET_SERIAL_NUMBER,
		START_BOOTLOADER,
		PING
	}

	public enum FRAMEWORK_ACK_RESPONSE
	{
		OK = 0x1,
		DATA,
		PING,
		CURRENT_APPLICATION,
		CURRENT_BOOTLOADER,
		CURRENT_INVALID
	}

	public enum FRAMEWORK_NACK_RESPONSE
	{
		CORRUPT = 0x1,
		NOT_SUPPORTED
	}
}
