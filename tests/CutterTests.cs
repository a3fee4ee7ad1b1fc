/*
 * Checks that CUSBCutter disconnects and then reconnects a port by reading the log that a
 * USBswitchCmd.exe writes. The exe sits in a usbcutter folder inside a fresh temp directory, which
 * is the current directory while the test runs.
 */
using System;
using System.IO;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class CutterTests
{
    [Fact]
    public void PortIsDisconnectedAndConnected()
    {
        string l_Directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(l_Directory, "usbcutter"));
        // The assembly holding the USBswitchCmd type is copied into the usbcutter folder under
        // that exe name.
        File.Copy(typeof(USBswitchCmd).Assembly.Location, Path.Combine(l_Directory, "usbcutter", "USBswitchCmd.exe"));
        string l_Log = Path.Combine(l_Directory, "USBswitchCmd.log");
        string l_WorkingDirectory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = l_Directory;
        try
        {
            // Polls until the log splits on newlines into more than p_Count pieces. With a
            // trailing newline, one record "a\n" splits into two pieces, so p_Count 1 waits for
            // the first full record.
            Func<int, string[]> l_Records = p_Count => DeviceTestBase.WaitFor(() =>
                File.Exists(l_Log) && File.ReadAllText(l_Log).Split('\n').Length > p_Count ? File.ReadAllLines(l_Log) : null);
            CUSBCutter l_Cutter = new CUSBCutter(" 1234 \"AG500042\"");
            l_Cutter.Disconnect();
            l_Records(1);
            l_Cutter.Connect();
            // The argument's spaces and quotes do not appear in the logged id, which reads
            // 1234AG500042.
            Assert.Equal(new[] { "1234AG500042 disconnected", "1234AG500042 connected" }, l_Records(2));
        }
        finally
        {
            Environment.CurrentDirectory = l_WorkingDirectory;
            Directory.Delete(l_Directory, true);
        }
    }
}
