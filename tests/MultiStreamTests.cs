/*
 * Tests the stream layers over a pair of connected HID paths from Win32Hid.Plug. The host opens
 * the path it plugged, and the device side opens the path Plug returns. CUSBHardwareMultiStream
 * carries data both ways and keeps working when the host side is replaced. CUSBHardwareStream
 * drops an unread report on Sync and throws IOException on bad input or a lost path, and
 * CMultiStreamProtocol over CRandomFaultStream still delivers data intact.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hid.Win32;
using Usb.Win32;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class MultiStreamTests
{
    /// <summary>
    /// Both ends are given the same four report descriptors.
    /// </summary>
    private static CUSBHIDDevice OpenDevice(string p_Path)
    {
        CUSBHIDDevice l_Device = new CUSBHIDDevice(p_Path);
        l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(2, 8));
        l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(4, 16));
        l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(6, 32));
        l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(8, 63));
        return l_Device;
    }

    [Fact]
    public void StreamCarriesBytesBothWaysAndResyncsWithANewHub()
    {
        string l_HostPath = @"\\?\hid#vid_1234&pid_0001#multistream#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        string l_DevicePath = Win32Hid.Plug(l_HostPath, 0x1234, 0x0001);
        try
        {
            CUSBHardwareMultiStream l_Host = new CUSBHardwareMultiStream();
            l_Host.Create(OpenDevice(l_HostPath), 0);
            CUSBHardwareMultiStream l_Device = new CUSBHardwareMultiStream();
            l_Device.Create(OpenDevice(l_DevicePath), 0);
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Host.Open());
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Device.Open());

            ICommunicationStream l_HostStream, l_DeviceStream;
            // Each side acquires the same stream number, 7, and the data below flows between them.
            l_Host.AcquireStream(7, out l_HostStream);
            l_Device.AcquireStream(7, out l_DeviceStream);
            foreach (ICommunicationStream l_Stream in new[] { l_HostStream, l_DeviceStream })
            {
                l_Stream.InputTimeout = 5000;
                l_Stream.OutputTimeout = 5000;
            }

            byte[] l_Sent = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            foreach (var l_Pair in new[] { new[] { l_HostStream, l_DeviceStream }, new[] { l_DeviceStream, l_HostStream } })
            {
                // Put only queues the 300 bytes, and Flush sends them before the other side's Get
                // waits for all of them.
                l_Pair[0].Put(l_Sent, l_Sent.Length);
                l_Pair[0].Flush();
                byte[] l_Received = new byte[l_Sent.Length];
                l_Pair[1].Get(l_Received, l_Received.Length);
                Assert.Equal(l_Sent, l_Received);
            }
            l_Host.Close();

            // A new host is opened on the same path while the device side stays as it was. Its
            // first 10 bytes still reach the old device stream.
            CUSBHardwareMultiStream l_NewHost = new CUSBHardwareMultiStream();
            l_NewHost.Create(OpenDevice(l_HostPath), 0);
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_NewHost.Open());
            l_NewHost.AcquireStream(7, out l_HostStream);
            l_HostStream.InputTimeout = 5000;
            l_HostStream.OutputTimeout = 5000;
            l_HostStream.Put(l_Sent, 10);
            l_HostStream.Flush();
            byte[] l_Again = new byte[10];
            l_DeviceStream.Get(l_Again, 10);
            Assert.Equal(l_Sent.Take(10), l_Again);

            CMultiStream l_Reset = (CMultiStream)l_DeviceStream;
            // With IsResetted set, Get throws CStreamResetException. The next Get then waits until
            // StoreReceivedData, run 200 ms later on another task, supplies the 10 bytes.
            l_Reset.IsResetted = true;
            Assert.Throws<CStreamResetException>(() => l_Reset.Get(l_Again, 10));
            Task.Run(() => { Thread.Sleep(200); l_Reset.StoreReceivedData(l_Sent.Take(10).ToArray()); });
            l_Reset.Get(l_Again, 10);
            Assert.Equal(l_Sent.Take(10), l_Again);
            l_NewHost.Close();
            l_Device.Close();
        }
        finally
        {
            Win32Hid.Unplug(l_HostPath);
        }
    }

    [Fact]
    public void HardwareStreamSyncDropsTheRestOfAReportAndFailuresAreReported()
    {
        string l_HostPath = @"\\?\hid#vid_1234&pid_0001#hardware#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        string l_DevicePath = Win32Hid.Plug(l_HostPath, 0x1234, 0x0001);
        try
        {
            CUSBHardwareStream l_Host = new CUSBHardwareStream(), l_Device = new CUSBHardwareStream();
            l_Host.Create(OpenDevice(l_HostPath), 0);
            l_Device.Create(OpenDevice(l_DevicePath), 0);
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Host.Open());
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Device.Open());
            l_Host.InputTimeout = 500;
            byte[] l_Sent = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            byte[] l_Received = new byte[4];
            // Ten bytes, 1 to 10, are sent, but the host reads only 4.
            l_Device.Put(l_Sent, 10);
            l_Device.Flush();
            l_Host.Get(l_Received, 4);
            // Sync drops the 6 unread bytes. After reopening, the 3-byte Get sees 1, 2, 3 from the
            // new Put rather than the leftover 5, 6, 7.
            l_Host.Sync();
            l_Host.Close();
            Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Host.Open());
            l_Device.Put(l_Sent, 3);
            l_Device.Flush();
            l_Host.Get(l_Received, 3);
            Assert.Equal(l_Sent.Take(3), l_Received.Take(3));

            l_Device.Close();
            Win32Device l_Raw = new Win32Device(l_DevicePath);
            l_Raw.Open();
            // Three raw bytes written straight to the device path, outside the stream, make the
            // host's next Get throw IOException.
            l_Raw.WriteDataStream.Write(new byte[] { 2, 1, 5 }, 0, 3);
            Assert.Throws<IOException>(() => l_Host.Get(l_Received, 1));

            Win32Hid.Unplug(l_HostPath);
            // After unplugging, Put still returns, but Flush and Sync throw IOException, and
            // InputTimeout stays at 500 after these failures.
            l_Host.Put(l_Sent, 3);
            Assert.Throws<IOException>(() => l_Host.Flush());
            Assert.Throws<IOException>(() => l_Host.Sync());
            Assert.Equal(500, l_Host.InputTimeout);
        }
        finally
        {
            Win32Hid.Unplug(l_HostPath);
        }
    }

    [Fact]
    public void StreamSurvivesCorruptionAndLoss()
    {
        string l_HostPath = @"\\?\hid#vid_1234&pid_0001#faults#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        string l_DevicePath = Win32Hid.Plug(l_HostPath, 0x1234, 0x0001);
        try
        {
            ICommunicationStream[] l_Streams = new ICommunicationStream[2];
            string[] l_Paths = { l_HostPath, l_DevicePath };
            for (int i = 0; i < 2; i++)
            {
                CUSBHardwareStream l_Hardware = new CUSBHardwareStream();
                // Each side stacks CUSBHardwareStream, then CRandomFaultStream, then
                // CMultiStreamProtocol, and uses stream 5 on top.
                l_Hardware.Create(OpenDevice(l_Paths[i]), 0);
                Assert.Equal(HARDWARE_STREAM_RESULT.OK, l_Hardware.Open());
                CRandomFaultStream l_Faults = new CRandomFaultStream();
                l_Faults.Create(l_Hardware, 1, 1);
                CMultiStreamProtocol l_Protocol = new CMultiStreamProtocol();
                l_Protocol.Create(l_Faults);
                l_Protocol.Reset(1000);
                l_Protocol.AcquireStream(5, out l_Streams[i]);
                l_Streams[i].InputTimeout = 20000;
                l_Streams[i].OutputTimeout = 20000;
            }

            // The 4000 bytes are i*13 truncated to a byte, a pattern that repeats every 256 bytes.
            byte[] l_Sent = Enumerable.Range(0, 4000).Select(i => (byte)(i * 13)).ToArray();
            l_Streams[0].Put(l_Sent, l_Sent.Length);
            l_Streams[0].Flush();
            byte[] l_Received = new byte[l_Sent.Length];
            l_Streams[1].Get(l_Received, l_Received.Length);
            // Despite the injected faults, every byte arrives in order.
            Assert.Equal(l_Sent, l_Received);
        }
        finally
        {
            Win32Hid.Unplug(l_HostPath);
        }
    }
}
