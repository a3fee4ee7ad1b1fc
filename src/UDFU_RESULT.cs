/*
 * Framework result codes: OK is 0 and errors run 1 to 19 in declaration order, grouped by storage,
 * interface, configuration and image.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public enum UDFU_RESULT {
        /// <summary>
        /// Because OK is 0, it is also the default value, so an unassigned result reads as success.
        /// </summary>
        OK,
        ERR_GENERAL,
        ERR_USER_INIT_FAIL,
        ERR_INVALID_PARAM,
        ERR_ALLOCATION_FAIL,
        ERR_STORAGE_CONFIG_INVALID,
        ERR_STORAGE_ACCESS_FAIL,
        ERR_STORAGE_DATA_FAIL,
        ERR_STORAGE_ADDRESS_INVALID,
        ERR_INTERFACE_INVALID,
        ERR_INTERFACE_READ_ONLY,
        ERR_INTERFACE_ADDRESS_INVALID,
        ERR_CONFIG_NOT_FOUND,
        ERR_CONFIG_INVALID_ADDRESS,
        ERR_CONFIG_INVALID_INTERFACE,
        ERR_IMAGE_INVALID,
        ERR_IMAGE_CRC_FAIL,
        ERR_IMAGE_NOT_EXECUTABLE,
        ERR_IMAGE_NOT_FOUND,
        ERR_BOOTFLAG_INVALID
    }
}
