/*
 * Builds a machine identifier from WMI data and reports the platform, OS version and screen work
 * area. GetMachineID queries the CPU, disk and network adapter through a new instance. It
 * concatenates the three strings, MD5-hashes them and keeps the hash in a static field for later
 * calls. Each WMI reader logs and swallows its own failure, so a missing part only shortens the
 * hashed input.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using NLog;

namespace dalroren.Base
{
    class HardwareIdentify
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cache for GetMachineID, filled on the first call and reused for the life of the process.
        /// </summary>
        private static string machine_id_ = null;

        public HardwareIdentify()
        {
        }

        public static string GetMachineID()
        {
            if (machine_id_ != null && machine_id_.Length > 0)
                return machine_id_;
            HardwareIdentify identfy = new HardwareIdentify();
            machine_id_ = Encryptor.MD5String(identfy.GetCPUID() + identfy.GetDiskDriveID() + identfy.GetMacAddress());
            return machine_id_;
        }

        /// <summary>
        /// Takes the ProcessorId of the first processor that reports a non-empty one. A null
        /// ProcessorId throws on ToString; the exception is caught and the method returns whatever
        /// was read before, or an empty string.
        /// </summary>
        public string GetCPUID()
        {
            string cpuId = "";
            try
            {
                using (ManagementClass cimobject1 = new ManagementClass("Win32_Processor"))
                {
                    ManagementObjectCollection moc1 = cimobject1.GetInstances();
                    foreach (ManagementObject mo in moc1)
                    {
                        cpuId = mo["ProcessorId"].ToString();
                        mo.Dispose();
                        if (cpuId != "")
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return cpuId.ToString();
        }

        /// <summary>
        /// Same scan over Win32_DiskDrive, returning the first non-empty SerialNumber.
        /// </summary>
        public string GetDiskDriveID()
        {
            string diskDerverId = "";
            try
            {
                using (ManagementClass cimobject1 = new ManagementClass("Win32_DiskDrive"))
                {
                    ManagementObjectCollection moc1 = cimobject1.GetInstances();
                    foreach (ManagementObject mo in moc1)
                    {
                        diskDerverId = mo["SerialNumber"].ToString();
                        mo.Dispose();
                        if (diskDerverId != "")
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return diskDerverId.ToString();
        }

        /// <summary>
        /// Walks every adapter configuration without stopping, so when several are IP-enabled the
        /// last one's MAC address wins.
        /// </summary>
        public string GetMacAddress()
        {
            string macAddress = "";
            try
            {
                using (ManagementClass cimobject1 = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    ManagementObjectCollection moc2 = cimobject1.GetInstances();
                    foreach (ManagementObject mo in moc2)
                    {
                        if ((bool)mo["IPEnabled"])
                        {
                            macAddress = (mo.Properties["MacAddress"].Value).ToString();
                        }
                        mo.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return macAddress.ToString();
        }
        

        /// <summary>
        /// The PlatformID enum name, such as "Win32NT".
        /// </summary>
        public static string GetDeviceType()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        public static string GetOsVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Uses the primary screen's work area, which excludes the taskbar, measured in WPF
        /// device-independent units rather than the full screen size.
        /// </summary>
        public static System.Windows.Size GetDeviceResolution()
        {
            System.Windows.Size resolution = new System.Windows.Size()
            {
                Width = SystemParameters.WorkArea.Width,
                Height = SystemParameters.WorkArea.Height
            };

            return resolution;
        }
    }
}
