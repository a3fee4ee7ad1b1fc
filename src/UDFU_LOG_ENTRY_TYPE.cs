/*
 * Two log entry kinds; a default value is INFO, because INFO is 0.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_LOG_ENTRY_TYPE {
        INFO,
        ERROR
    }
}
