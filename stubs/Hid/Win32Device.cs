// Stand-in for the outside Win32 HID library's device (Hid.Win32.Win32Device). Each object is an
// endpoint of a report pipe that Usb.Win32.Win32Hid simulates: the host end for a listed path, the
// device end for a path that Win32Hid.Plug returned.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Usb.Win32;

namespace Hid.Win32
{
    public class Win32Device : IDisposable
    {
        private string m_DevicePath;
        private CHidInstance m_Instance;
        private int m_End;
        private int m_Opening;
        private ushort m_VendorID;
        private ushort m_ProductID;
        private CReportStream m_ReadDataStream;
        private CReportStream m_WriteDataStream;

        public Win32Device(string p_DevicePath)
        {
            m_DevicePath = p_DevicePath;
            m_ReadDataStream = new CReportStream(this, true);
            m_WriteDataStream = new CReportStream(this, false);
        }

        public string DevicePath
        {
            get { return m_DevicePath; }
        }

        public ushort VendorID
        {
            get { return m_VendorID; }
        }

        public ushort ProductID
        {
            get { return m_ProductID; }
        }

        /// <summary>
        /// Report ID plus 63 bytes.
        /// </summary>
        public int OutputLength
        {
            get { return 64; }
        }

        public Stream ReadDataStream
        {
            get { return m_ReadDataStream; }
        }

        public Stream WriteDataStream
        {
            get { return m_WriteDataStream; }
        }

        /// <summary>
        /// Takes the device instance plugged in now; throws IOException when there is none or
        /// this end of it is already open.
        /// </summary>
        public virtual void Open()
        {
            lock (this)
            {
                int l_End;
                CHidInstance l_Instance = Win32Hid.GetInstance(m_DevicePath, out l_End);
                if (m_Instance != null)
                {
                    throw new IOException("HID device already open");
                }
                m_Opening = l_Instance.Open(l_End);
                m_Instance = l_Instance;
                m_End = l_End;
                m_VendorID = l_Instance.VendorID;
                m_ProductID = l_Instance.ProductID;
                m_ReadDataStream.Flush();
            }
        }

        /// <summary>
        /// Releases the device; a read that is waiting ends with an IOException.
        /// </summary>
        public virtual void Close()
        {
            lock (this)
            {
                if (m_Instance != null)
                {
                    m_Instance.Close(m_End, m_Opening);
                    m_Instance = null;
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

        public void Flush(Stream p_Stream)
        {
            p_Stream.Flush();
        }

        private CHidInstance GetOpenInstance(out int p_End, out int p_Opening)
        {
            lock (this)
            {
                if (m_Instance == null)
                {
                    throw new IOException("HID device not open");
                }
                p_End = m_End;
                p_Opening = m_Opening;
                return m_Instance;
            }
        }

        /// <summary>
        /// One Write is one report to the other end. Read returns bytes of the current report, at
        /// most what is left of it, and Flush drops the rest of it.
        /// </summary>
        private class CReportStream : Stream
        {
            private Win32Device m_Device;
            private bool m_Input;
            private byte[] m_Report;
            private int m_ReportPos;

            public CReportStream(Win32Device p_Device, bool p_Input)
            {
                m_Device = p_Device;
                m_Input = p_Input;
            }

            public override bool CanRead { get { return m_Input; } }
            public override bool CanWrite { get { return !m_Input; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Flush()
            {
                m_Report = null;
            }

            public override int Read(byte[] p_Buffer, int p_Offset, int p_Count)
            {
                if (m_Report == null || m_ReportPos >= m_Report.Length)
                {
                    int l_End, l_Opening;
                    CHidInstance l_Instance = m_Device.GetOpenInstance(out l_End, out l_Opening);
                    m_Report = l_Instance.Read(l_End, l_Opening);
                    m_ReportPos = 0;
                }
                int l_Count = Math.Min(p_Count, m_Report.Length - m_ReportPos);
                Array.Copy(m_Report, m_ReportPos, p_Buffer, p_Offset, l_Count);
                m_ReportPos += l_Count;
                return l_Count;
            }

            public override void Write(byte[] p_Buffer, int p_Offset, int p_Count)
            {
                int l_End, l_Opening;
                CHidInstance l_Instance = m_Device.GetOpenInstance(out l_End, out l_Opening);
                byte[] l_Report = new byte[p_Count];
                Array.Copy(p_Buffer, p_Offset, l_Report, 0, p_Count);
                l_Instance.Write(l_End, l_Opening, l_Report);
            }

            /// <summary>
            /// Waits for a report on its own thread; no EndRead is needed before the next read.
            /// </summary>
            public override IAsyncResult BeginRead(byte[] p_Buffer, int p_Offset, int p_Count, AsyncCallback p_Callback, object p_State)
            {
                Task<int> l_Task = Task.Factory.StartNew(l_State => Read(p_Buffer, p_Offset, p_Count), p_State,
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (p_Callback != null)
                {
                    l_Task.ContinueWith(l_Done => p_Callback(l_Done));
                }
                return l_Task;
            }

            public override int EndRead(IAsyncResult p_AsyncResult)
            {
                return ((Task<int>)p_AsyncResult).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Writes at once; a failure is reported by EndWrite, as with overlapped I/O.
            /// </summary>
            public override IAsyncResult BeginWrite(byte[] p_Buffer, int p_Offset, int p_Count, AsyncCallback p_Callback, object p_State)
            {
                TaskCompletionSource<int> l_Result = new TaskCompletionSource<int>(p_State);
                try
                {
                    Write(p_Buffer, p_Offset, p_Count);
                    l_Result.SetResult(p_Count);
                }
                catch (Exception l_Exception)
                {
                    l_Result.SetException(l_Exception);
                }
                if (p_Callback != null)
                {
                    p_Callback(l_Result.Task);
                }
                return l_Result.Task;
            }

            public override void EndWrite(IAsyncResult p_AsyncResult)
            {
                ((Task<int>)p_AsyncResult).GetAwaiter().GetResult();
            }

            public override long Seek(long p_Offset, SeekOrigin p_Origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long p_Value)
            {
                throw new NotSupportedException();
            }
        }
    }
}
