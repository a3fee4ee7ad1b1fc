/*
 * Callbacks from CUDFUFlasher: a status update, and progress with the current image, the image
 * count, p_Prozess and kB per second.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public delegate void UDFUDeviceFlasherStatusUpdateHandler(CUDFUFlasher p_Device);

	public delegate void UDFUDeviceFlasherProcessEventHandler(	CUDFUFlasher p_Device,
																uint p_CurrentImage,
																uint p_ImageCount,
																uint p_Prozess,
																double p_kBPerSec);
}
