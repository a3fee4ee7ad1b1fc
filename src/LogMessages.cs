/*
 * Holds constant texts only; because they are const, their values are compiled into each assembly
 * that uses them, so a changed text reaches that assembly only after it is rebuilt.
 */
namespace pc_framework.library.udfu.flasher.log
{
    /// <summary>
    /// Texts of the firmware flasher's log; {0} and {1} take the values logged with them.
    /// </summary>
    public static class LogMessages
    {
        public const string INFO = "Info";
        public const string ERROR = "Error";
        public const string INVALID_MESSAGE_PARAMTER = "Log message does not fit its parameters:";

        public const string FLASH_FILE_ILLEGAL = "The firmware file cannot be flashed: {0}";
        /// <summary>
        /// Has no placeholder and is logged with no values.
        /// </summary>
        public const string UDFU_IMAGE_CONFIG_FAIL = "The bootloader has no image configuration storage.";
        public const string FLASH_IMAGE_CONFIG_ERASE_FAIL = "Erasing the image configuration failed: {0}";
        public const string FLASH_START = "Flashing started.";
        /// <summary>
        /// The only text with a second placeholder, so it needs two values.
        /// </summary>
        public const string FLASH_IMAGE_WRITE_FAIL = "Writing image {0} failed: {1}";
        public const string FLASH_IMAGE_VERIFY_FAIL = "Verifying image {0} failed.";
        public const string FLASH_IMAGE_CONFIG_WRITE_FAIL = "Writing the image configuration failed: {0}";
        public const string FLASH_FINISH = "Flashing finished.";
        public const string UDFU_TRY_STARTING = "Starting the application failed: {0}";
        public const string CONNECTION_ERROR = "Connection error: {0}";
    }
}
