/*
 * Two storage access modes: IMAGE_CONFIG is 0 and READ_ONLY is 1.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_STORAGE_ACCESS {
        IMAGE_CONFIG,
        READ_ONLY
    }
}
