/*
 * Bootloader operations on storages named by byte ID: read, write, flush and CRC32-verify address
 * ranges, start an image, read the configuration, reboot.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public interface IUDFU
    {
		void				Reboot();
        UDFU_RESULT			StartImage(byte p_ID);
		void				GetConfiguration(out CUDFUBootloaderConfig p_Configuration);
		UDFU_RESULT			Read(byte p_StorageID, uint p_Address, int p_Size, out CDynamicHeapBuffer p_Data);
        UDFU_RESULT			Write(byte p_StorageID, uint p_Address, int p_Size, CDynamicHeapBuffer p_Data);
        UDFU_RESULT			Flush(byte p_StorageID);
        /// <summary>
        /// Returns a bool rather than a UDFU_RESULT.
        /// </summary>
        bool				Verify(byte p_StorageID, uint p_Address, int p_Size, uint p_CRC32);
    }
}
