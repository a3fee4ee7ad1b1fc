/*
 * Result codes for IMessageFactory and IMessage operations, each with OK at zero.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum MESSAGE_FACTORY_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_UNKNOWN_TYPE
	}

	public enum MESSAGE_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_SERIALIZE_MEMORY_FAIL
	}
}
