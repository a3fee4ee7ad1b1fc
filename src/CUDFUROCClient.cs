/*
 * Client stub for the device's update interface, where each method sends one remote call and
 * returns its reply. Every call acquires the channel, selects the function, writes its arguments,
 * flushes, reads the reply and waits for execution to finish. The release sits in a finally block,
 * so an exception still frees the channel. GetConfiguration fills a CUDFUBootloaderConfig through
 * that class's Serialize method.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Each call holds the communication lock for the whole request and reply. Its UDFU_FUNCTION
    /// index selects the remote call, and argument order must match the device side.
    /// </summary>
    public class CUDFUROCClient : CROCClientObjectStub_v1, IUDFU
    {
        #region ROC Object Functions

        public void Create()
        {
            // Calls the base Create overload with these two strings.
            Create("UDFU","0.0.1");
        }

        public void Reboot()
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.REBOOT);
                // Reboot sends no arguments and reads no reply; it only waits for execution.
                WaitForExecution();
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public UDFU_RESULT StartImage(byte p_ID)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.START_IMAGE);
                IOutStream stream = m_ROCClient;
                stream.Put(p_ID);
                // Flush sends the buffered arguments. The one-byte reply is read before
                // WaitForExecution and then cast to UDFU_RESULT.
                m_ROCClient.Flush();
                byte result;
                ((IInStream)m_ROCClient).Get(out result);
                WaitForExecution();
                return (UDFU_RESULT)result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public void GetConfiguration(out CUDFUBootloaderConfig  p_Configuration)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.GET_CONFIGURATION);
                // No arguments are sent, so there is no Flush. The reply is parsed by
                // CUDFUBootloaderConfig.Serialize, whose version check throws
                // CSerializationException on a mismatch; the finally block still releases the
                // channel in that case.
                p_Configuration = new CUDFUBootloaderConfig();
                ((IInStream)m_ROCClient).Get(p_Configuration);
                WaitForExecution();
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public UDFU_RESULT Read(byte p_StorageID, uint p_Address, int p_Size, out CDynamicHeapBuffer p_Data)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.READ);
                IOutStream os = m_ROCClient;
                os.Put(p_StorageID);
                os.Put(p_Address);
                os.Put(p_Size);
                m_ROCClient.Flush();
                // The result byte comes before the data, and the data buffer is read whatever the
                // result says, so both are always consumed from the stream.
                byte result;
                ((IInStream)m_ROCClient).Get(out result);
                p_Data = new CDynamicHeapBuffer();
                ((IInStream)m_ROCClient).Get(p_Data);
                WaitForExecution();
                return (UDFU_RESULT)result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public UDFU_RESULT Write(byte p_StorageID, uint p_Address, int p_Size, CDynamicHeapBuffer p_Data)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.WRITE);
                IOutStream os = m_ROCClient;
                os.Put(p_StorageID);
                os.Put(p_Address);
                os.Put(p_Size);
                // The payload follows the storage ID, address and size, the same leading argument
                // order that Read uses.
                os.Put(p_Data);
                m_ROCClient.Flush();
                byte result;
                ((IInStream)m_ROCClient).Get(out result);
                WaitForExecution();           
                return (UDFU_RESULT)result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public UDFU_RESULT Flush(byte p_StorageID)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.FLUSH);
                IOutStream os = m_ROCClient;
                os.Put(p_StorageID);
                m_ROCClient.Flush();
                byte result;
                ((IInStream)m_ROCClient).Get(out result);
                WaitForExecution();
                return (UDFU_RESULT)result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        public bool Verify(byte p_StorageID, uint p_Address, int p_Size, uint p_CRC32)
        {
            AcquireCommunication();
            try
            {
                SelectInterfaceFunction((ushort)UDFU_FUNCTION.VERIFY);
                IOutStream os = m_ROCClient;
                os.Put(p_StorageID);
                os.Put(p_Address);
                os.Put(p_Size);
                os.Put(p_CRC32);
                m_ROCClient.Flush();
                // Unlike the other calls, the reply here is a bool rather than a UDFU_RESULT.
                bool result;
                ((IInStream)m_ROCClient).Get(out result);
                WaitForExecution();
                return result;
            }
            finally
            {
                ReleaseCommunication();
            }
        }

        #endregion
    }
}
