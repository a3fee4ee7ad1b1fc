/*
 * Flashes firmware images to a framework device through a UDFU client registered on the device's
 * ROC interface. Create binds a device and, through GetDeviceInformation, loads the bootloader and
 * image configurations when the device runs its bootloader. WriteFile switches to the bootloader,
 * checks the file against the storage layout, overwrites the image-config region with 0xFF, writes
 * and CRC-verifies each image in 2048-byte packets, then writes the new image config and reboots
 * into the application. After each reboot the device manager is polled for the same UniqueID and
 * Create is rerun, which replaces the bound device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using System.Windows.Forms;
using System.Drawing;

using log = pc_framework.library.udfu.flasher.log;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFUFlasher
    {
        /// <summary>
        /// Bound device; replaced through Create whenever EnterBootloader or EnterApplication finds
        /// the rebooted device, so every later call acts on the new instance.
        /// </summary>
        private IFrameworkDevice m_FrameworkDevice = null;
        /// <summary>
        /// Created and registered by GetDeviceInformation only when the device is in bootloader
        /// mode and set to null otherwise, so Write, Read, Verify, Flush and Reboot need a prior
        /// Create that ran in bootloader mode.
        /// </summary>
        private CUDFUROCClient m_UDFU = null;
        /// <summary>
        /// Filled by GetConfiguration in GetDeviceInformation; WriteFile and CheckFlashAbility read
        /// storage ranges and the image-config access region from it.
        /// </summary>
        private CUDFUBootloaderConfig m_BootloaderConfig = null;
        /// <summary>
        /// Assigned only in WriteFile's catch, from the protocol exception's error type; nothing
        /// here resets it, so it keeps the last failure across later successful runs.
        /// </summary>
        private ROC_PROTOCOL_EXCEPTION_ERROR? m_ConnectionError = null;
        /// <summary>
        /// Starts as an empty configuration and is replaced only when GetDeviceInformation reads
        /// the image-config region in bootloader mode.
        /// </summary>
        private CUDFUImageConfig m_ImageConfig = new CUDFUImageConfig();
        /// <summary>
        /// 1-based index of the transfer being reported; WriteFile starts it at 1 and increments it
        /// after each verified image.
        /// </summary>
        private uint m_CurrentImage;
        /// <summary>
        /// Total steps reported with each progress event: the image count plus one, so the final
        /// image-config write counts as its own step.
        /// </summary>
        private uint m_ImageCount;

        /// <summary>
        /// Last percentage handed to FlashProcessEvent; OnFlashProcess compares against it to
        /// suppress repeated values.
        /// </summary>
        private uint m_LastProzess = 0;

        private CUDFUFileImageConfig m_FileImageConfig = null;

        /// <summary>
        /// Largest number of bytes moved by one Write or Read call (2048); longer buffers are
        /// split, and the last chunk holds the remainder.
        /// </summary>
        private const int PACKET_SIZE = 0x800;

        /// <summary>
        /// Polling budget in milliseconds after a reboot, counted in 100 ms steps after a fixed 4.5
        /// s wait.
        /// </summary>
        private const int RECONNECT_TIMEOUT = 20000;

        private object m_RootSync = new object();

        /// <summary>
        /// Thread-safe message logger that can be used for logging firmware flash progress messages.
        /// </summary>
        private CUDFUEventLogger m_MessageLogger = new CUDFUEventLogger();

        /// <summary>
        /// Get the internal message logger object, which can be used for logging messages.
        /// </summary>
        public CUDFUEventLogger MessageLogger
        {
            get { return m_MessageLogger; }
        }

        #region Device Property
        public IFrameworkDevice FrameworkDevice
        {
            get
            {
                return m_FrameworkDevice;
            }
            set
            {
                // Setting the device here bypasses Create, so m_UDFU and both configurations still
                // belong to the previously bound device.
                m_FrameworkDevice = value;
            }
        }
        #endregion

        #region Bootloader Configuration Property
        public CUDFUBootloaderConfig BootloaderConfig
        {
            get
            {
                return m_BootloaderConfig;
            }
        }
        #endregion

        #region UDFU Status Property
        public bool IsValid
        {
            get
            {
                // True once any device is bound; it does not test whether the interface is open or
                // which mode the device runs in.
                return (m_FrameworkDevice != null);
            }
        }
        #endregion

        #region UDFU Last Error Property
        public ROC_PROTOCOL_EXCEPTION_ERROR? ConnectionError
        {
            get
            {
                return m_ConnectionError;
            }
        }
        #endregion

        #region UDFU Firmware Image Configuration
        public CUDFUImageConfig ImageConfig
        {
            get
            {
                return m_ImageConfig;
            }
        }
        #endregion

        /// <summary>
        /// Arguments are the sender, the 1-based step, the total from m_ImageCount, the percentage
        /// 0 to 100 of the current transfer, and the last packet's speed in bytes/1024 per second
        /// (0 for the bracketing calls, double.MaxValue when the packet took no measurable time).
        /// </summary>
        public delegate void UDFUDeviceFlasherProcessEventHandler(object p_Sender, uint p_CurrentImage, uint p_ImageCount, uint p_Prozess, double p_TransferSpeed);
        public event UDFUDeviceFlasherProcessEventHandler FlashProcessEvent;

        /// <summary>
        /// Initializes the FrameworkModule object part of UDFU.
        /// </summary>
        /// <param name="p_Device">An initialized IFrameworkDevice interface.</param>
        /// <returns>Operation result.</returns>
        /// <seealso cref="UDFU_FLASH_RESULT"/>
        public UDFU_FLASH_RESULT Create(IFrameworkDevice p_Device)
        {
            m_MessageLogger.Log("ENTERING: Create.", UDFU_LOG_ENTRY_TYPE.INFO);

            // A null device returns before any state changes and without the LEAVING entry; the
            // previously bound device stays in place.
            if (p_Device == null)
            {
                return UDFU_FLASH_RESULT.ERR_INVALID_PARAM;
            }

            m_FrameworkDevice = p_Device;

            // Runs after the ENTERING entry on every call, including the Create calls that
            // EnterBootloader and EnterApplication make after a reboot in the middle of WriteFile.
            m_MessageLogger.Clear();

            UDFU_FLASH_RESULT l_Result = UDFU_FLASH_RESULT.OK;

            m_MessageLogger.Log("Getting device informations.", UDFU_LOG_ENTRY_TYPE.INFO);
            // Its result becomes Create's result; the device stays bound even when this fails.
            l_Result = GetDeviceInformation();
            if (l_Result != UDFU_FLASH_RESULT.OK)
            {
                m_MessageLogger.Log("Getting device informations failed: " + l_Result.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);
            }
            else
            {
                m_MessageLogger.Log("Getting device informations successfull: " + l_Result.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);
            }

            m_MessageLogger.Log("LEAVING: Create.", UDFU_LOG_ENTRY_TYPE.INFO);

            return l_Result;
        }

        /// <summary>
        /// Requires a prior Create so a device is bound. Every return, including the early ones,
        /// passes through the finally block, which closes whichever device is bound at that moment,
        /// also the one Create bound after the final reboot.
        /// </summary>
        public UDFU_FLASH_RESULT WriteFile(CUDFUFileImageConfig p_FileImageConfig)
        {
            m_MessageLogger.Log("ENTERING: WriteFile.", UDFU_LOG_ENTRY_TYPE.INFO);

            m_FileImageConfig = p_FileImageConfig;

            UDFU_FLASH_RESULT l_Result = UDFU_FLASH_RESULT.OK;

            try
            {
                m_MessageLogger.Log("Calling EnterBootloader.", UDFU_LOG_ENTRY_TYPE.INFO);
                // If the device is already in bootloader mode this returns OK without calling
                // Create, so m_UDFU and m_BootloaderConfig come from the earlier Create; otherwise
                // they are reloaded from the rebooted device.
                l_Result = EnterBootloader();
                if (l_Result != UDFU_FLASH_RESULT.OK)
                {
                    m_MessageLogger.Log("\tEnterBootloader failed: " + l_Result.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);
                    return l_Result;
                }
                m_MessageLogger.Log("\tEnterBootloader successful: " + l_Result.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);

                m_MessageLogger.Log("Calling CheckFlashAbility.", UDFU_LOG_ENTRY_TYPE.INFO);
                // Runs after EnterBootloader so the storage checks use the freshly loaded
                // bootloader configuration; both match kinds are accepted, so device-group
                // membership alone never blocks flashing.
                UDFU_FILE_DEVICE_MATCH l_Match = CheckFlashAbility(m_FileImageConfig);
                if (l_Match != UDFU_FILE_DEVICE_MATCH.MATCH_EXACTLY && l_Match != UDFU_FILE_DEVICE_MATCH.MATCH_MEMORY)
                {
                    m_MessageLogger.Log("\tCheckFlashAbility failed: " + l_Match.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);
                    return UDFU_FLASH_RESULT.ERR_INVALID_IMAGE;
                }
                m_MessageLogger.Log("\tCheckFlashAbility successful: " + l_Match.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);

                m_MessageLogger.Log("Generating new Imageconfiguration.", UDFU_LOG_ENTRY_TYPE.INFO);
                CUDFUImageConfig l_ImageConfig = new CUDFUImageConfig();

                m_MessageLogger.Log("Initialising new Imageconfiguration.", UDFU_LOG_ENTRY_TYPE.INFO);
                // The file is parsed into a bootloader image configuration before anything is
                // written, so a rejected file leaves device storage untouched.
                UDFU_IMAGE_RESULT l_ImageToImageConfigResult = l_ImageConfig.Create(m_FileImageConfig);
                if (l_ImageToImageConfigResult != UDFU_IMAGE_RESULT.OK)
                {
                    m_MessageLogger.Log("Initialising new Imageconfiguration failed: " + l_ImageToImageConfigResult.ToString(), UDFU_LOG_ENTRY_TYPE.INFO);
                    m_MessageLogger.Log(
                        log.LogMessages.FLASH_FILE_ILLEGAL,
                        UDFU_LOG_ENTRY_TYPE.ERROR,
                        l_ImageToImageConfigResult);
                    return UDFU_FLASH_RESULT.ERR_INVALID_IMAGE;
                }

                CUDFUBootloaderStorageAccessConfig l_BootloaderStorageAccessConfig;
                if (!m_BootloaderConfig.GetImageConfigAccess(out l_BootloaderStorageAccessConfig))
                {
                    m_MessageLogger.Log(
                        log.LogMessages.UDFU_IMAGE_CONFIG_FAIL,
                        UDFU_LOG_ENTRY_TYPE.ERROR);
                    return UDFU_FLASH_RESULT.ERR_GENERAL;
                }

                // One header's worth of 0xFF bytes goes to the start of the image-config region
                // before any image; if a later step fails, the region keeps these bytes instead of
                // the old configuration.
                byte[] null_data = new byte[Marshal.SizeOf(typeof(SUDFUImageConfigHeader))];
                for (int i = 0; i < null_data.Length; i++)
                {
                    null_data[i] = 0xFF;
                }

                m_MessageLogger.Log("Calling WriteData.", UDFU_LOG_ENTRY_TYPE.INFO);
                // p_ThrowEvent is false, so this write raises no progress events.
                UDFU_RESULT l_WriteResult = WriteData(l_BootloaderStorageAccessConfig.StorageID, l_BootloaderStorageAccessConfig.StartAddress, null_data, false);
                if (l_WriteResult != UDFU_RESULT.OK)
                {
                    m_MessageLogger.Log("\tCalling WriteData failed.", UDFU_LOG_ENTRY_TYPE.INFO);
                    m_MessageLogger.Log(
                        log.LogMessages.FLASH_IMAGE_CONFIG_ERASE_FAIL,
                        UDFU_LOG_ENTRY_TYPE.ERROR,
                        l_WriteResult);
                    return UDFU_FLASH_RESULT.ERR_GENERAL;
                }
                m_MessageLogger.Log("\tCalling WriteData successful.", UDFU_LOG_ENTRY_TYPE.INFO);

                m_MessageLogger.Log(
                    log.LogMessages.FLASH_START,
                    UDFU_LOG_ENTRY_TYPE.INFO);

                // Resetting to 0 suppresses the first image's opening 0% call, so its first
                // reported value is the first chunk's real percentage.
                m_LastProzess = 0;
                m_CurrentImage = 1;
                // For three images the images report steps 1, 2 and 3 of 4, and the image-config
                // write after the loop reports step 4 of 4.
                m_ImageCount = (uint)(m_FileImageConfig.Images.Count + 1);
                foreach (CUDFUFileImage l_FileImage in m_FileImageConfig.Images)
                {
                    // Each image is written and then checked on the device against its CRC32 over
                    // StartAddress and Size; any failure stops the loop, leaving later images
                    // unwritten and the config region filled with 0xFF.
                    l_WriteResult = WriteData(l_FileImage.udfuImage.StorageID, l_FileImage.udfuImage.StartAddress, l_FileImage.BinaryImage, true);
                    if (l_WriteResult != UDFU_RESULT.OK)
                    {
                        m_MessageLogger.Log(
                    log.LogMessages.FLASH_IMAGE_WRITE_FAIL,
                            UDFU_LOG_ENTRY_TYPE.ERROR,
                            l_FileImage.udfuImage,
                            l_WriteResult);
                        return UDFU_FLASH_RESULT.ERR_GENERAL;
                    }

                    if (!m_UDFU.Verify(l_FileImage.udfuImage.StorageID, l_FileImage.udfuImage.StartAddress, l_FileImage.udfuImage.Size, l_FileImage.udfuImage.CRC32))
                    {
                        m_MessageLogger.Log(
                            log.LogMessages.FLASH_IMAGE_VERIFY_FAIL,
                            UDFU_LOG_ENTRY_TYPE.ERROR,
                            l_FileImage.udfuImage);
                        return UDFU_FLASH_RESULT.ERR_GENERAL;
                    }

                    // After the loop this equals the image count plus one, the value the
                    // image-config write below reports.
                    m_CurrentImage++;
                }

                // reboot may invalidate data without wait
                Thread.Sleep(1000);

                // The new configuration reaches the device only after every image has passed
                // verification.
                byte[] l_ImageConfigBinary = l_ImageConfig.ConvertToBootloaderImageConfig();
                l_WriteResult = WriteData(l_BootloaderStorageAccessConfig.StorageID, l_BootloaderStorageAccessConfig.StartAddress, l_ImageConfigBinary, true);
                if (l_WriteResult != UDFU_RESULT.OK)
                {
                    m_MessageLogger.Log(
                        log.LogMessages.FLASH_IMAGE_CONFIG_WRITE_FAIL,
                        UDFU_LOG_ENTRY_TYPE.ERROR,
                        l_WriteResult);
                    return UDFU_FLASH_RESULT.ERR_GENERAL;
                }

                m_MessageLogger.Log(
                    log.LogMessages.FLASH_FINISH,
                    UDFU_LOG_ENTRY_TYPE.INFO);

                // Reboots into the application; a failure here is reported after all data has
                // already been written and verified.
                l_Result = EnterApplication();
                if (l_Result != UDFU_FLASH_RESULT.OK)
                {
                    m_MessageLogger.Log(
                        log.LogMessages.UDFU_TRY_STARTING,
                            UDFU_LOG_ENTRY_TYPE.ERROR,
                            l_Result);
                    return UDFU_FLASH_RESULT.ERR_GENERAL;
                }

                return UDFU_FLASH_RESULT.OK;
            }
            catch (CROCProtocolException l_ROCEx)
            {
                // Only protocol exceptions are caught; any other exception propagates after the
                // finally block has closed the device.
                m_ConnectionError = l_ROCEx.ErrorType;
                m_MessageLogger.Log(
                    log.LogMessages.CONNECTION_ERROR,
                    UDFU_LOG_ENTRY_TYPE.ERROR,
                    m_ConnectionError);
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            finally
            {
                m_FrameworkDevice.Close();
            }

        }

        /// <summary>
        /// Writes p_Data in PACKET_SIZE chunks at consecutive addresses, then flushes the storage;
        /// the first failed Write is returned at once, without a Flush. A 5000-byte image goes out
        /// as 2048, 2048 and 904 bytes at StartAddress, +0x800 and +0x1000.
        /// </summary>
        private UDFU_RESULT WriteData(byte p_StorageID, uint p_StartAddress, byte[] p_Data, bool p_ThrowEvent)
        {
            // One buffer object is reused; AllocateBuffer sizes it for each chunk before the copy.
            CDynamicHeapBuffer l_HeapChunk = new CDynamicHeapBuffer();

            // OnFlashProcess drops repeated values, so this 0% reaches listeners for the second
            // and later images (the previous one ended at 100) but not for the first image after
            // the reset.
            if(p_ThrowEvent)  OnFlashProcess(0, 0);
            int offset = 0;
            while (offset < p_Data.Length)
            {
                int l_BlockSize = Math.Min(PACKET_SIZE, p_Data.Length - offset);
                l_HeapChunk.AllocateBuffer(l_BlockSize);
                Array.Copy(p_Data, offset, l_HeapChunk.GetBuffer(), 0, l_BlockSize);

                DateTime l_StartTime = System.DateTime.Now;
                UDFU_RESULT l_Result = m_UDFU.Write(p_StorageID, p_StartAddress, l_BlockSize, l_HeapChunk);
                if (l_Result != UDFU_RESULT.OK)
                {
                    return l_Result;
                }

                p_StartAddress += (uint)l_BlockSize;
                offset += l_BlockSize;

                TimeSpan duration = System.DateTime.Now - l_StartTime;
                double l_TransferSpeed;
                if (duration.TotalSeconds != 0)
                {
                    // Kilobytes per second for this chunk alone; 2048 bytes in 0.5 s gives 4.0.
                    // DateTime.Now can measure zero elapsed time, which yields double.MaxValue.
                    l_TransferSpeed = (double)l_BlockSize / (1024 * duration.TotalSeconds);
                }
                else
                {
                    l_TransferSpeed = double.MaxValue;
                }

                // Integer division truncates: for 5000 bytes the chunks report 40, 81 and 100, and
                // only the last chunk reaches 100.
                uint l_Prozess = (uint)((offset * 100) / p_Data.Length);
                if (p_ThrowEvent) OnFlashProcess(l_Prozess, l_TransferSpeed);
            }
            // Usually suppressed because the last chunk already reported 100; it is raised for an
            // empty array when the previous value was not 100.
            if (p_ThrowEvent) OnFlashProcess(100, 0);

            // The Flush result becomes WriteData's result.
            return m_UDFU.Flush(p_StorageID);
        }

        /// <summary>
        /// Reads p_Size bytes in PACKET_SIZE chunks and concatenates them; p_Data stays null on any
        /// failed Read. Unlike WriteData, progress is always reported and there are no 0 or 100
        /// bracketing calls.
        /// </summary>
        private UDFU_RESULT ReadData(byte p_StorageID, uint p_StartAddress, int p_Size, out byte[] p_Data)
        {
            UDFU_RESULT l_Result;
            p_Data = null;

            List<byte> result = new List<byte>();
            CDynamicHeapBuffer l_HeapChunk = new CDynamicHeapBuffer();

            int offset = 0;
            while (offset < p_Size)
            {
                int l_ReadSize = Math.Min(PACKET_SIZE, p_Size - offset);

                DateTime l_StartTime = System.DateTime.Now;
                // Read hands back a new buffer through out each time, replacing the one created
                // above.
                l_Result = m_UDFU.Read(p_StorageID, p_StartAddress, l_ReadSize, out l_HeapChunk);
                if (l_Result != UDFU_RESULT.OK)
                {
                    return l_Result;
                }

                p_StartAddress += (uint)l_ReadSize;
                offset += l_ReadSize;

                // The whole returned buffer is appended, so the result length is the sum of the
                // sizes Read returned.
                result.AddRange(l_HeapChunk.GetBuffer());

                TimeSpan duration = System.DateTime.Now - l_StartTime;
                double l_TransferSpeed;
                if (duration.TotalSeconds != 0)
                {
                    l_TransferSpeed = (double)l_ReadSize / (1024 * duration.TotalSeconds);
                }
                else
                {
                    l_TransferSpeed = double.MaxValue;
                }

                uint l_Prozess = (uint)((offset * 100) / p_Size);

                OnFlashProcess(l_Prozess, l_TransferSpeed);
            }

            p_Data = result.ToArray();

            return UDFU_RESULT.OK;
        }

        /// <summary>
        /// Tries to set the module framework in operating mode.
        /// </summary>
        /// <returns></returns>
        public UDFU_FLASH_RESULT EnterApplication()
        {
            m_MessageLogger.Log("ENTERING: EnterApplication", UDFU_LOG_ENTRY_TYPE.INFO);

            m_MessageLogger.Log("Checking operating mode.", UDFU_LOG_ENTRY_TYPE.INFO);
            // Already in application mode returns OK with no reboot and no reconnect.
            if (m_FrameworkDevice.OperatingMode == FRAMEWORK_MODE.APPLICATION)
            {
                m_MessageLogger.Log("\tOperating mode: Application.", UDFU_LOG_ENTRY_TYPE.INFO);
                return UDFU_FLASH_RESULT.OK;
            }
            m_MessageLogger.Log("\tOperating mode: Bootloader.", UDFU_LOG_ENTRY_TYPE.INFO);

            try
            {
                m_MessageLogger.Log("Reboot.", UDFU_LOG_ENTRY_TYPE.INFO);

                // Uses the UDFU client, so it needs a Create that ran in bootloader mode; a
                // protocol exception is treated as the device having gone away before replying.
                m_UDFU.Reboot();
            }
            catch (CROCProtocolException)
            {
                m_MessageLogger.Log("Reboot timeout received.", UDFU_LOG_ENTRY_TYPE.INFO);
                m_MessageLogger.Log("Closing device.", UDFU_LOG_ENTRY_TYPE.INFO);
                m_FrameworkDevice.Close();
                // Reboot via ROC might not return, if the module has rebooted already
            }

            m_MessageLogger.Log("Waiting for reboot.", UDFU_LOG_ENTRY_TYPE.INFO);
            Thread.Sleep(4500);

            IFrameworkDevice l_Device = null;
            try
            {
                int l_TimeSlept = 0;
                do
                {
                    // Looks up the old device's UniqueID; Create replaces m_FrameworkDevice and
                    // reloads information for the mode it came up in. OK here means only that the
                    // device reappeared; Create logs its own outcome.
                    if (FrameworkDevice.DeviceManager.GetDevice(m_FrameworkDevice.UniqueID, out l_Device) == DEVICE_MANAGER_RESULT.OK)
                    {
                        m_MessageLogger.Log("Rebooted device found.", UDFU_LOG_ENTRY_TYPE.INFO);
                        Create(l_Device);
                        return UDFU_FLASH_RESULT.OK;
                    }
                    Thread.Sleep(100);
                    // Only sleep time is counted, not time spent in GetDevice, so 20000 ms allows
                    // at most 200 lookups.
                    l_TimeSlept += 100;

                }
                while (l_TimeSlept < RECONNECT_TIMEOUT);

                m_MessageLogger.Log("Rebooted device NOT found.", UDFU_LOG_ENTRY_TYPE.ERROR);
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            catch (Exception l_Exception)
            {
                // Any exception while polling, not only protocol errors, becomes ERR_GENERAL.
                m_MessageLogger.Log("Exception raised while waiting for device reboot: " + l_Exception.ToString(), UDFU_LOG_ENTRY_TYPE.ERROR);
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            finally
            {
                m_MessageLogger.Log("LEAVING: EnterApplication", UDFU_LOG_ENTRY_TYPE.INFO);
            }
        }

        /// <summary>
        /// Mirrors EnterApplication: opens the hardware interface if needed, asks the running
        /// firmware through FrameworkIdentification to start its bootloader, then waits and
        /// reconnects.
        /// </summary>
        public UDFU_FLASH_RESULT EnterBootloader()
        {
            m_MessageLogger.Log("ENTERING: EnterBootloader", UDFU_LOG_ENTRY_TYPE.INFO);

            m_MessageLogger.Log("Checking operating mode.", UDFU_LOG_ENTRY_TYPE.INFO);
            if (m_FrameworkDevice.OperatingMode == FRAMEWORK_MODE.BOOTLOADER)
            {
                m_MessageLogger.Log("\tOperating mode: Bootloader.", UDFU_LOG_ENTRY_TYPE.INFO);
                return UDFU_FLASH_RESULT.OK;
            }
            m_MessageLogger.Log("\tOperating mode: Application.", UDFU_LOG_ENTRY_TYPE.INFO);

            try
            {
                m_MessageLogger.Log("Trying to open the interface.", UDFU_LOG_ENTRY_TYPE.INFO);

                if (!m_FrameworkDevice.Interface.HardwareHandle.IsOpen)
                {
                    if (m_FrameworkDevice.Interface.HardwareHandle.Open() != HARDWARE_STREAM_RESULT.OK)
                    {
                        m_MessageLogger.Log("Trying to open the interface failed.", UDFU_LOG_ENTRY_TYPE.INFO);
                        // An interface that cannot be opened is reported as ERR_DEVICE_IS_BUSY,
                        // before any reboot is attempted.
                        return UDFU_FLASH_RESULT.ERR_DEVICE_IS_BUSY;
                    }
                    else
                    {
                        m_MessageLogger.Log("Trying to open the interface successfull.", UDFU_LOG_ENTRY_TYPE.INFO);
                    }
                }

                m_MessageLogger.Log("Calling StartBootloader.", UDFU_LOG_ENTRY_TYPE.INFO);
                if (m_FrameworkDevice.Interface.FrameworkIdentification.StartBootloader() != FRAMEWORK_IDENTIFICATION_RESULT.OK)
                {
                    m_MessageLogger.Log("Calling StartBootloader failed.", UDFU_LOG_ENTRY_TYPE.INFO);
                    return UDFU_FLASH_RESULT.ERR_GENERAL;
                }

            }
            catch (CROCProtocolException)
            {
                m_MessageLogger.Log("Reboot timeout received.", UDFU_LOG_ENTRY_TYPE.INFO);
                m_MessageLogger.Log("Closing device.", UDFU_LOG_ENTRY_TYPE.INFO);
                // A protocol exception from StartBootloader is taken as a reboot already under
                // way, so the old device is closed and the wait continues.
                m_FrameworkDevice.Close();
                // Reboot via ROC might not return, if the module has rebooted already
            }

            m_MessageLogger.Log("Waiting for reboot.", UDFU_LOG_ENTRY_TYPE.INFO);
            Thread.Sleep(4500);

            try
            {
                int l_TimeSlept = 0;
                do
                {
                    IFrameworkDevice l_Device = null;
                    if (FrameworkDevice.DeviceManager.GetDevice(m_FrameworkDevice.UniqueID, out l_Device) == DEVICE_MANAGER_RESULT.OK)
                    {
                        m_MessageLogger.Log("Rebooted device found.", UDFU_LOG_ENTRY_TYPE.INFO);

                        m_MessageLogger.Log("Calling Create.", UDFU_LOG_ENTRY_TYPE.INFO);
                        // A device that comes back outside bootloader mode yields
                        // ERR_NO_BOOTLOADER without Create, so the old instance stays bound.
                        if (l_Device.OperatingMode != FRAMEWORK_MODE.BOOTLOADER)
                        {
                            m_MessageLogger.Log("\tStarting Bootloader failed: Bootloader not available.", UDFU_LOG_ENTRY_TYPE.INFO);
                            return UDFU_FLASH_RESULT.ERR_NO_BOOTLOADER;
                        }
                        // Create's result is returned, so WriteFile stops when the rebooted
                        // device's bootloader configuration cannot be loaded.
                        return Create(l_Device);
                    }
                    Thread.Sleep(100);
                    l_TimeSlept += 100;
                }
                while (l_TimeSlept < RECONNECT_TIMEOUT);

                m_MessageLogger.Log("Rebooted device NOT found.", UDFU_LOG_ENTRY_TYPE.ERROR);
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            catch (Exception l_Exception)
            {
                m_MessageLogger.Log("Exception raised while waiting for device reboot: " + l_Exception.ToString(), UDFU_LOG_ENTRY_TYPE.ERROR);
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            finally
            {
                m_MessageLogger.Log("LEAVING: EnterBootloader", UDFU_LOG_ENTRY_TYPE.INFO);
            }
        }

        /// <summary>
        /// In bootloader mode this fills m_UDFU, m_BootloaderConfig and m_ImageConfig; in
        /// application mode it clears m_UDFU and closes the hardware handle. Protocol and IO
        /// exceptions become ERR_GENERAL, and others propagate.
        /// </summary>
        public UDFU_FLASH_RESULT GetDeviceInformation()
        {
            m_MessageLogger.Log("ENTERING: GetDeviceInformation.", UDFU_LOG_ENTRY_TYPE.INFO);

            CDynamicHeapBuffer l_UDFUImageConfigBlock = new CDynamicHeapBuffer();

            try
            {
                m_MessageLogger.Log("Checking interface available.", UDFU_LOG_ENTRY_TYPE.INFO);
                if (m_FrameworkDevice.Interface == null)
                {
                    m_MessageLogger.Log("Interface is not available.", UDFU_LOG_ENTRY_TYPE.ERROR);
                    return UDFU_FLASH_RESULT.ERR_INTERFACE_NULL;
                }

                m_MessageLogger.Log("Checking wether interface is already opened.", UDFU_LOG_ENTRY_TYPE.INFO);
                if (!m_FrameworkDevice.Interface.HardwareHandle.IsOpen)
                {
                    m_MessageLogger.Log("Interface is not opened, trying to open it now.", UDFU_LOG_ENTRY_TYPE.INFO);

                    CTimeoutMonitor l_Timeout = new CTimeoutMonitor();
                    // Retry budget of 2500 ms; the do-while runs at least one Close and Reload
                    // pair even if the budget is used up.
                    l_Timeout.Start(2500);

                    // try to open interface as long as timeout
                    FRAMEWORK_DEVICE_RESULT l_InterfaceOpenResult = FRAMEWORK_DEVICE_RESULT.OK;
                    do
                    {
                        l_InterfaceOpenResult = this.m_FrameworkDevice.Close();
                        // Only the Reload result decides whether the loop repeats and whether
                        // opening counts as successful.
                        l_InterfaceOpenResult = this.m_FrameworkDevice.Reload();
                    }
                    while ((l_InterfaceOpenResult != FRAMEWORK_DEVICE_RESULT.OK) && (l_Timeout.GetTimeLeft() > 0));

                    if (l_InterfaceOpenResult == FRAMEWORK_DEVICE_RESULT.OK)
                    {
                        m_MessageLogger.Log("Interface opened successfully.", UDFU_LOG_ENTRY_TYPE.INFO);
                    }
                    else
                    {
                        m_MessageLogger.Log("Interface open failed.", UDFU_LOG_ENTRY_TYPE.INFO);
                        return UDFU_FLASH_RESULT.ERR_CONNECTION_CLOSED;
                    }

                }

                m_MessageLogger.Log("Getting device operation mode.", UDFU_LOG_ENTRY_TYPE.INFO);
                if (m_FrameworkDevice.OperatingMode == FRAMEWORK_MODE.BOOTLOADER)
                {
                    // get bootloader configuration
                    m_UDFU = new CUDFUROCClient();
                    m_UDFU.Create();
                    try
                    {
                        m_FrameworkDevice.Interface.ROCFrameworkClient.RegisterObject(m_UDFU);
                    }
                    catch (CROCException)
                    {
                        // A registration failure gets its own result code, so callers can tell it
                        // apart from a general protocol error.
                        return UDFU_FLASH_RESULT.ERR_REGISTER_UDFU_ROC_INTERFACE_FAIL;
                    }

                    m_UDFU.GetConfiguration(out m_BootloaderConfig);

                    CUDFUBootloaderStorageAccessConfig l_BootloaderStorageAccessConfig;
                    // Without the image-config access region the call fails, with
                    // m_BootloaderConfig already replaced and m_ImageConfig still holding its
                    // previous value.
                    if (!m_BootloaderConfig.GetImageConfigAccess(out l_BootloaderStorageAccessConfig))
                    {
                        return UDFU_FLASH_RESULT.ERR_GENERAL;
                    }
                    
                    // get fimware image configuration
                    if (m_UDFU.Read(l_BootloaderStorageAccessConfig.StorageID, l_BootloaderStorageAccessConfig.StartAddress, l_BootloaderStorageAccessConfig.Size, out l_UDFUImageConfigBlock) == UDFU_RESULT.OK)
                    {
                        // m_ImageConfig is replaced before parsing, so it no longer reflects an
                        // earlier device once the read succeeds.
                        m_ImageConfig = new CUDFUImageConfig();
                        m_ImageConfig.Create(l_UDFUImageConfigBlock.GetBuffer());
                    }
                    else
                    {
                        return UDFU_FLASH_RESULT.ERR_GENERAL;
                    }
                }
                else
                {
                    // deinitialization
                    m_UDFU = null;
                    // Closing here means a later EnterBootloader finds the handle closed and opens
                    // it again.
                    m_FrameworkDevice.Interface.HardwareHandle.Close();
                }

                return UDFU_FLASH_RESULT.OK;
            }
            catch (CROCProtocolException)
            {
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            catch (CIOException)
            {
                return UDFU_FLASH_RESULT.ERR_GENERAL;
            }
            finally
            {
                m_MessageLogger.Log("LEAVING: GetDeviceInformation", UDFU_LOG_ENTRY_TYPE.INFO);
            }

        }

        private void OnFlashProcess(uint p_Prozess, double p_TransferSpeed)
        {
            // Deduplication is by percentage only: a new transfer speed with an unchanged
            // percentage is not reported. The step and total come from the counters WriteFile
            // sets, and ReadData reports with whatever they hold.
            if (p_Prozess != m_LastProzess)
            { 
                m_LastProzess = p_Prozess;
                if (this.FlashProcessEvent != null)
                {
                    this.FlashProcessEvent(this, m_CurrentImage, m_ImageCount, p_Prozess, p_TransferSpeed);
                }
            }
        }

        /// <summary>
        /// Check the firmware image configuration, if it can be flashed to the device or not.
        /// </summary>
        /// <param name="p_FileImageConfig"></param>
        /// <returns></returns>
        public UDFU_FILE_DEVICE_MATCH CheckFlashAbility(CUDFUFileImageConfig p_FileImageConfig)
        {
            if (!IsValid)
            {
                // No bound device gives ERR_DEVICE_INVALID before the file is inspected.
                return UDFU_FILE_DEVICE_MATCH.ERR_DEVICE_INVALID;
            }

            // The storage and write-access checks run only in bootloader mode, when
            // m_BootloaderConfig is loaded; in application mode only the device group is compared.
            if (m_FrameworkDevice.OperatingMode == FRAMEWORK_MODE.BOOTLOADER)
            {
                // check images with bootloader configs
                foreach (CUDFUFileImage l_FileImage in p_FileImageConfig.Images)
                {
                    CUDFUImage l_Image = l_FileImage.udfuImage;

                    bool l_FoundMatchingStorage = false;
                    // Every storage sharing the image's ID must hold the whole image; the end is
                    // computed in long so the sum cannot wrap. A storage at 0x08000000 of size
                    // 0x10000 rejects an image at 0x0800F000 of size 0x2000, because 0x08011000 >
                    // 0x08010000.
                    foreach (CUDFUBootloaderStorageConfig l_BootloaderStorage in m_BootloaderConfig.Storages)
                    {
                        if (l_Image.StorageID == l_BootloaderStorage.StorageID)
                        {
                            l_FoundMatchingStorage = true;

                            if (l_BootloaderStorage.StartAddress > l_Image.StartAddress ||
                                ((long)l_Image.StartAddress + l_Image.Size) > ((long)l_BootloaderStorage.StartAddress + l_BootloaderStorage.Size))
                            {
                                // Image config write conflicts with bootloader storage sizes
                                return UDFU_FILE_DEVICE_MATCH.ERR_SIZE_MISMATCH;
                            }
                        }
                    }

                    if (!l_FoundMatchingStorage)
                    {
                        // there is no storage with given id
                        return UDFU_FILE_DEVICE_MATCH.ERR_STORAGE_INVALID;
                    }

                    // A half-open overlap test against each write-access region of the same
                    // storage: an image at 0x1000 of size 0x800 ends at 0x1800, so a region
                    // starting at 0x1700 conflicts but one starting at 0x1800 does not.
                    foreach (CUDFUBootloaderStorageAccessConfig l_BootloaderStorageAccess in m_BootloaderConfig.StorageAccess)
                    {
                        if (l_Image.StorageID == l_BootloaderStorageAccess.StorageID)
                        {
                            uint l_ImageFirstAddress = l_Image.StartAddress;
                            uint l_ImageLastAddress = l_Image.StartAddress + (uint)l_Image.Size;

                            uint l_StorageFirstAddress = l_BootloaderStorageAccess.StartAddress;
                            uint l_StorageLastAddress = l_BootloaderStorageAccess.StartAddress + (uint)l_BootloaderStorageAccess.Size;

                            if (l_ImageLastAddress > l_StorageFirstAddress &&
                                l_StorageLastAddress > l_ImageFirstAddress)
                            {
                                // Image config write conflicts with bootloader storage write access
                                return UDFU_FILE_DEVICE_MATCH.ERR_WRITE_PROTECTED;
                            }
                        }
                    }
                }
            }

            // A listed device group gives MATCH_EXACTLY; otherwise MATCH_MEMORY is returned once
            // the checks above have passed.
            if (p_FileImageConfig.DeviceGroups.Contains(m_FrameworkDevice.DeviceGroup))
            {
                return UDFU_FILE_DEVICE_MATCH.MATCH_EXACTLY;
            }

            return UDFU_FILE_DEVICE_MATCH.MATCH_MEMORY;
        }
    }
}
