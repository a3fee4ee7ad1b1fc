/*
 * Operations numbered 0 to 6; COUNT comes last, so it equals their number, 7.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_FUNCTION {
        REBOOT,
        START_IMAGE,
        GET_CONFIGURATION,
        READ,
        WRITE,
        FLUSH,
        VERIFY,
        COUNT
    }
}
