/*
 * Buffer whose storage can be allocated to a requested size after creation.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IDynamicBuffer : IBuffer
	{
		void AllocateBuffer(int p_Size);
	}
}
