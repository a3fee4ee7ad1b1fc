/*
 * Reads the run mode, starts the bootloader, and gets or sets one information item through a
 * caller-supplied CDynamicHeapBuffer.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IFrameworkIdentification
	{
		FRAMEWORK_MODE					GetRunMode();
		FRAMEWORK_IDENTIFICATION_RESULT	StartBootloader();
		FRAMEWORK_IDENTIFICATION_RESULT	GetInformation(FRAMEWORK_INFORMATION p_Info, CDynamicHeapBuffer p_Data);
		FRAMEWORK_IDENTIFICATION_RESULT	SetInformation(FRAMEWORK_INFORMATION p_Info, CDynamicHeapBuffer p_Data);
	};
}
