/*
 * Reads machine and process details: processor IDs and MAC addresses by enumerating WMI classes, a
 * volume serial number by loading one WMI logical-disk instance, and names, paths and versions
 * from Environment and the executing assembly. Every method is static and queries again on each
 * call, keeping no state between calls. GetSystemHDDID chains GetSystemDir into GetHDDID by taking
 * the drive letter before the colon. The GetFirst methods take element zero of the matching array
 * method, or return an empty string when nothing was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;

namespace TELVAREN.Tools
{
    /// <summary>
    /// 尝试获取全局的唯一机器码（CPUID，硬盘序列号，MAC地址）、计算机名、windows用户名、系统目录、windows版本和系统位数（64，32）
    /// 
    /// 每次调用都会重新计算值
    /// </summary>
    public class InformationHelper
    {
        /// <summary>
        /// 获取单个CPUID
        /// </summary>
        public static string GetFirstCPUID()
        {
            string[] cpuIds = GetCPUIDs();
            if (cpuIds.Length > 0)
                return cpuIds[0];
            return string.Empty;
        }

        /// <summary>
        /// 获取CpuID
        /// </summary>
        public static string[] GetCPUIDs()
        {
            List<string> cpuIds = new List<string>();
            using ManagementClass mc = new ManagementClass("win32_processor");
            using ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // A processor whose processorID value is null makes ToString throw; the catch
                // skips that instance, so the array can hold fewer entries than there are
                // processors.
                try
                {
                    cpuIds.Add(mo.Properties["processorID"].Value.ToString());
                }
                catch (Exception)
                {
                }
            }
            return cpuIds.ToArray();
        }

        /// <summary>
        /// 获取指定驱动器的序列号
        /// </summary>
        /// <param name="drive"> 驱动器的盘符 </param>
        /// <returns> 指定驱动器的序列号 </returns>
        public static string GetHDDID(string drive)
        {
            string driveLetter = drive;
            // Accepts either a bare letter or a drive root: "C:\" is trimmed to "C", because the
            // object path below appends the colon itself.
            if (driveLetter.EndsWith(@":\"))
                driveLetter = driveLetter.Substring(0, driveLetter.Length - 2);

            // Builds a WMI object path such as win32_logicaldisk.deviceid="C:"; the Get call loads
            // that instance so the indexer can read VolumeSerialNumber.
            ManagementObject disk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + driveLetter + @":""");
            disk.Get();
            return disk["VolumeSerialNumber"].ToString();
        }

        /// <summary>
        /// 获取系统启动所在的硬盘序列号
        /// </summary>
        /// <returns></returns>
        public static string GetSystemHDDID()
        {
            string systemDir = GetSystemDir();
            //绝对路径
            int index = systemDir.IndexOf(":");
            // For a system directory of "C:\Windows\system32", index is 1 and the substring passed
            // on is "C".
            return GetHDDID(systemDir.Substring(0, index));
        }

        /// <summary>
        /// 获取单个MacID
        /// </summary>
        public static string GetFirstMAC()
        {
            string[] macs = GetMACs();
            if (macs.Length > 0)
                return macs[0];
            return string.Empty;
        }

        /// <summary>
        /// 获取MacID
        /// </summary>
        public static string[] GetMACs()
        {
            List<string> macs = new List<string>();
            using ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
            using ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Adapters that report no MAC address are skipped, so the result lists only
                // adapters that have one, in WMI enumeration order.
                if (mo != null && mo["MacAddress"] != null)
                  macs.Add(mo["MACAddress"].ToString());
            }
            return macs.ToArray();
        }

        /// <summary>
        /// 获取该机器的名称
        /// </summary>
        public static string GetMachineName()
        {
            return System.Environment.MachineName;
        }

        /// <summary>
        /// 获取Windows用户名
        /// </summary>
        public static string GetUserName()
        {
            return System.Environment.UserName;
        }

        /// <summary>
        /// 获取系统路径
        /// </summary>
        public static string GetSystemDir()
        {
            return System.Environment.SystemDirectory;
        }

        /// <summary>
        /// 获取Windows版本
        /// </summary>
        public static string GetOSVersion()
        {
            return System.Environment.OSVersion.ToString();
        }

        /// <summary>
        /// 获取操作系统域名
        /// </summary>
        public static string GetUserDomain()
        {
            return System.Environment.UserDomainName;
        }

        /// <summary>
        /// 获取软体版本
        /// </summary>
        public static string GetAppVersion()
        {
            // GetExecutingAssembly returns the assembly containing this class, so this method and
            // GetAppName describe the TELVAREN.Tools assembly rather than whichever program calls
            // it.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// 获取软体名称
        /// </summary>
        public static string GetAppName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name;
        }

        /// <summary>
        /// 获取软件位数
        /// </summary>
        public static Architecture GetArchitecture()
        {
            Architecture arc = Architecture.x32;
            // Any identifier that does not contain "x86" is treated as 64-bit; for example, a
            // value starting with "Intel64 Family 6" yields x64.
            if (!System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER").Contains("x86"))
            {
                arc = Architecture.x64;
            }
            return arc;
        }
    }
}
