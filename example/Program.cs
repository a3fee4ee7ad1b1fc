/*
 * Drives the framework end to end against a simulated device. It plugs the device in and registers
 * its USB vendor and product ids with an interface manager that is attached to a device manager.
 * It then blocks until DeviceAddEvent hands over the device. Given a file and an address, it turns
 * the Intel HEX data into a UDFU file beside the input, reads that file back and flashes it
 * through CUDFUFlasher. Every return inside the try passes through the finally block, which stops
 * the interface manager and unplugs the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using VELRORA.DEVICE_FRAMEWORK;

/// <summary>
/// Finds a device (a stand-in here), prints its identity and, given an Intel HEX file and a start
/// address, flashes the file to it: Example.exe [file.hex 0x8000 [version]]
/// </summary>
public static class Program
{
    public static int Main(string[] p_Args)
    {
        // Uses the same vendor and product ids, 0x1234 and 0x0010, that InsertUsbId registers
        // below.
        CFrameworkDeviceStub l_Stub = new CFrameworkDeviceStub(0x1234, 0x0010, "EXAMPLE-0001", "Sensors/Pressure", "1234AG500042", "1.0.0.0", FRAMEWORK_MODE.APPLICATION);
        l_Stub.Plug();

        CUSBInterfaceManagerEx l_InterfaceManager = new CUSBInterfaceManagerEx();
        l_InterfaceManager.InsertUsbId(0x1234, 0x0010);
        CDeviceManager l_DeviceManager = new CDeviceManager();
        l_DeviceManager.Create();
        // The device manager raises DeviceAddEvent once a found device is enumerated and free to use.
        IFrameworkDevice l_Device = null;
        ManualResetEvent l_DeviceAdded = new ManualResetEvent(false);
        // Subscribed before the interface manager is added and started, so an add raised during
        // that start is not missed.
        l_DeviceManager.DeviceAddEvent += p_Device => { l_Device = p_Device; l_DeviceAdded.Set(); };
        l_DeviceManager.AddInterfaceManager(l_InterfaceManager);
        l_InterfaceManager.Create();
        try
        {
            // Waits at most 30 seconds for the handler above to set the event.
            if (!l_DeviceAdded.WaitOne(30000))
            {
                Console.WriteLine("No device found.");
                return 1;
            }
            Console.WriteLine("Device {0}: group {1}, serial {2}, firmware {3}, mode {4}",
                l_Device.UniqueID, l_Device.DeviceGroup, l_Device.SerialNumber, l_Device.FirmwareVersion, l_Device.OperatingMode);
            if (p_Args.Length < 2)
            {
                return 0;
            }

            Dictionary<uint, byte[]> l_Images;
            FILE_CONVERTER l_ReadResult = new CIntelHexFileConverter().ReadFormFile(p_Args[0], out l_Images);
            if (l_ReadResult != FILE_CONVERTER.OK)
            {
                Console.WriteLine("Reading {0} failed: {1}", p_Args[0], l_ReadResult);
                return 1;
            }

            CVersionNumber l_Version = new CVersionNumber();
            l_Version.Create(p_Args.Length > 2 ? p_Args[2] : "2.0.0.0");
            CUDFUFileImage l_Image = new CUDFUFileImage();
            // The address is read as hex when it starts with 0x, so 0x8000 gives 32768, and as
            // decimal otherwise; only the first image from the HEX file is used.
            l_Image.Create(l_Images.Values.First(), Convert.ToUInt32(p_Args[1], p_Args[1].StartsWith("0x") ? 16 : 10), 0,
                (byte)UDFU_IMAGE_FLAG.BOOTABLE, Path.GetFileNameWithoutExtension(p_Args[0]), l_Version);
            CUDFUFileImageConfig l_Config = new CUDFUFileImageConfig();
            l_Config.Create("example", l_Version, new List<CUDFUFileImage> { l_Image }, new List<CDeviceGroup> { l_Device.DeviceGroup });
            string l_File = Path.ChangeExtension(p_Args[0], ".udfu");
            UDFU_FILE_RESULT l_FileResult = new CUDFUFileSerializer().WriteToFile(l_File, l_Config);
            if (l_FileResult != UDFU_FILE_RESULT.OK)
            {
                Console.WriteLine("Writing {0} failed: {1}", l_File, l_FileResult);
                return 1;
            }

            CUDFUFileImageConfig l_ReadConfig;
            // The flasher gets the configuration read back from disk rather than l_Config.
            new CUDFUFileSerializer().ReadFromFile(l_File, out l_ReadConfig);
            CUDFUFlasher l_Flasher = new CUDFUFlasher();
            l_Flasher.FlashProcessEvent += (p_Sender, p_Image, p_Count, p_Percent, p_Speed) => Console.WriteLine("Image {0} of {1}: {2}%", p_Image, p_Count, p_Percent);
            UDFU_FLASH_RESULT l_FlashResult = l_Flasher.Create(l_Device);
            // WriteFile runs only after Create succeeded; a failure in either reaches the same
            // message below.
            if (l_FlashResult == UDFU_FLASH_RESULT.OK)
            {
                l_FlashResult = l_Flasher.WriteFile(l_ReadConfig);
            }
            if (l_FlashResult != UDFU_FLASH_RESULT.OK)
            {
                Console.WriteLine("Flashing failed: {0}", l_FlashResult);
                return 1;
            }

            Console.WriteLine("Firmware now: {0}", l_Flasher.FrameworkDevice.FirmwareVersion);
            return 0;
        }
        finally
        {
            l_InterfaceManager.Stop();
            l_Stub.Unplug();
        }
    }
}
