/*
 * Opens the location driver's device and sends it I/O control requests through kernel32, and
 * builds the control codes. CreateFile returns a SafeFileHandle whose IsInvalid is true on
 * failure; the error is then available from Marshal.GetLastWin32Error because SetLastError is set.
 * The DeviceIoControl overloads differ only in whether each buffer is a managed array or a
 * pointer. The generic overload copies a structure into unmanaged memory for a single call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// Device I/O for the location driver: control codes and kernel32 CreateFileW / DeviceIoControl.
    /// </summary>
    internal static class NativeDeviceIo
    {
        /// <summary>
        /// This value fills the two low bits of a control code.
        /// </summary>
        internal enum Method : uint
        {
            METHOD_BUFFERED = 0
        }

        internal enum Access : uint
        {
            /// <summary>
            /// 3 is read access (1) combined with write access (2), stored in bits 14 and 15.
            /// </summary>
            FILE_READ_WRITE_ACCESS = 3
        }

        /// <summary>
        /// Builds a Windows I/O control code (CTL_CODE).
        /// </summary>
        internal static uint CtlCode(uint deviceType, uint function, Method method, Access access)
        {
            // Device type goes in bits 16–31, access in 14–15, function in 2–13 and method in 0–1,
            // so function must be below 0x1000. For example, CtlCode(0x22, 0x800, METHOD_BUFFERED,
            // FILE_READ_WRITE_ACCESS) = 0x220000 | 0xC000 | 0x2000 | 0 = 0x22E000.
            return (deviceType << 16) | ((uint)access << 14) | (function << 2) | (uint)method;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile([MarshalAs(UnmanagedType.LPWStr)] string filename, [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess, [MarshalAs(UnmanagedType.U4)] FileShare fileshare, IntPtr securityattributes, [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes flags, IntPtr template);

        /// <summary>
        /// Pass IntPtr.Zero and size 0 when no output is expected.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);

        /// <summary>
        /// Byte arrays are blittable, so they are pinned for the call and the driver writes
        /// straight into outBuffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize, byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);

        /// <summary>
        /// Sends a structure as the input buffer, marshalled to its unmanaged layout.
        /// </summary>
        internal static bool DeviceIoControl<T>(SafeFileHandle device, uint ioControlCode, T inStruct, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped) where T : struct
        {
            // inBufferSize must be at least Marshal.SizeOf(T), or StructureToPtr writes past the
            // allocation.
            IntPtr inBuffer = Marshal.AllocHGlobal((int)inBufferSize);
            try
            {
                // false because the newly allocated memory holds no earlier structure that would
                // need freeing.
                Marshal.StructureToPtr(inStruct, inBuffer, false);
                // inBuffer is an IntPtr, so this resolves to the pointer overload rather than
                // calling itself.
                return DeviceIoControl(device, ioControlCode, inBuffer, inBufferSize, outBuffer, outBufferSize, ref bytesReturned, overlapped);
            }
            finally
            {
                // The memory lives only for this call, and it is freed even when marshalling
                // throws.
                Marshal.FreeHGlobal(inBuffer);
            }
        }
    }
}
