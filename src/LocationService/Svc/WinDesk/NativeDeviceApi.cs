/*
 * Declares setupapi.dll bindings for listing the devices of a class, reading each device's
 * hardware ID and changing a device's state through its class installer. The usual order is
 * GetClassDevices to obtain a device information set, EnumDeviceInfo from index 0 upward,
 * GetDeviceRegistryProperty per device, SetClassInstallParams followed by CallClassInstaller to
 * apply a change, and finally DestroyDeviceInfoList to free the set. The structures use sequential
 * layout to match the SP_ types named on them.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// setupapi.dll device enumeration and state change.
    /// </summary>
    internal static class NativeDeviceApi
    {
        /// <summary>
        /// INVALID_HANDLE_VALUE, which SetupDiGetClassDevs returns on failure; a failed call does
        /// not return IntPtr.Zero.
        /// </summary>
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// The values match the DIGCF_ constants of the same names and may be combined.
        /// </summary>
        [Flags]
        public enum DeviceClassFlags : uint
        {
            AllClasses = 0x4,
            DeviceInterface = 0x10
        }

        public enum DevicePropertyKind : uint
        {
            /// <summary>
            /// SPDRP_HARDWAREID comes back as REG_MULTI_SZ: UTF-16 strings, each NUL-terminated,
            /// with an empty string at the end.
            /// </summary>
            HardwareId = 1
        }

        /// <summary>
        /// SP_DEVINFO_DATA
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfoData
        {
            /// <summary>
            /// Callers must set this to Marshal.SizeOf of the struct before a call, or the call
            /// fails; because of the IntPtr field it is 28 bytes in a 32-bit process and 32 in a
            /// 64-bit one.
            /// </summary>
            public int Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// SP_CLASSINSTALL_HEADER
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfoHeader
        {
            /// <summary>
            /// This holds the size of the header alone, not of the structure that contains it.
            /// </summary>
            public int Size;
            public uint InstallFunction;
        }

        /// <summary>
        /// SP_PROPCHANGE_PARAMS
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PropertyChangeData
        {
            /// <summary>
            /// The header must come first so the layout matches SP_PROPCHANGE_PARAMS.
            /// </summary>
            public DeviceInfoHeader Header;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        /// <summary>
        /// The returned set must be released with DestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetClassDevices(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, DeviceClassFlags flags);

        /// <summary>
        /// Returns false once memberIndex is past the last device, which ends the enumeration loop.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
        public static extern bool EnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref DeviceInfoData deviceInfoData);

        /// <summary>
        /// Call it first with a null buffer and size 0 to learn requiredSize, then again with a
        /// buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, DevicePropertyKind property, out int propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiSetClassInstallParamsW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetClassInstallParams(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref DeviceInfoHeader classInstallParams, uint classInstallParamsSize);

        /// <summary>
        /// Runs the installer for installFunction, using the parameters that SetClassInstallParams
        /// stored.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiCallClassInstaller", SetLastError = true)]
        public static extern bool CallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        public static extern bool DestroyDeviceInfoList(IntPtr deviceInfoSet);
    }
}
