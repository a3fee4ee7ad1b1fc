/*
 * Image outcomes: OK is 0 and errors count up from 1, so inserting a member renumbers the rest.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_IMAGE_RESULT {
        OK,
        ERR_GENERAL,
        ERR_DATA_CORRUPTED,
        ERR_IMAGE_OVERLAPS,
        ERR_IMAGE_MISSING_BOOTABLE,
        ERR_DESCRIPTION_TOO_LONG,
        ERR_VERSION_INVALID,
        ERR_PARAMETER_INVALID,
    }
}
