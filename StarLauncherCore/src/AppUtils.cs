/*
 * Collects machine identification details from WMI, the registry, drive enumeration and the
 * current Windows identity, and writes launcher values into the local-machine registry. Most WMI
 * readers catch exceptions and return a placeholder such as "Unknow", "unknown-host" or an empty
 * string, while GetBaseBoardID and GetDiskDrives let exceptions reach the caller. Registry reads
 * go through GetRegitryKey, which prefers the 64-bit view over the 32-bit view. Writes go through
 * SetRegisitValue or direct Registry.LocalMachine calls. GetLauncherUid relies on the "Unknow"
 * default from GetRegitryKey to decide whether to create and persist a new GUID, so that default
 * and its comparison must stay in step.
 */
namespace Star.LauncherCore
{
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security.Principal;
    using System.Diagnostics;

    public static class AppUtils
    {
        /// <summary>
        /// Run-at-startup key under the 32-bit node of HKLM; the value name is the app key and the
        /// value data is the executable path.
        /// </summary>
        const string AUTO_RUN_REGISTRY_KEY = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Ends with a backslash so a product code can be appended directly to form a per-product
        /// subkey.
        /// </summary>
        const string LAUNCHER_UID_KEY = "SOFTWARE\\Launcher\\";

        public static bool SetAutoRun()
        {
            // Registers the running executable's full path under the configured appKey value name.
            return SetAutoRun(ApplicationConfig.config.appKey, Process.GetCurrentProcess().MainModule.FileName);
        }
        public static bool CancleAutoRun()
        {
            return CancleAutoRun(ApplicationConfig.config.appKey, Process.GetCurrentProcess().MainModule.FileName);
        }


        /// <summary>
        /// Empty until the first GetSession call fills it.
        /// </summary>
        static string m_Session = "";

        /// <summary>
        /// Returns the same GUID string for the life of the process, creating it on the first call.
        /// </summary>
        public static string GetSession()
        {
            if (string.IsNullOrEmpty(m_Session))
            {
                m_Session = Guid.NewGuid().ToString();
            }
            return m_Session;
        }



        /// <summary>
        /// The loop keeps overwriting mac instead of stopping, so the MAC of the last IP-enabled
        /// adapter WMI enumerates is returned. If no adapter is IP-enabled the result is an empty
        /// string, and if any WMI step throws it is "unknown-host".
        /// </summary>
        public static string GetClientMAC()
        {
            try
            {
                string mac = string.Empty;
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");

                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {
                        mac = mo["MacAddress"].ToString().Trim();
                        mo.Dispose();
                    }
                }
                return mac;
            }
            catch
            {
                return "unknown-host";
            }
        }

        public static string GetDisplayDeviceName()
        {
            try
            {
                var key = "DeviceName";
                ManagementClass mc = new ManagementClass("Win32_DisplayConfiguration");

                ManagementObjectCollection moc = mc.GetInstances();

                // Scans every property of each display configuration instance and returns the
                // first whose name contains "DeviceName"; an exception or no match gives "Unknow".
                foreach (ManagementBaseObject item in moc)
                {
                    foreach (PropertyData mo in item.Properties)
                    {
                        if (mo.Name.Contains(key))
                            return mo.Value.ToString();
                    }
                }
            }
            catch
            {

            }
            return "Unknow";

        }

        /// <summary>
        /// Returns TotalPhysicalMemory, a byte count, from the first Win32_ComputerSystem instance
        /// as a string, or "Unknow" on failure or no match.
        /// </summary>
        public static string GetPhysicalMemory()
        {
            try
            {
                var key = "TotalPhysicalMemory";
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");

                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementBaseObject item in moc)
                {
                    foreach (PropertyData mo in item.Properties)
                    {
                        if (mo.Name.Contains(key))
                            return mo.Value.ToString();
                    }
                }
            }
            catch
            {
                return "Unknow";
            }
            return "Unknow";

        }
        public static string GetCPUName()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");

                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementBaseObject item in moc)
                {
                    // Returning inside the loop means only the first processor's Name is used; no
                    // instances falls through to "Unknow".
                    return item["Name"].ToString();
                }
            }
            catch
            {
                return "Unknow";
            }
            return "Unknow";

        }

        /// <summary>
        /// Unlike most readers here there is no try/catch, so WMI errors or a null SerialNumber
        /// reach the caller; an empty collection returns an empty string.
        /// </summary>
        public static string GetBaseBoardID()
        {
            ManagementClass mc = new ManagementClass("Win32_BaseBoard");

            ManagementObjectCollection moc = mc.GetInstances();

            string strID = "";
            //通过for each 循环才能取得到值与Win32_PhysicalMemory相同，而不能直接Next
            foreach (ManagementObject mo in moc)
            {
                strID = mo.Properties["SerialNumber"].Value.ToString();
                break;
            }
            return strID;
        }
        /// <summary>
        /// Opens the chosen hive in both 64-bit and 32-bit views, reads key from path in each and
        /// disposes every handle before choosing a result. The 64-bit value wins when present, then
        /// the 32-bit one; if neither exists or anything throws, defaultValue is returned.
        /// </summary>
        static string GetRegitryKey(string path, string key, string defaultValue = "Unknow",bool isCurUser=false)
        {
            try
            {
                RegistryKey hk = null;
                RegistryKey hk32 = null;
                if (isCurUser)
                {
                    hk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    hk32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                }
                else
                {
                    hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    hk32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                RegistryKey uekey = hk.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree);
                RegistryKey uekey32 = hk32.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree);
                object value = null;
                if (uekey != null)
                {
                    // "default" is the missing-value marker tested below, so a stored value whose
                    // text is exactly "default" counts as absent.
                    value = uekey.GetValue(key, "default");
                    uekey.Close();
                    uekey.Dispose();
                }
                object value32 = null;
                if (uekey32 != null)
                {
                    value32 = uekey32.GetValue(key, "default");
                    uekey32.Close();
                    uekey32.Dispose();
                }
                if (hk != null)
                {
                    hk.Close();
                    hk.Dispose();
                }
                if (hk32 != null)
                {
                    hk32.Close();
                    hk32.Dispose();
                }
                uekey = null;
                uekey32 = null;
                hk = null;
                hk32 = null;
                // Example: ProductName present only in the 32-bit view leaves value as "default",
                // so value32 is returned.
                if (value != null && value.ToString() != "default")
                {
                    return value.ToString();
                }
                else if (value32 != null && value32.ToString() != "default")
                {
                    return value32.ToString();
                }
            }
            catch
            {
                return defaultValue;
            }
            return defaultValue;
        }
        public static string GetWindowProductID()
        {
            return GetRegitryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductId");
        }
        /// <summary>
        /// Joins each disk's Model with ';', so two disks give "ModelA;ModelB"; with no catch, WMI
        /// errors propagate.
        /// </summary>
        public static string GetDiskDrives()
        {
            ManagementClass mc = new ManagementClass("Win32_DiskDrive");
            ManagementObjectCollection moc = mc.GetInstances();
            List<string> strDisk = new List<string>();

            foreach (var o in moc)
            {
                var disk = (ManagementObject)o;
                string drive = (string)disk.Properties["Model"].Value;
                strDisk.Add(drive);
            }
            return string.Join(";", strDisk.ToArray());
        }

        /// <summary>
        /// Only drives that are both ready and Fixed are listed, by root name such as "C:\".
        /// </summary>
        public static string[] GetHardDiskDrives()
        {
   
            List<string> strDisk = new List<string>();
            DriveInfo[] DriveList = DriveInfo.GetDrives();

            foreach (DriveInfo Drive in DriveList)
            {
                if (Drive.IsReady)
                {
                    if (Drive.DriveType == DriveType.Fixed)
                    {
                        strDisk.Add(Drive.Name);
                    }
                }
            }
            return strDisk.ToArray();
        }
        public static string Get_CPUID()
        {
            try
            {
                //抬头
                const string Win32CPU = "Win32_Processor";
                //取得CPU信息
                ManagementClass managementClass = new ManagementClass(Win32CPU);
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                //现定义CPuID为空字符串
                string cpuid = null;

                //遍历查找CPUid
                foreach (ManagementObject obj in managementObjectCollection)
                {
                    // Takes the first processor's ProcessorId and stops. No instances returns
                    // null, and a WMI exception returns an empty string.
                    cpuid = obj.Properties["ProcessorId"].Value.ToString();
                    obj.Dispose();
                    break;
                }
                return cpuid;
            }
            catch
            {
                return "";
            }
        }

        public static string GetOSVersion()
        {
            return GetRegitryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
        }

        public static string GetMachineGUID()
        {
            return GetRegitryKey("SOFTWARE\\Microsoft\\Cryptography", "MachineGuid");
        }
        /// <summary>
        /// 判断当前系统用户是否为管理员身份
        /// </summary>
        /// <returns> true or false </returns>
        public static bool IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC, an administrator account running without elevation tests false here.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }


        /// <summary>
        /// Reads exeName from the per-product key in HKCU, whereas GetLauncherUid uses HKLM.
        /// </summary>
        public static string GetExeName()
        {
            var productCode = ApplicationConfig.config.productCode;
            return GetRegitryKey(LAUNCHER_UID_KEY+ productCode, "exeName",isCurUser:true);
        }
        /// <summary>
        /// Reads launcherUid from the per-product HKLM key. On "Unknow" (value missing or read
        /// failed) it writes a new GUID and reads it back, so if the write fails the caller still
        /// gets "Unknow" rather than the unsaved GUID.
        /// </summary>
        public static string GetLauncherUid()
        {
            var productCode=ApplicationConfig.config.productCode;
            var key = LAUNCHER_UID_KEY + productCode;
            string uid =  GetRegitryKey(key, "launcherUid");
            if(uid=="Unknow")
            {
                uid=Guid.NewGuid().ToString();
                SetRegisitValue(key, "launcherUid", uid);
                uid = GetRegitryKey(key, "launcherUid");
            }
            return uid;
        }
        /// <summary>
        /// Opens path writable under HKLM, creating it when absent, and sets a string value; any
        /// exception, such as lacking write access, returns false.
        /// </summary>
        static bool SetRegisitValue(string path, string key, string value)
        {
            try
            {
                RegistryKey uekey = Registry.LocalMachine.OpenSubKey(path, true);
                if (uekey == null)
                {
                    uekey = Registry.LocalMachine.CreateSubKey(path);
                }

                // Disposes the key whether it was opened or newly created.
                using (uekey)
                {
                    uekey.SetValue(key, value);
                }
                return true;
            }
            catch
            {

            }
            return false;

        }
        /// <summary>
        /// 设置Windows的安装包版本
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool SetDisplayVersion(string version)
        {
            try
            {
                // The uninstall key name is the upper-cased product code in braces. If that key
                // does not exist nothing is written and true is still returned.
                var productCode=ApplicationConfig.config.productCode.ToUpper();
                string path = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{"+productCode+"}";
                RegistryKey uekey = Registry.LocalMachine.OpenSubKey(path, true);
                if (uekey != null)
                {
                    uekey.SetValue("DisplayVersion", version);
                    uekey.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                return false;
            }
            return true;
        }


        public static bool SetAutoRun(string keyName,string filePath)
        {
            try
            {
                // If the Run key cannot be opened, the resulting exception is logged and false is
                // returned.
                RegistryKey uekey = Registry.LocalMachine.OpenSubKey(AUTO_RUN_REGISTRY_KEY, true);
                uekey.SetValue(keyName, filePath);
                uekey.Close();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                return false;
            }
            return true;

        }

        public static bool CancleAutoRun(string keyName, string filePath)
        {
            try
            {
                RegistryKey uekey = Registry.LocalMachine.OpenSubKey(AUTO_RUN_REGISTRY_KEY, true);
                // Only an existing value is deleted, so a missing key or value still returns true.
                if (uekey != null)
                {
                    var value = uekey.GetValue(keyName);
                    if (value != null)
                    {
                        uekey.DeleteValue(keyName);
                    }
                    uekey.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                return false;
            }
            return true;
        }
    }
}
