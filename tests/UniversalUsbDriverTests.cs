using Microsoft.Win32;
using Org.BouncyCastle.Cms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace UsbDriverTool.Tests
{
    // One class, as the tests share the registry and WINDIR
    public class UniversalUsbDriverTests
    {
        const string DeviceId = @"USB\VID_1209&PID_0001\5&2C7F1A3&0&1";

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        // A Windows folder with one device plugged in
        static string NewWindows()
        {
            string windows = NewFolder();
            File.WriteAllText(Path.Combine(windows, "devices.txt"), DeviceId + "\tUSB\\VID_1209&PID_0001\tUSB Serial Device\tDemo Serial (COM3)\n");
            Environment.SetEnvironmentVariable("WINDIR", windows);
            return windows;
        }

        static DeviceRecord PluggedInDevice()
        {
            return new DeviceRecord { Device = new DeviceInformationSet().TryLookupDeviceById(DeviceId) };
        }

        [Fact]
        public void LoadReadsEveryDriverOfTheFolder()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "driver.xml"), "<ArrayOfUniversalUsbDriver><UniversalUsbDriver /><UniversalUsbDriver><UniversalDriverName>B</UniversalDriverName><FixedDriver><ManufacturerName>Maker</ManufacturerName></FixedDriver></UniversalUsbDriver></ArrayOfUniversalUsbDriver>");
            var drivers = new List<UniversalUsbDriver>();
            UniversalUsbDriver.Load(folder, drivers);
            Assert.Equal(2, drivers.Count);
            Assert.Equal("B", drivers[1].UniversalDriverName);
            Assert.Equal(folder, drivers[1].SourceDirectory);
            Assert.Equal("Maker", drivers[1].FixedDriver.ManufacturerName);
        }

        [Fact]
        public void LoadFromDriversSubdirectoryFindsTheShippedDriver()
        {
            var drivers = new List<UniversalUsbDriver>();
            UniversalUsbDriver.LoadFromDriversSubdirectory(drivers);
            Assert.Equal("WinUSB", drivers.Single().UniversalDriverName);
        }

        [Fact]
        public void OnlyAnIntegerZeroTurnsSigningOff()
        {
            UniversalUsbDriver.SignDriversUsingTemporaryCertificate = false;
            Assert.False(UniversalUsbDriver.SignDriversUsingTemporaryCertificate);
            UniversalUsbDriver.SignDriversUsingTemporaryCertificate = true;
            Assert.True(UniversalUsbDriver.SignDriversUsingTemporaryCertificate);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\UsbDriverTool").SetValue("SignGeneratedDrivers", "0");
            Assert.True(UniversalUsbDriver.SignDriversUsingTemporaryCertificate);
        }

        [Fact]
        public void DoInstallForDeviceInstallsTheShippedDriver()
        {
            string windows = NewWindows();
            var drivers = new List<UniversalUsbDriver>();
            UniversalUsbDriver.LoadFromDriversSubdirectory(drivers);
            drivers.Single().DoInstallForDevice(PluggedInDevice());
            Assert.Equal(DeviceId + "\toem0.inf\tWinUSB (Powered by UsbDriverTool)", File.ReadAllText(Path.Combine(windows, @"inf/setupapi.dev.log")).Trim());
        }

        [Fact]
        public void PrepareAndCopyDriverToDriverCacheExpandsSignsAndRegistersTheTemplate()
        {
            string windows = NewWindows();
            string template = NewFolder();
            File.WriteAllText(Path.Combine(template, "t.inf"), "CatalogFile = t.cat\n$$HARDWARE_ID$$ $$DEVICE_GUID$$ $$TODAY_DATE$$ $$DEVICE_NAME$$ $$PROVIDER_NAME$$");
            File.WriteAllText(Path.Combine(template, "other.inf"), "");
            File.WriteAllText(Path.Combine(template, "other.txt"), "text");
            Directory.CreateDirectory(Path.Combine(template, "sub"));
            UniversalUsbDriver.SignDriversUsingTemporaryCertificate = true;
            var driver = new UniversalUsbDriver { SourceDirectory = template, UniversalDriverName = "Demo", PrimaryInfFile = "t.inf", UniqueDriverId = "ID" };

            string package = driver.PrepareAndCopyDriverToDriverCache(@"USB\VID_1209&PID_0001", "Demo Serial (COM3)", IntPtr.Zero);

            string inf = File.ReadAllText(Path.Combine(package, "t.inf"));
            Assert.StartsWith("; com.dravidor.UsbDriverTool Universal Driver ID: ID", inf);
            Assert.DoesNotContain("$$", inf);
            Assert.Contains("Demo Serial (Demo) Demo (Powered by UsbDriverTool)", inf);
            Assert.False(File.Exists(Path.Combine(package, "other.inf")));
            Assert.Equal("text", File.ReadAllText(Path.Combine(package, "other.txt")));
            Assert.True(Directory.Exists(Path.Combine(package, "sub")));
            var catalog = new CmsSignedData(File.ReadAllBytes(Path.Combine(package, "t.cat")));
            var signer = catalog.GetSignerInfos().GetSigners().Single();
            var certificate = catalog.GetCertificates().EnumerateMatches(signer.SignerID).Single();
            Assert.Equal("CN=UsbDriverToolTemporaryCertificate", certificate.SubjectDN.ToString());
            Assert.True(signer.Verify(certificate));
            var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            root.Open(OpenFlags.ReadOnly);
            Assert.Contains(root.Certificates.Cast<X509Certificate2>(), c => c.RawData.SequenceEqual(certificate.GetEncoded()));
            Assert.Equal(inf, File.ReadAllText(Path.Combine(windows, "inf/oem0.inf")));
        }

        [Fact]
        public void DoInstallForDeviceInstallsAFixedDriverFromItsOwnFolder()
        {
            string windows = NewWindows();
            string folder = NewFolder();
            string inf = "[Version]\nProvider=Maker\n[Manufacturer]\nMaker=M\n[M]\nDemo=I,USB\\VID_1209&PID_0001";
            File.WriteAllText(Path.Combine(folder, "fixed.inf"), inf);
            var driver = new UniversalUsbDriver { SourceDirectory = folder, PrimaryInfFile = "fixed.inf", FixedDriver = new FixedDriverInfo { ManufacturerName = "Maker" } };

            driver.DoInstallForDevice(PluggedInDevice());

            Assert.Equal(inf, File.ReadAllText(Path.Combine(windows, "inf/oem0.inf")));
            Assert.Equal(DeviceId + "\toem0.inf\tMaker", File.ReadAllText(Path.Combine(windows, "inf/setupapi.dev.log")).Trim());
        }

        [Fact]
        public void DoInstallForDeviceThrowsForADeviceNotPluggedIn()
        {
            NewWindows();
            var device = new DeviceRecord { Device = new DeviceInformationSet.DeviceInfo { DeviceID = @"USB\VID_1209&PID_0009\1" } };
            var e = Assert.Throws<Exception>(() => new UniversalUsbDriver().DoInstallForDevice(device));
            Assert.StartsWith("Cannot find", e.Message);
        }
    }
}
