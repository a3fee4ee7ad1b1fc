/*
 * Runs the device manager end to end against plugged CFrameworkDeviceStub objects and Win32Hid
 * paths. It checks discovery, lookup, removal and eject, and that HID paths match ignoring case
 * and Stop clears all interfaces. It also writes a serial through the framework identification and
 * starts the bootloader, so the same unique ID returns in BOOTLOADER mode with the new serial.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Usb.Win32;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class DeviceTests : DeviceTestBase
{
    [Fact]
    public void DevicesAreFoundRemovedAndEjected()
    {
        Plug("UID-A", "1234AG500042", FRAMEWORK_MODE.APPLICATION);
        var l_StubB = Plug("UID-B", "1234AG900043", FRAMEWORK_MODE.BOOTLOADER);
        // Product 0x0011 is not in the ID list the base class inserts, so UID-C is never added.
        Plug("UID-C", "1234AG600044", FRAMEWORK_MODE.APPLICATION, 0x0011);

        IFrameworkDevice l_DeviceA = WaitForAdded("UID-A", FRAMEWORK_MODE.APPLICATION);
        IFrameworkDevice l_DeviceB = WaitForAdded("UID-B", FRAMEWORK_MODE.BOOTLOADER);
        // The group was plugged as "Sensors/Pressure" and reads back lowercased.
        Assert.Equal("sensors/pressure", l_DeviceA.DeviceGroup.ToString());
        Assert.Equal("1234AG500042", l_DeviceA.SerialNumber.ToString());
        Assert.Equal("1.2.3.4", l_DeviceA.FirmwareVersion.ToString());
        Assert.Same(m_DeviceManager, l_DeviceA.DeviceManager);

        // The pause gives UID-C time to appear if it wrongly would, before the device list is
        // checked.
        System.Threading.Thread.Sleep(1000);
        Assert.Equal(new[] { "UID-A", "UID-B" }, m_DeviceManager.Devices.Select(d => d.UniqueID).OrderBy(i => i));
        IFrameworkDevice l_Found;
        Assert.Equal(DEVICE_MANAGER_RESULT.OK, m_DeviceManager.GetDevice("UID-B", out l_Found));
        Assert.Same(l_DeviceB, l_Found);
        // An unknown ID gives a non-OK result and sets the out value to null.
        Assert.NotEqual(DEVICE_MANAGER_RESULT.OK, m_DeviceManager.GetDevice("UID-X", out l_Found));
        Assert.Null(l_Found);

        l_StubB.Unplug();
        WaitForRemoved(l_DeviceB);
        Assert.Equal(new[] { "UID-A" }, m_DeviceManager.Devices.Select(d => d.UniqueID));

        // Eject empties Devices and also raises the remove event for the ejected device.
        Assert.Equal(DEVICE_MANAGER_RESULT.OK, m_DeviceManager.Eject((CFrameworkDevice)l_DeviceA));
        Assert.Empty(m_DeviceManager.Devices);
        Assert.Contains(l_DeviceA, m_Removed);
    }

    [Fact]
    public void PathsAreMatchedIgnoringCaseAndStopClosesDevices()
    {
        string l_Upper = @"\\?\HID#VID_1234&PID_0010#UPPER#{4D1E55B2-F16F-11CF-88CB-001111000030}";
        // The vendor part 12zz is not hex, so this path is not taken as an interface. Only the
        // upper-case path matches, ignoring case, which leaves exactly one interface.
        string l_NonHex = @"\\?\hid#vid_12zz&pid_0010#nonhex#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        CUSBInterfaceManagerEx l_Manager = new CUSBInterfaceManagerEx();
        l_Manager.InsertUsbId(VENDOR_ID, PRODUCT_ID);
        l_Manager.Create(false);
        Win32Hid.Plug(l_NonHex, VENDOR_ID, PRODUCT_ID);
        Win32Hid.Plug(l_Upper, VENDOR_ID, PRODUCT_ID);
        try
        {
            WaitFor(() => l_Manager.Interfaces.Count == 1 ? l_Manager : null);
            l_Manager.Stop();
            // After Stop the manager holds no interfaces.
            Assert.Empty(l_Manager.Interfaces);
        }
        finally
        {
            Win32Hid.Unplug(l_Upper);
            Win32Hid.Unplug(l_NonHex);
        }
    }

    [Fact]
    public void IdentityIsWrittenAndBootloaderStarted()
    {
        Plug("UID-D", "1234AG500042", FRAMEWORK_MODE.APPLICATION);
        IFrameworkDevice l_Device = WaitForAdded("UID-D", FRAMEWORK_MODE.APPLICATION);

        CUDFUROCClient l_UDFU = new CUDFUROCClient();
        l_UDFU.Create();
        Assert.Throws<CROCException>(() => l_Device.Interface.ROCFrameworkClient.RegisterObject(l_UDFU));
        CUDFUROCClient l_SameUDFU = new CUDFUROCClient();
        l_SameUDFU.Create();
        // Two separately created CUDFUROCClient objects count as equal in a HashSet, so their
        // equality is not by reference.
        Assert.Contains(l_SameUDFU, new HashSet<CROCObject> { l_UDFU });

        Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Device.Interface.HardwareHandle.Open());
        IFrameworkIdentification l_Identification = l_Device.Interface.FrameworkIdentification;
        byte[] l_Serial = Encoding.ASCII.GetBytes("1234AG900043");
        // The serial written here, 1234AG900043, replaces the plugged 1234AG500042 and is read
        // back byte for byte.
        Assert.Equal(FRAMEWORK_IDENTIFICATION_RESULT.OK, l_Identification.SetInformation(FRAMEWORK_INFORMATION.SERIAL, new CDynamicHeapBuffer(l_Serial)));
        CDynamicHeapBuffer l_Read = new CDynamicHeapBuffer();
        Assert.Equal(FRAMEWORK_IDENTIFICATION_RESULT.OK, l_Identification.GetInformation(FRAMEWORK_INFORMATION.SERIAL, l_Read));
        Assert.Equal(l_Serial, l_Read.GetBuffer());

        Assert.Equal(FRAMEWORK_IDENTIFICATION_RESULT.OK, l_Identification.StartBootloader());
        l_Device.Interface.HardwareHandle.Close();

        // After StartBootloader the application-mode device is removed, and UID-D is added again
        // in BOOTLOADER mode with the written serial. The wait allows 20 s.
        IFrameworkDevice l_Bootloader = WaitForAdded("UID-D", FRAMEWORK_MODE.BOOTLOADER, 20000);
        Assert.Equal("1234AG900043", l_Bootloader.SerialNumber.ToString());
        Assert.Contains(l_Device, m_Removed);
    }
}
