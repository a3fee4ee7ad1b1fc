/*
 * Flashes a .udfu config onto a plugged device through CUDFUFlasher, after writing the config to a
 * temp file and reading it back. It then checks the reconnected device, its memory, the progress
 * events and the log. A second test checks how CheckFlashAbility and WriteFile judge configs that
 * differ in group, addresses or storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using pc_framework.library.udfu.flasher.log;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class FlasherTests : DeviceTestBase
{
    [Fact]
    public void FirmwareFileIsFlashed()
    {
        var l_Stub = Plug("UID-F", "1234AG500042", FRAMEWORK_MODE.APPLICATION);
        IFrameworkDevice l_Device = WaitForAdded("UID-F", FRAMEWORK_MODE.APPLICATION);

        string l_File = Path.GetTempFileName();
        CUDFUFileImageConfig l_Config;
        try
        {
            CUDFUFileSerializer l_Serializer = new CUDFUFileSerializer();
            Assert.Equal(UDFU_FILE_RESULT.OK, l_Serializer.WriteToFile(l_File, FileTests.CreateFileConfig(0x8000, 0x9000, "sensors/pressure")));
            Assert.Equal(UDFU_FILE_RESULT.OK, l_Serializer.ReadFromFile(l_File, out l_Config));
        }
        finally
        {
            File.Delete(l_File);
        }

        CUDFUFlasher l_Flasher = new CUDFUFlasher();
        List<uint[]> l_Progress = new List<uint[]>();
        // Each event is stored as image number, image count and percent; the speed value is
        // ignored.
        l_Flasher.FlashProcessEvent += (p_Sender, p_Image, p_Count, p_Percent, p_Speed) => l_Progress.Add(new[] { p_Image, p_Count, p_Percent });
        Assert.Equal(UDFU_FLASH_RESULT.OK, l_Flasher.Create(l_Device));
        Assert.Equal(UDFU_FLASH_RESULT.OK, l_Flasher.WriteFile(l_Config));

        // Waits until UID-F is in the manager's list. It must then run the application with the
        // file's version, 2.1.0.5.
        IFrameworkDevice l_Flashed = WaitFor(() => m_DeviceManager.Devices.FirstOrDefault(d => d.UniqueID == "UID-F"));
        Assert.Equal(FRAMEWORK_MODE.APPLICATION, l_Flashed.OperatingMode);
        Assert.Equal("2.1.0.5", l_Flashed.FirmwareVersion.ToString());
        // ReadMemory on the plugged device returns the bytes at each image's address, which must
        // equal the config's image bytes.
        Assert.Equal(l_Config.Images[0].BinaryImage, l_Stub.ReadMemory(0x8000, 3000));
        Assert.Equal(l_Config.Images[1].BinaryImage, l_Stub.ReadMemory(0x9000, 100));

        foreach (uint l_Image in new uint[] { 1, 2, 3 })
        {
            // Images 1 to 3 each report a count of 3 and reach 100 percent, and no event goes past
            // 100.
            Assert.Contains(l_Progress, p => p[0] == l_Image && p[1] == 3 && p[2] == 100);
        }
        Assert.True(l_Progress.All(p => p[2] <= 100));
        Assert.Contains(l_Flasher.MessageLogger.Logs, l => l.Message == LogMessages.FLASH_START);
        Assert.Contains(l_Flasher.MessageLogger.Logs, l => l.Message == LogMessages.FLASH_FINISH);
    }

    [Fact]
    public void FilesThatDoNotFitAreRefused()
    {
        Assert.Equal(UDFU_FLASH_RESULT.ERR_INVALID_PARAM, new CUDFUFlasher().Create(null));

        Plug("UID-G", "1234AG500042", FRAMEWORK_MODE.BOOTLOADER);
        CUDFUFlasher l_Flasher = new CUDFUFlasher();
        Assert.Equal(UDFU_FLASH_RESULT.OK, l_Flasher.Create(WaitForAdded("UID-G", FRAMEWORK_MODE.BOOTLOADER)));

        // Group names compare ignoring case, so SENSORS/pressure is an exact match. Another group
        // with the same layout gives MATCH_MEMORY instead.
        Assert.Equal(UDFU_FILE_DEVICE_MATCH.MATCH_EXACTLY, l_Flasher.CheckFlashAbility(FileTests.CreateFileConfig(0x8000, 0x9000, "SENSORS/pressure")));
        Assert.Equal(UDFU_FILE_DEVICE_MATCH.MATCH_MEMORY, l_Flasher.CheckFlashAbility(FileTests.CreateFileConfig(0x8000, 0x9000, "sensors/flow")));
        // Moving the data image to 0x20000, putting it in storage 3, or moving the application to
        // 0x3800 each gives a distinct error. WriteFile refuses the write-protected config with
        // ERR_INVALID_IMAGE.
        Assert.Equal(UDFU_FILE_DEVICE_MATCH.ERR_SIZE_MISMATCH, l_Flasher.CheckFlashAbility(FileTests.CreateFileConfig(0x8000, 0x20000, "sensors/pressure")));
        Assert.Equal(UDFU_FILE_DEVICE_MATCH.ERR_STORAGE_INVALID, l_Flasher.CheckFlashAbility(FileTests.CreateFileConfig(0x8000, 0x9000, "sensors/pressure", 3)));
        CUDFUFileImageConfig l_Protected = FileTests.CreateFileConfig(0x3800, 0x9000, "sensors/pressure");
        Assert.Equal(UDFU_FILE_DEVICE_MATCH.ERR_WRITE_PROTECTED, l_Flasher.CheckFlashAbility(l_Protected));
        Assert.Equal(UDFU_FLASH_RESULT.ERR_INVALID_IMAGE, l_Flasher.WriteFile(l_Protected));
    }
}
