/*
 * Codes of the ROC protocol and of its object protocol version 1; requests are 1 to 4, ACK is
 * 0x32, and the NACKs run from 0x64 to 0x68.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum ROC_PROTOCOL
	{
		RQ_PING = 0x00000001,
		RQ_GET_OBJECT_LIST,
		RQ_SELECT_OBJECT,
		RQ_FORWARD,
		ACK = 0x00000032,
		NACK_CORRUPTED = 0x00000064,
		NACK_TIMEOUT,
		NACK_REQUEST_UNKNOWN,
		NACK_OBJECT_UNKNOWN,
		NACK_OBJECT_NOT_SELECTED
	}

	public enum ROC_OBJECT_PROTOCOL_V1
	{
		ACK_FUNCTION_AVALIABLE		 = 0x00000001,
		ACK_FUNCTION_CALLED			 = 0x00000002,
		NACK_FUNCTION_UNKNOWN		 = 0x00000064
	}
}
