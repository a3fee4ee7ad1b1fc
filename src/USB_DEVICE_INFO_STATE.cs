/*
 * Device connection states, internal to the assembly because no access modifier is given.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    enum USB_DEVICE_INFO_STATE {
        CONNECTING,
        CONNECTED,
        REMOVED
    }
}
