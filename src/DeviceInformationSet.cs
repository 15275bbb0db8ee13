using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbDriverTool
{
    // A set of devices and their drivers, through Windows' SetupAPI.
    public class DeviceInformationSet : IDisposable
    {
        IntPtr _handle;

        const int SPDRP_DEVICEDESC = 0x00;
        const int SPDRP_HARDWAREID = 0x01;
        const int SPDRP_FRIENDLYNAME = 0x0C;
        const int SPDIT_COMPATDRIVER = 2;

        public enum OemSourceMediaType
        {
            SPOST_PATH = 1,
        }

        public enum OemCopyStyle
        {
            Default = 0,
        }

        public enum SetupUOInfFlags
        {
            SUOI_FORCEDELETE = 1,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SP_DRVINFO_DATA
        {
            public int cbSize;
            public int DriverType;
            public IntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string MfgName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProviderName;
            public long DriverDate;
            public long DriverVersion;
        }

        public class DeviceInfo
        {
            public SP_DEVINFO_DATA Data;
            public string DeviceID;
            public string HardwareID;
            public string UserFriendlyName;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr ClassGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiOpenDeviceInfo(IntPtr DeviceInfoSet, string DeviceInstanceId, IntPtr hwndParent, int OpenFlags, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int Property, out int PropertyRegDataType, StringBuilder PropertyBuffer, int PropertyBufferSize, out int RequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiBuildDriverInfoList(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int DriverType);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiEnumDriverInfo(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int DriverType, int MemberIndex, ref SP_DRVINFO_DATA DriverInfoData);

        [DllImport("newdev.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool DiInstallDevice(IntPtr hwndParent, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref SP_DRVINFO_DATA DriverInfoData, int Flags, out bool NeedReboot);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation, OemSourceMediaType OEMSourceMediaType, OemCopyStyle CopyStyle, StringBuilder DestinationInfFileName, int DestinationInfFileNameSize, IntPtr RequiredSize, string DestinationInfFileNameComponent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupUninstallOEMInf(string InfFileName, SetupUOInfFlags Flags, IntPtr Reserved);

        public DeviceInformationSet()
        {
            _handle = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        }

        public void Dispose()
        {
            SetupDiDestroyDeviceInfoList(_handle);
        }

        public DeviceInfo TryLookupDeviceById(string id)
        {
            var device = new DeviceInfo { DeviceID = id };
            device.Data.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            if (!SetupDiOpenDeviceInfo(_handle, id, IntPtr.Zero, 0, ref device.Data))
                return null;

            // The buffer ends at the first null, so it holds the first hardware ID.
            device.HardwareID = GetDeviceProperty(device, SPDRP_HARDWAREID);
            device.UserFriendlyName = GetDeviceProperty(device, SPDRP_FRIENDLYNAME) ?? GetDeviceProperty(device, SPDRP_DEVICEDESC);
            return device;
        }

        string GetDeviceProperty(DeviceInfo device, int property)
        {
            int type, size;
            var buffer = new StringBuilder(1024);
            if (!SetupDiGetDeviceRegistryProperty(_handle, ref device.Data, property, out type, buffer, buffer.Capacity, out size))
                return null;
            return buffer.ToString();
        }

        public IEnumerable<SP_DRVINFO_DATA> GetCompatibleDrivers(DeviceInfo device)
        {
            SetupDiBuildDriverInfoList(_handle, ref device.Data, SPDIT_COMPATDRIVER);
            var driver = new SP_DRVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DRVINFO_DATA)) };
            for (int i = 0; SetupDiEnumDriverInfo(_handle, ref device.Data, SPDIT_COMPATDRIVER, i, ref driver); i++)
                yield return driver;
        }

        public void InstallSpecificDriverForDevice(DeviceInfo device, SP_DRVINFO_DATA driver, IntPtr parentWindow)
        {
            bool needReboot;
            if (!DiInstallDevice(parentWindow, _handle, ref device.Data, ref driver, 0, out needReboot))
                throw new LastWin32ErrorException("Cannot install the driver for the device.");
        }
    }
}
