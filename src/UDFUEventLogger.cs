/*
 * Callback that receives a CUDFUEventLogger when its log updates.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public delegate void UDFULogUpdateEvent(CUDFUEventLogger p_UDFULog);
}
