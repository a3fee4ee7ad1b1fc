/*
 * Wraps a Win32Device HID handle with report-level send and receive, each waiting at most 100 ms,
 * and tracks whether the device is open. SendReport puts the report ID byte in front of the data
 * and writes one buffer of the device's OutputLength. RecvReport reads one ID byte, looks up the
 * payload size registered for that ID through AddReportDescriptor, and then reads exactly that
 * many bytes. A report can be received only after a descriptor for its ID has been added. Sending
 * and receiving lock separate streams, so one send and one receive can run at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Hid;
using Hid.Win32;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUSBHIDDevice : Win32Device
    {
        protected int m_RecvTimeoutMs = 100;
        protected int m_SendTimeoutMs = 100;
        /// <summary>
        /// Cap for both timeouts: the setters lower larger values to it and pass smaller ones
        /// through unchanged.
        /// </summary>
        private const int m_TimeoutMsMax = 100;

        private DEVICE_CONNECTION_STATE m_ConnectionState = DEVICE_CONNECTION_STATE.CLOSED;
        public DEVICE_CONNECTION_STATE ConnectionState
        {
            get { return m_ConnectionState; }
        }

        public CUSBHIDDevice(string p_DevicePath)
            : base(p_DevicePath)
        {
        }

        public int RecvTimeoutMs
        {
            get
            {
                return m_RecvTimeoutMs;
            }
            set
            {
                // Example: setting 250 stores 100, while setting 50 stores 50.
                m_RecvTimeoutMs = Math.Min(value, m_TimeoutMsMax);
            }
        }

        public int SendTimeoutMs
        {
            get
            {
                return m_SendTimeoutMs;
            }
            set
            {
                m_SendTimeoutMs = Math.Min(value, m_TimeoutMsMax);
            }
        }

        public override void Open()
        {
            lock (this)
            {
                try
                {
                    base.Open();

                    m_ConnectionState = DEVICE_CONNECTION_STATE.OPEN;
                }
                catch (Exception ex)
                {
                    // Close sets the state to CLOSED and swallows its own errors, so the open
                    // failure is the exception that reaches the caller.
                    Close();
                    throw ex;
                }
            }
        }

        public override void Close()
        {
            lock (this)
            {
                try
                {
                    base.Close();
                }
                catch
                {
                    // catch everything
                }
                finally
                {
                    // In finally, so the state becomes CLOSED even when base.Close throws.
                    m_ConnectionState = DEVICE_CONNECTION_STATE.CLOSED;
                }
            }
        }

        public void SendReport(byte p_ReportID, byte[] p_ReportData)
        {
            SendReport(p_ReportID, p_ReportData, p_ReportData.Length);
        }

        public void SendReport(byte p_ReportID, byte[] p_ReportData, int p_ReportDataSize)
        {
            lock (WriteDataStream)
            {
                // The buffer is always OutputLength bytes long, with the ID at index 0, the data
                // from index 1 and zeros after it. Example: OutputLength 65 with 8 data bytes
                // leaves 56 trailing zeros. Array.Copy throws if p_ReportDataSize exceeds
                // OutputLength minus 1.
                byte[] writeBuffer = new byte[OutputLength];
                writeBuffer[0] = p_ReportID;
                Array.Copy(p_ReportData, 0, writeBuffer, 1, p_ReportDataSize);

                IAsyncResult writeResult = WriteDataStream.BeginWrite(writeBuffer, 0, writeBuffer.Length, null, this);
                // Waits at most SendTimeoutMs for the write and throws TimeoutException otherwise;
                // EndWrite is called only when the write has completed.
                if (writeResult.AsyncWaitHandle.WaitOne(SendTimeoutMs))
                {
                    WriteDataStream.EndWrite(writeResult);
                    // Flush the output stream in order to clear the output buffers for the next write
                    Flush(WriteDataStream);
                }
                else
                {
                    throw new TimeoutException();
                }
            }
        }

        public void RecvReport(out byte p_ReportID, out byte[] p_ReportData)
        {
            p_ReportID = 0;
            p_ReportData = null;

            // With no read stream the method returns ID 0 and null data instead of throwing.
            if (ReadDataStream == null)
            {
                return;
            }

            lock (ReadDataStream)
            {
                // Both reads below take their time limit from this one monitor, started with
                // RecvTimeoutMs.
                CTimeoutMonitor timeout = new CTimeoutMonitor();
                timeout.Start(RecvTimeoutMs);

                byte[] buffer = null;

                // read report ID byte
                ReadBytes(1, out buffer, timeout.GetTimeLeft());
                p_ReportID = buffer[0];

                // find report descriptor for report ID
                CUSBHIDReportDescriptor descriptor = GetReportDescriptor(p_ReportID);
                if (descriptor == null)
                {
                    // The ID byte has already been read at this point, but the payload is not
                    // read.
                    throw new IOException("HID report received with unknown ID: " + p_ReportID.ToString());
                }

                // read report data
                ReadBytes(descriptor.PayloadSizeBytes, out p_ReportData, timeout.GetTimeLeft());

                // Flush the input stream in order to clear the input buffers for the next read
                Flush(ReadDataStream);
            }
        }

        protected void ReadBytes(int p_NumBytes, out byte[] p_Buffer, int p_TimeoutMs)
        {
            // A limit of 0 fails at once, without starting a read.
            if (p_TimeoutMs == 0)
            {
                throw new TimeoutException();
            }

            p_Buffer = new byte[p_NumBytes];
            IAsyncResult readResult = ReadDataStream.BeginRead(p_Buffer, 0, p_Buffer.Length, null, this);
            if (!readResult.AsyncWaitHandle.WaitOne(p_TimeoutMs))
            {
                throw new TimeoutException();
            }
            // A completed read that returns fewer bytes than requested raises IOException; the
            // rest is not read again.
            if (ReadDataStream.EndRead(readResult) != p_NumBytes)
            {
                throw new IOException("HID report shorter than expected");
            }
        }

        Dictionary<int, CUSBHIDReportDescriptor> m_HIDReportDescriptors = new Dictionary<int, CUSBHIDReportDescriptor>();
        public void AddReportDescriptor(CUSBHIDReportDescriptor p_Descriptor)
        {
            lock (m_HIDReportDescriptors)
            {
                // Adding a descriptor for an ID that is already registered replaces the earlier
                // one, so the last one added wins.
                if (!m_HIDReportDescriptors.ContainsKey(p_Descriptor.ReportId))
                {
                    m_HIDReportDescriptors.Add(p_Descriptor.ReportId, p_Descriptor);
                }
                else
                {
                    m_HIDReportDescriptors[p_Descriptor.ReportId] = p_Descriptor;
                }
            }
        }

        protected CUSBHIDReportDescriptor GetReportDescriptor(int p_ReportId)
        {
            lock (m_HIDReportDescriptors)
            {
                // Returns null for an unregistered ID, and RecvReport turns that into an
                // IOException.
                if (m_HIDReportDescriptors.ContainsKey(p_ReportId))
                {
                    return m_HIDReportDescriptors[p_ReportId];
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
