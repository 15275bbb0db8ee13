using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace UsbDriverTool
{
    public class UniversalUsbDriver
    {
        [XmlIgnore]
        public string SourceDirectory;
        public string UniversalDriverName;
        public string PrimaryInfFile;
        public string UniqueDriverId;
        public FixedDriverInfo FixedDriver;

        public const string UniversalDriverSuffix = "(Powered by UsbDriverTool)";
        public const string TemporaryCertificateSubject = "UsbDriverToolTemporaryCertificate";

        const string UniversalDriverIdPrefix = "; com.dravidor.UsbDriverTool Universal Driver ID: ";

        public static void Load(string directory, List<UniversalUsbDriver> allDrivers)
        {
            var xs = new XmlSerializer(typeof(UniversalUsbDriver[]));
            // Opening with FileShare.ReadWrite lets the file be read even while another process
            // has it open for writing.
            using (var fs = File.Open(Path.Combine(directory, "driver.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var drivers = (UniversalUsbDriver[])xs.Deserialize(fs);
                foreach (var d in drivers)
                {
                    // SourceDirectory is not stored in driver.xml, so it is set here to the folder
                    // the file was loaded from.
                    d.SourceDirectory = directory;
                    allDrivers.Add(d);
                }
            }
        }

        [XmlIgnore]
        public static bool SignDriversUsingTemporaryCertificate
        {
            get
            {
                //Signing is enabled unless it has been explicitly disabled in the registry
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\UsbDriverTool"))
                {
                    if (key != null)
                    {
                        object flag = key.GetValue("SignGeneratedDrivers");
                        // Only an integer 0 disables signing. A missing key, a missing value or any
                        // other value leaves signing enabled.
                        if (flag is int && ((int)flag) == 0)
                            return false;
                    }
                }
                return true;
            }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\UsbDriverTool"))
                {
                    // Writing to this key makes the setting persist for the current Windows user.
                    key.SetValue("SignGeneratedDrivers", value ? 1 : 0);
                }
            }
        }

        [XmlIgnore]
        public string ManufacturerName
        {
            get { return UniversalDriverName + " " + UniversalDriverSuffix; }
        }

        public string PrepareAndCopyDriverToDriverCache(string windowsHardwareId, string userFriendlyDeviceName, IntPtr parentWindowHandle)
        {
            string tempDirectory = null;

            if (string.IsNullOrEmpty(userFriendlyDeviceName))
                userFriendlyDeviceName = "USB device";

            int k;

            // This picks the first unused folder, from UsbDriverTool_0000 to UsbDriverTool_9999.
            // If all 10000 exist, the loop ends and the last name is reused.
            for (k = 0; k < 10000; k++)
            {
                tempDirectory = Path.Combine(Path.GetTempPath(), string.Format("UsbDriverTool_{0:d4}", k));
                if (!Directory.Exists(tempDirectory))
                    break;
            }

            Directory.CreateDirectory(tempDirectory);

            var replacementDictionary = new Dictionary<string, string>();
            replacementDictionary["$$HARDWARE_ID$$"] = windowsHardwareId;
            replacementDictionary["$$DEVICE_GUID$$"] = "{" + Guid.NewGuid().ToString() + "}";
            var today = DateTime.Today;
            // The date is built as month/day/year with zero padding, for example 03/07/2024,
            // regardless of the current culture.
            replacementDictionary["$$TODAY_DATE$$"] = string.Format("{0:d2}/{1:d2}/{2:d4}", today.Month, today.Day, today.Year);

            string name = userFriendlyDeviceName;
            // The search starts at index 1 so a name that begins with "(" is kept whole. For "Foo
            // Device (COM3)" the result is "Foo Device".
            int bracketIndex = name.IndexOf('(', 1);
            if (bracketIndex != -1)
                name = name.Substring(0, bracketIndex).TrimEnd();

            replacementDictionary["$$DEVICE_NAME$$"] = name + " (" + UniversalDriverName + ")";
            replacementDictionary["$$PROVIDER_NAME$$"] = ManufacturerName;
            CopyDirectoryRecursiveAndExpandInfFiles(SourceDirectory, tempDirectory, replacementDictionary);

            // Signing failure is only reported to the user; the unsigned package is still
            // registered below.
            if (SignDriversUsingTemporaryCertificate && !string.IsNullOrEmpty(PrimaryInfFile))
            {
                try
                {
                    // The catalog is generated for the expanded INF in the temporary folder, so it
                    // covers the filled-in contents.
                    var catPath = CatalogFile.GenerateCatalogFileForInfFile(Path.Combine(tempDirectory, PrimaryInfFile), windowsHardwareId);
                    CertificateHelper.InstallTemporaryCertificateAndSignFile(catPath, TemporaryCertificateSubject);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Failed signing the driver", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The temporary folder is given as the source path so that Windows copies the package
            // files from there.
            if (!DeviceInformationSet.SetupCopyOEMInf(Path.Combine(tempDirectory, PrimaryInfFile), tempDirectory, DeviceInformationSet.OemSourceMediaType.SPOST_PATH, DeviceInformationSet.OemCopyStyle.Default, null, 0, IntPtr.Zero, null))
                throw new LastWin32ErrorException("Cannot update driver for the device.");

            return tempDirectory;
        }

        protected void CopyDirectoryRecursiveAndExpandInfFiles(string sourceDirectory, string destinationDirectory, Dictionary<string, string> variableDictionary)
        {
            sourceDirectory = sourceDirectory.TrimEnd('/', '\\');
            destinationDirectory = destinationDirectory.TrimEnd('/', '\\');

            foreach (var filePath in Directory.GetFiles(sourceDirectory))
            {
                string fileName = filePath.Substring(sourceDirectory.Length + 1);
                string destinationPath = Path.Combine(destinationDirectory, fileName);

                if (Path.GetExtension(destinationPath).ToLower() == ".inf")
                {
                    // Only the primary INF is expanded and written; any other .inf file is skipped
                    // entirely, while non-INF files are copied unchanged.
                    if (string.Compare(Path.GetFileName(destinationPath), PrimaryInfFile, true) == 0)
                    {
                        var lines = new List<string>(File.ReadAllLines(filePath));
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // Lines without "$$" cannot hold a placeholder, so the replacement
                            // loop is skipped for them.
                            if (lines[i].Contains("$$"))
                                foreach (var kv in variableDictionary)
                                    lines[i] = lines[i].Replace(kv.Key, kv.Value);
                        }

                        // The ID line goes first in the primary INF so that CleanupUnusedInfFiles
                        // can later find copies of this driver in the system INF folder by this
                        // prefix.
                        lines.Insert(0, UniversalDriverIdPrefix + this.UniqueDriverId);
                        File.WriteAllLines(destinationPath, lines.ToArray());
                    }
                }
                else
                    File.Copy(filePath, destinationPath, true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDirectory))
            {
                string dirName = dir.Substring(sourceDirectory.Length + 1);
                string destDir = Path.Combine(destinationDirectory, dirName);

                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);
                CopyDirectoryRecursiveAndExpandInfFiles(dir, destDir, variableDictionary);
            }
        }

        private bool FindThisDriverForDevice(DeviceInformationSet deviceSet, DeviceInformationSet.DeviceInfo deviceInfo, out DeviceInformationSet.SP_DRVINFO_DATA driverInfo)
        {
            foreach (var drv in deviceSet.GetCompatibleDrivers(deviceInfo))
            {
                if (drv.MfgName == ManufacturerName)
                {
                    driverInfo = drv;
                    return true;
                }
            }

            driverInfo = new DeviceInformationSet.SP_DRVINFO_DATA();
            return false;
        }

        public static void CleanupUnusedInfFiles(string driverId = null)
        {
            try
            {
                // The system INF folder is found as the "inf" folder next to the system directory,
                // for example C:\Windows\inf.
                var infFiles = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), "inf"), "oem*.inf");
                foreach (string path in infFiles)
                {
                    // A file that cannot be read or uninstalled is skipped so the remaining files
                    // are still processed.
                    try
                    {
                        bool match = false;
                        foreach (string ln in File.ReadAllLines(path))
                        {
                            // Only the first line with the prefix decides; the scan stops there
                            // either way.
                            if (ln.StartsWith(UniversalDriverIdPrefix))
                            {
                                // With a driverId, an oem*.inf is removed only if its ID matches
                                // exactly after the prefix. Without one, every INF carrying the
                                // prefix is removed.
                                if (driverId != null && string.Compare(ln.Substring(UniversalDriverIdPrefix.Length).Trim(), driverId) != 0)
                                    break;
                                match = true;
                                break;
                            }
                        }

                        if (!match)
                            continue;
                        // The force-delete flag removes the INF from the store even if a device
                        // still uses it.
                        DeviceInformationSet.SetupUninstallOEMInf(Path.GetFileName(path), DeviceInformationSet.SetupUOInfFlags.SUOI_FORCEDELETE, IntPtr.Zero);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public static void LoadFromDriversSubdirectory(List<UniversalUsbDriver> universalDrivers)
        {
            //Prefer the drivers subdirectory if there's one, othewise search the whole directory
            string ownDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string driversFolder = Path.Combine(ownDirectory, "drivers");
            if (!Directory.Exists(driversFolder))
                driversFolder = ownDirectory;


            //Importing all universal drivers from the drivers folder
            foreach (string versionDir in Directory.GetDirectories(driversFolder))
            {
                try
                {
                    // A folder without a valid driver.xml is skipped so the remaining driver
                    // folders still load.
                    Load(versionDir, universalDrivers);
                }
                catch
                {
                }
            }
        }

        public void DoInstallForDevice(DeviceRecord deviceEntry)
        {
            IntPtr formHandle = IntPtr.Zero;

            try
            {
                // The handle of the active form is used as the parent window for setup dialogs; if
                // there is none, IntPtr.Zero is passed.
                var form = Form.ActiveForm;
                if (form != null)
                    formHandle = form.Handle;
            }
            catch
            {
            }

            var deviceSet = new DeviceInformationSet();
            string id = deviceEntry.Device.DeviceID;
            try
            {
                var di = deviceSet.TryLookupDeviceById(id);
                if (di == null)
                    throw new Exception(string.Format("Cannot find {0}. Please unplug the device and plug it back.", id));

                //Copy the INF file to the driver cache and pre-install it into the driver store
                if (FixedDriver != null)
                {
                    // A fixed driver is registered directly from its source folder, without
                    // template expansion or signing.
                    if (!DeviceInformationSet.SetupCopyOEMInf(Path.Combine(SourceDirectory, PrimaryInfFile), SourceDirectory, DeviceInformationSet.OemSourceMediaType.SPOST_PATH, DeviceInformationSet.OemCopyStyle.Default, null, 0, IntPtr.Zero, null))
                        throw new LastWin32ErrorException("Cannot update driver for the device.");
                }
                else
                    this.PrepareAndCopyDriverToDriverCache(deviceEntry.Device.HardwareID, deviceEntry.Device.UserFriendlyName, formHandle);

                //Wait until the Universal Driver becomes available as a compatible driver for the device
                DeviceInformationSet.SP_DRVINFO_DATA universalDriver = new DeviceInformationSet.SP_DRVINFO_DATA();
                bool driverFound = false;
                DateTime start = DateTime.Now;
                while ((DateTime.Now - start).TotalSeconds < 30)
                {
                    foreach (var drv in deviceSet.GetCompatibleDrivers(di))
                    {
                        string universalDriverManufacturer;
                        if (FixedDriver != null && FixedDriver.ManufacturerName != null)
                            universalDriverManufacturer = FixedDriver.ManufacturerName;
                        else
                            universalDriverManufacturer = this.ManufacturerName;
                        // Matching is by provider name, which is the ManufacturerName written into
                        // $$PROVIDER_NAME$$, unless FixedDriver supplies its own name.
                        if (drv.ProviderName == universalDriverManufacturer)
                        {
                            universalDriver = drv;
                            driverFound = true;
                        }
                    }

                    if (driverFound)
                        break;

                    // DoEvents keeps the window responsive during the wait of up to 30 seconds,
                    // with 100 ms between polls.
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                    // The set is disposed and recreated on each pass because a set built before
                    // the INF was registered may not list the new driver, and the device must be
                    // looked up again in the new set.
                    deviceSet.Dispose();

                    deviceSet = new DeviceInformationSet();
                    di = deviceSet.TryLookupDeviceById(id);
                    if (di == null)
                        throw new Exception(string.Format("Cannot find {0}. Please unplug the device and plug it back.", id));
                }

                if (!driverFound)
                    throw new Exception("Cannot find the new driver among the compatible drivers of the device.");
                deviceSet.InstallSpecificDriverForDevice(di, universalDriver, formHandle);
                CleanupUnusedInfFiles();
            }
            finally
            {
                deviceSet.Dispose();
            }
        }
    }
}
