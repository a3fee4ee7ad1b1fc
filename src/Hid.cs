/*
 * Wraps the Windows HID and file APIs so the framework can query a device and move reports with
 * overlapped I/O. The outer class holds the hid.dll P/Invoke declarations and instance helpers
 * that read capabilities, turn a usage into a device kind, manage the driver's input buffer count
 * and check the OS version. Each of those helpers traces through CDebug, and on an exception it
 * logs through DisplayException and rethrows. The nested report classes perform one read or write
 * per call. Each starts the overlapped transfer and waits on an event pair: slot 0 is a cancel
 * event signalled by Close, and slot 1 is that call's completion event. The outcome is mapped to a
 * HID_RESULT, with a timeout leaving the caller's handle open while the other wait failures close
 * it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
    internal sealed class Hid
    {
        private nint m_CancelEvent = IntPtr.Zero;
        private const string MODULE_NAME = "Hid";

        /// <summary>
        /// Report-type selectors for the ReportType argument of HidP_GetValueCaps, with the same
        /// values as in hidpi.h.
        /// </summary>
        internal const short HidP_Input = 0;
        internal const short HidP_Output = 1;
        internal const short HidP_Feature = 2;

        /// <summary>
        /// Must match the native HIDP_CAPS layout field for field, including the 17-element
        /// Reserved block, or HidP_GetCaps writes values into the wrong members.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HIDP_CAPS
        {
            internal short Usage;
            internal short UsagePage;
            internal short InputReportByteLength;
            internal short OutputReportByteLength;
            internal short FeatureReportByteLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal short[] Reserved;

            internal short NumberLinkCollectionNodes;
            internal short NumberInputButtonCaps;
            internal short NumberInputValueCaps;
            internal short NumberInputDataIndices;
            internal short NumberOutputButtonCaps;
            internal short NumberOutputValueCaps;
            internal short NumberOutputDataIndices;
            internal short NumberFeatureButtonCaps;
            internal short NumberFeatureValueCaps;
            internal short NumberFeatureDataIndices;
        }

        /// <summary>
        /// The native call expects Size to hold the structure's byte length before
        /// HidD_GetAttributes runs; with Pack = 1, Marshal.SizeOf gives 4 + 2 + 2 + 2 = 10.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HIDD_ATTRIBUTES
        {
            internal Int32 Size;
            internal Int16 VendorID;
            internal Int16 ProductID;
            internal Int16 VersionNumber;
        }

        // from hidsdi.h

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_FlushQueue(SafeFileHandle HidDeviceObject);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_FreePreparsedData(nint PreparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetAttributes(SafeFileHandle HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);

        [DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern Boolean HidD_GetFeature(SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetInputReport(SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref Guid HidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetNumInputBuffers(SafeFileHandle HidDeviceObject, ref Int32 NumberBuffers);

        /// <summary>
        /// The preparsed data this returns has to be released with HidD_FreePreparsedData, which
        /// GetDeviceCapabilities does in its finally block.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetPreparsedData(SafeFileHandle HidDeviceObject, ref nint PreparsedData);

        [DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern Boolean HidD_SetFeature(SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_SetNumInputBuffers(SafeFileHandle HidDeviceObject, Int32 NumberBuffers);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_SetOutputReport(SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);

        // from hidpi.h

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Int32 HidP_GetCaps(nint PreparsedData, ref HIDP_CAPS Capabilities);

        /// <summary>
        /// ValueCaps is a raw byte array sized by the caller; ValueCapsLength goes in as the
        /// element capacity and comes back as the number of entries written.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Int32 HidP_GetValueCaps(Int32 ReportType, Byte[] ValueCaps, ref Int32 ValueCapsLength, nint PreparsedData);

        /// <summary>
        /// Holds default values until GetDeviceCapabilities lets HidP_GetCaps write into it.
        /// </summary>
        internal HIDP_CAPS Capabilities;
        internal HIDD_ATTRIBUTES DeviceAttributes;

        /// <summary>
        /// Discards the input reports the driver has queued for this handle and passes the native
        /// success flag straight back.
        /// </summary>
        internal Boolean FlushQueue(SafeFileHandle hidHandle)
        {
            CDebug.Enter();
            try
            {
                return HidD_FlushQueue(hidHandle);
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
        }

        /// <summary>
        /// Fetches the preparsed data, lets HidP_GetCaps fill the Capabilities field directly, then
        /// frees the preparsed block in finally whether or not a call threw, so no native memory
        /// outlives the method.
        /// </summary>
        internal HIDP_CAPS GetDeviceCapabilities(SafeFileHandle hidHandle)
        {
            nint l_PointerToPreparsedData = new nint();

            CDebug.Enter();
            try
            {
                HidD_GetPreparsedData(hidHandle, ref l_PointerToPreparsedData);
                FileIO.GetLastError();
                HidP_GetCaps(l_PointerToPreparsedData, ref Capabilities);
                FileIO.GetLastError();
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                if (l_PointerToPreparsedData != IntPtr.Zero)
                {
                    HidD_FreePreparsedData(l_PointerToPreparsedData);
                }

                CDebug.Leave();
            }

            // HIDP_CAPS is a struct, so the caller gets a copy while the field keeps the same
            // values.
            return Capabilities;
        }

        /// <summary>
        /// Combines the two fields as page times 256 plus usage and compares the decimal text with
        /// that of 0x102 and 0x106. For example, UsagePage 1 and Usage 2 give 258, which equals
        /// 0x102, so the result is "mouse". UsagePage 1 and Usage 6 give 262, equal to 0x106, so
        /// the result is "keyboard". Any other pair returns the empty string.
        /// </summary>
        internal String GetHidUsage(HIDP_CAPS MyCapabilities)
        {
            string retString = "";
            CDebug.Enter();
            try
            {
                String UsageString = (MyCapabilities.UsagePage * 256 + MyCapabilities.Usage).ToString();

                int n = System.Convert.ToInt32(0x102);
                if (UsageString == n.ToString())
                {
                    retString = "mouse";
                }
                int kbd = System.Convert.ToInt32(0x106);
                if (UsageString == kbd.ToString())
                {
                    retString = "keyboard";
                }
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
            
            return retString;
        }

        /// <summary>
        /// On systems that IsWindows98Gold flags, the driver is not asked and the count is reported
        /// as 2 with success; otherwise the native call fills numberOfInputBuffers and its flag is
        /// returned.
        /// </summary>
        internal Boolean GetNumberOfInputBuffers(SafeFileHandle hidDeviceObject, ref Int32 numberOfInputBuffers)
        {
            Boolean ret = false;
            CDebug.Enter();
            try
            {
                if (IsWindows98Gold() == false) {
				    ret = HidD_GetNumInputBuffers (hidDeviceObject, ref numberOfInputBuffers);
                }
			    else
			    {
				    numberOfInputBuffers = 2;
				    ret = true;
			    }
                return ret;
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
        }

        /// <summary>
        /// Returns true whenever the native call was made, whatever that call returned, and false
        /// only on systems IsWindows98Gold flags, where nothing is changed.
        /// </summary>
        internal Boolean SetNumberOfInputBuffers(SafeFileHandle hidDeviceObject,  Int32 numberBuffers)
        {
            CDebug.Enter();
            try
            {
                if (IsWindows98Gold() == false) {
                    HidD_SetNumInputBuffers(hidDeviceObject, numberBuffers);
				    return true;
                }
			    return false;
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
        }

        /// <summary>
        /// Uses Version ordering, where a component left unset counts lower than any set one:
        /// 5.1.2600 is above 5.1 and gives true, while 5.0.2195 gives false.
        /// </summary>
        internal Boolean IsWindowsXpOrLater()
        {
            CDebug.Enter();
            try
            {
                OperatingSystem os = System.Environment.OSVersion;
                Version threshold = new Version(5, 1);
                return (os.Version >= threshold);
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
        }

        /// <summary>
        /// True for any OS version below 4.10.2183, such as 4.10.1998; 4.10.2222 and every 5.x or
        /// later version give false.
        /// </summary>
        internal Boolean IsWindows98Gold()
        {
            CDebug.Enter();
            try
            {
                OperatingSystem os = System.Environment.OSVersion;
                Version threshold = new Version(4, 10, 2183);
                return (os.Version < threshold);
            }
            catch (Exception e)
            {
                DisplayException(MODULE_NAME, e);
                throw;
            }
            finally
            {
                CDebug.Leave();
            }
        }

        //
        //the report in class
        //

        internal abstract class ReportIn
        {
            /// <summary>
            /// Contract for one input-report read: the caller's array is filled in place and the
            /// outcome comes back as a HID_RESULT.
            /// </summary>
            internal abstract HID_RESULT Read(SafeFileHandle p_ReadHandle,  ref byte[] p_ReadBuffer, Int32 p_Timeout);
        }

        /// <summary>
        /// Reads input reports with overlapped ReadFile and a two-slot wait array. An instance runs
        /// one Read at a time, because every Read stores its own completion event in slot 1.
        /// </summary>
        internal class InputReportViaInterruptTransfer : ReportIn
        {
            /// <summary>
            /// Slot 0 is the long-lived cancel event and slot 1 the current call's completion
            /// event, so WaitForMultipleObjects returns 0 for cancel and 1 for completion.
            /// </summary>
            nint[] m_Events = new nint[2];

            //
            //Constructor
            //

            internal InputReportViaInterruptTransfer()
            {
                // Created manual-reset and unsignalled. Nothing in this class resets it, so once
                // Close signals it, every later wait on this instance ends at once with index 0.
                m_Events[0]= FileIO.CreateEvent(IntPtr.Zero, true, false, "");
            }

            //
            //Destructor
            //

            ~InputReportViaInterruptTransfer()
            {
                // Releases only the cancel event; each Read closes its own completion event in its
                // finally block.
                if (m_Events[0]!= IntPtr.Zero)
                {
                    FileIO.CloseHandle(m_Events[0]);
                }
            }

            //
            //Cancel interrupt transfer request
            //

            internal HID_RESULT Close()
            {
                // Signalling slot 0 wakes a pending Read with index 0, and that Read then cancels
                // its I/O and closes the read handle.
                if (FileIO.SetEvent(m_Events[0]))
                {
                    return HID_RESULT.HID_OK;
                }
                else
                {
                    return HID_RESULT.HID_ERR_GENERAL;
                }
            }

            //
            //Read input report
            //

            internal override HID_RESULT Read(SafeFileHandle p_ReadHandle, ref byte[] p_ReadBuffer, Int32 p_Timeout)
            {
                nint l_EventHandle = IntPtr.Zero;
                NativeOverlapped l_HidOverlapped = new NativeOverlapped();
                nint l_BufferPtr = IntPtr.Zero;
                nint l_PointerToDataBuffer = IntPtr.Zero;
                Int32 l_NumberOfBytesTransferred = 0;
                Int32 l_Result = 0;

                try
                {
                    // Auto-reset, unsignalled event owned by this call only; the OVERLAPPED points
                    // at it so the driver signals it when the read finishes.
                    l_EventHandle = FileIO.CreateEvent(IntPtr.Zero, false, false, "");
                    m_Events[1]= l_EventHandle;
                    l_HidOverlapped.OffsetLow = 0;
                    l_HidOverlapped.OffsetHigh= 0;
                    l_HidOverlapped.EventHandle = l_EventHandle;
                    
                    // Both the report buffer and the OVERLAPPED live in unmanaged memory, so
                    // neither moves while the driver holds their addresses. The request size is
                    // p_ReadBuffer.Length; a null array throws here and ends in the catch.
                    l_BufferPtr = Marshal.AllocHGlobal(p_ReadBuffer.Length);
                    l_PointerToDataBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(l_HidOverlapped));
                    Marshal.StructureToPtr(l_HidOverlapped, l_PointerToDataBuffer, false);
                    
                    //try to read the HID input report.
                    //if nothing in the buffer the ReadFile() will return immediatly but will not block.

                    Boolean l_ReadFileRet= FileIO.ReadFile(p_ReadHandle, l_BufferPtr, p_ReadBuffer.Length, ref l_NumberOfBytesTransferred, l_PointerToDataBuffer);
                    // 997 is ERROR_IO_PENDING; any other error means the read failed at once and no
                    // completion event will come.
                    if (l_ReadFileRet == false && Marshal.GetLastWin32Error() != 997)
                    {
                        // The IsInvalid and IsClosed checks keep an invalid or already closed
                        // handle from being closed again.
                        if (!(p_ReadHandle.IsInvalid) && !(p_ReadHandle.IsClosed))
                        {
                            p_ReadHandle.Close();
                        }
                        return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                    }
                    // A true return means the data was already there and the byte count is final,
                    // so the wait is skipped and the copy below runs at once.
                    if (l_ReadFileRet == false)
                    {
                        //if nothing in buffer
                        //ReadFile request is pending. Wait for input
                        l_Result = FileIO.WaitForMultipleObjects(2,m_Events,false, (UInt32)p_Timeout);
                        // The wait ends when either event fires, since waitAll is false, or when
                        // the timeout passes. p_Timeout is cast to UInt32, so -1 becomes
                        // 4294967295, the INFINITE value, and waits until data or cancel arrives,
                        // while 0 only polls.
                        switch (l_Result)
                        {
                            case 0x00000000:
                                //if interrupt transfer has canceled
                                FileIO.CancelIo(p_ReadHandle);
                                // Waits until the cancelled read has completed, before finally
                                // frees the memory the driver writes to.
                                FileIO.GetOverlappedResult(p_ReadHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                if (!(p_ReadHandle.IsInvalid) && !(p_ReadHandle.IsClosed))
                                {
                                    p_ReadHandle.Close();
                                }
                                return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;

                            // The non-blocking GetOverlappedResult fetches the byte count; a false
                            // result means the transfer ended in error, so the request is
                            // cancelled and the handle closed.
                            case 0x00000001:
                                //if input was available
                                if (FileIO.GetOverlappedResult(p_ReadHandle,l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, false) == false)
                                {
                                    FileIO.CancelIo(p_ReadHandle);
                                    if (!(p_ReadHandle.IsInvalid) && !(p_ReadHandle.IsClosed))
                                    {
                                        p_ReadHandle.Close();
                                    }
                                    return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                                }
                                break;
                
                            // 0x102 is WAIT_TIMEOUT. Unlike the other failures, the handle stays
                            // open so the caller can read again, and the blocking
                            // GetOverlappedResult waits out the cancellation before the buffers
                            // are freed.
                            case 0x00000102:
                                //if timeout occurred
                                FileIO.CancelIo(p_ReadHandle);
                                FileIO.GetOverlappedResult(p_ReadHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                return HID_RESULT.HID_ERR_CONNECTION_TIMEOUT;                               

                            // Covers every other wait result, such as WAIT_FAILED, and treats it
                            // like a lost connection.
                            default:
                                //In the case something went wrong the User should be informed about that something wrong happens.
                                FileIO.CancelIo(p_ReadHandle);
                                FileIO.GetOverlappedResult(p_ReadHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                if (!(p_ReadHandle.IsInvalid) && !(p_ReadHandle.IsClosed))
                                {
                                    p_ReadHandle.Close();
                                }
                                return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;                               
                        };
                    }
             
                    // Copies only the bytes transferred. If fewer arrive than the array holds, the
                    // rest of p_ReadBuffer keeps its old content, and the array is never replaced.
                    Marshal.Copy(l_BufferPtr, p_ReadBuffer, 0 , l_NumberOfBytesTransferred);
                    return HID_RESULT.HID_OK;
                }
                catch (Exception e)
                {
                    // Exceptions are logged and turned into a result instead of being rethrown as
                    // the outer helpers do, and the handle is left as it was.
                    DisplayException(MODULE_NAME, e);
                    return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                }
                finally
                {
                    // Runs on every path, freeing both unmanaged blocks and closing the per-read
                    // event; on the cancel and timeout paths the blocking GetOverlappedResult has
                    // already let the driver finish with them.
                    if (l_BufferPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(l_BufferPtr);
                    }
                    if (l_PointerToDataBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(l_PointerToDataBuffer);
                    }
                    FileIO.CloseHandle(l_EventHandle);
                    CDebug.Leave();
                }
            }
        }
//
//the report out class
//

        internal abstract class ReportOut
        {
            /// <summary>
            /// Contract for writing the whole array as one output report, with the outcome returned
            /// as a HID_RESULT.
            /// </summary>
            internal abstract HID_RESULT Write(SafeFileHandle p_WriteHandle, byte[] p_WriteBuffer, Int32 p_Timeout);
        }
        
        /// <summary>
        /// Counterpart of the read class for output reports, with the same cancel slot 0 and
        /// per-call completion slot 1, so an instance runs one Write at a time.
        /// </summary>
        internal class OutputReportViaInterruptTransfer : ReportOut
        {

            nint[] m_Events = new nint[2];

            //
            //Constructor
            //

            internal OutputReportViaInterruptTransfer()
            {
                CDebug.Enter();
                try
                {
                    // Manual-reset and unsignalled; nothing here resets it after Close, so any
                    // later write on this instance that has to wait ends at once through case 0.
                    m_Events[0]= FileIO.CreateEvent(IntPtr.Zero, true, false, "");
                }
                finally
                {
                    CDebug.Leave();
                }
            }

            //
            //Destructor
            //

            ~OutputReportViaInterruptTransfer()
            {
                CDebug.Enter();
                try
                {
                    if (m_Events[0] != IntPtr.Zero)
                    {
                        FileIO.CloseHandle(m_Events[0]);
                    }
                }
                finally
                {
                    CDebug.Leave();
                }
            }

            //
            //Cancel all interrupt transfer request
            //

            internal HID_RESULT Close()
            {
                CDebug.Enter();
                try
                {
                    // Signals slot 0 to abort a pending Write, and returns HID_ERR_GENERAL when
                    // SetEvent fails.
                    if (FileIO.SetEvent(m_Events[0]))
                    {
                        return HID_RESULT.HID_OK;
                    }
                    else
                    {
                        return HID_RESULT.HID_ERR_GENERAL;
                    }
                }
                finally
                {
                    CDebug.Leave();
                }
            }

            //
            //Write output report
            //

            internal override HID_RESULT Write(SafeFileHandle p_WriteHandle, byte[] p_WriteBuffer, Int32 p_Timeout) 
            {
                // Copies the report into unmanaged memory, starts an overlapped WriteFile and maps
                // the outcome. Immediate completion or a confirmed completion gives HID_OK, a
                // timeout gives HID_ERR_CONNECTION_TIMEOUT with the handle open, and the other
                // failures close the handle and give HID_ERR_CONNECTION_INTERRUPTED.
                CDebug.Enter();
                nint l_EventHandle = IntPtr.Zero;
                NativeOverlapped l_HidOverlapped = new NativeOverlapped();
                nint l_BufferPtr = IntPtr.Zero;
                nint l_PointerToDataBuffer = IntPtr.Zero;
                Int32 l_NumberOfBytesTransferred = 0;

                try
                {
                    l_EventHandle = FileIO.CreateEvent(IntPtr.Zero, false, false, "");
                    m_Events[1]= l_EventHandle;
                    l_HidOverlapped.OffsetLow = 0;
                    l_HidOverlapped.OffsetHigh= 0;
                    l_HidOverlapped.EventHandle = l_EventHandle;
                    
                    // The driver reads the report from this unmanaged buffer, which stays in place
                    // while the write is pending.
                    l_BufferPtr = Marshal.AllocHGlobal(p_WriteBuffer.Length);
                    Marshal.Copy(p_WriteBuffer, 0, l_BufferPtr, p_WriteBuffer.Length);
                    l_PointerToDataBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(l_HidOverlapped));
                    Marshal.StructureToPtr(l_HidOverlapped, l_PointerToDataBuffer, false);
                    l_NumberOfBytesTransferred = 0;
                  
                    //try to write the HID output report, WriteFile is an asynchrone call. result will be reported in the overlapped parameter.

                    Boolean l_WriteFileRet = FileIO.WriteFile(p_WriteHandle, l_BufferPtr, p_WriteBuffer.Length, ref l_NumberOfBytesTransferred, l_PointerToDataBuffer);
                    // Error 1167 is tested ahead of the pending check and closes the handle with
                    // no wait at all.
                    if (FileIO.GetLastError() == 1167) {
                        //if device not connected
                        p_WriteHandle.Close();
                        //close immediately since the timeout waiting for an error is too long.
                        return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                    }
                    else if (l_WriteFileRet == false) {
                        //if write is pending
                        //WriteFile request is pending. Wait for completion
                        Int32 l_Result = FileIO.WaitForMultipleObjects(2,m_Events, false, (UInt32)p_Timeout);
                        switch (l_Result) {
                            
                            // Cancel, drain and close happen only while the handle is still
                            // usable; the result is the same either way.
                            case 0x00000000:
                                //if interrupt transfer has closed
                                if (!p_WriteHandle.IsClosed && !p_WriteHandle.IsInvalid) {
                                    FileIO.CancelIo(p_WriteHandle);
                                    // Waits until the cancelled write has completed, before finally
                                    // frees the memory the driver reads from.
                                    FileIO.GetOverlappedResult(p_WriteHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                    p_WriteHandle.Close();
                                }
                                return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;

                            // A false result after the completion event means the write failed, so
                            // the request is cancelled and the handle closed.
                            case 0x00000001:
                            //if write has completed
                                if (FileIO.GetOverlappedResult(p_WriteHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, false) == false) {
                                    if (!p_WriteHandle.IsClosed && !p_WriteHandle.IsInvalid) {
                                        FileIO.CancelIo(p_WriteHandle);
                                        p_WriteHandle.Close();
                                    }
                                    return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                                }
                                return HID_RESULT.HID_OK;

                            // Both branches return a timeout; only the cancel-and-drain step
                            // depends on the handle still being open.
                            case 0x00000102:
                                //if timeout occurred
                                if (!p_WriteHandle.IsClosed && !p_WriteHandle.IsInvalid) {
                                    FileIO.CancelIo(p_WriteHandle);
                                    FileIO.GetOverlappedResult(p_WriteHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                    return HID_RESULT.HID_ERR_CONNECTION_TIMEOUT;
                                }
                                else {
                                    return HID_RESULT.HID_ERR_CONNECTION_TIMEOUT;
                                }                      

                            default:
                                //In the case something went wrong the User should be informed about that something wrong happens.
                                if (!p_WriteHandle.IsClosed && !p_WriteHandle.IsInvalid) {
                                    FileIO.CancelIo(p_WriteHandle);
                                    FileIO.GetOverlappedResult(p_WriteHandle, l_PointerToDataBuffer, ref l_NumberOfBytesTransferred, true);
                                    p_WriteHandle.Close();
                                }
                                return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;                               
                        };
                    }
                    
                    // Reached when WriteFile completed at once and no wait was needed.
                    return HID_RESULT.HID_OK;                            
                }
                catch (Exception e)
                {
                    // As in Read, exceptions become HID_ERR_CONNECTION_INTERRUPTED; a null
                    // p_WriteBuffer also ends here, after throwing at its Length.
                    DisplayException(MODULE_NAME, e);
                    return HID_RESULT.HID_ERR_CONNECTION_INTERRUPTED;
                }
                finally
                {
                    if (l_BufferPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(l_BufferPtr);
                    }
                    if (l_PointerToDataBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(l_PointerToDataBuffer);
                    }
                    // The per-write event is closed on every path.
                    if (l_EventHandle != IntPtr.Zero)
                    {
                        FileIO.CloseHandle(l_EventHandle);
                    }
                    CDebug.Leave();
                }
            }
        }

        /// <summary>
        /// Writes the message, module name and throwing method's name to CDebug as one
        /// CRLF-separated text. It is static so the nested report classes, which have no outer
        /// instance, can call it.
        /// </summary>
        internal static void DisplayException(String moduleName, Exception e)
        {
            CDebug.Out("Exception: " + e.Message + "\r\n" + "Module: " + moduleName + "\r\n" + "Method: " + e.TargetSite.Name);
        }
    }
}
