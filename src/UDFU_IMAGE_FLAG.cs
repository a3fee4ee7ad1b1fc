/*
 * Distinct bit values that combine by OR, e.g. BOOTABLE | CORRUPTED gives 0x05.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_IMAGE_FLAG {
        BOOTABLE = 0x01,
        PERFOM_CHECK = 0x02,
        CORRUPTED = 0x04
    }
}
