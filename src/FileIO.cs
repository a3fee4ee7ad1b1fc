/*
 * Declares raw kernel32 entry points for overlapped transfers. Buffers, OVERLAPPED structures and
 * events pass as nint, so the caller allocates them, keeps them valid until the operation
 * completes and closes events with CloseHandle, while the device handle travels as SafeFileHandle.
 * Declarations with SetLastError = true keep the Win32 error for Marshal.GetLastWin32Error.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// The kernel32 calls that the Hid class uses for overlapped report transfers.
    /// </summary>
    internal static class FileIO
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint CreateEvent(nint lpEventAttributes, Boolean bManualReset, Boolean bInitialState, String lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CloseHandle(nint hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean SetEvent(nint hEvent);

        [DllImport("kernel32.dll")]
        internal static extern Int32 GetLastError();

        /// <summary>
        /// With an OVERLAPPED pointer, a false result with error 997 (ERROR_IO_PENDING) means the
        /// transfer has started; its byte count then comes from GetOverlappedResult.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean ReadFile(SafeFileHandle hFile, nint lpBuffer, Int32 nNumberOfBytesToRead, ref Int32 lpNumberOfBytesRead, nint lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean WriteFile(SafeFileHandle hFile, nint lpBuffer, Int32 nNumberOfBytesToWrite, ref Int32 lpNumberOfBytesWritten, nint lpOverlapped);

        /// <summary>
        /// With bWaitAll false it returns the index of the signaled handle, 258 (WAIT_TIMEOUT) on
        /// timeout and -1 on failure; a dwMilliseconds of 0xFFFFFFFF waits forever.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Int32 WaitForMultipleObjects(Int32 nCount, nint[] lpHandles, Boolean bWaitAll, UInt32 dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CancelIo(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean GetOverlappedResult(SafeFileHandle hFile, nint lpOverlapped, ref Int32 lpNumberOfBytesTransferred, Boolean bWait);
    }
}
