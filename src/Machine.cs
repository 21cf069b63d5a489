/*
 * Reads hardware identifiers through WMI and hashes them into a machine code. GetHardDiskID and
 * GetCPUID each keep the value from the last object their query returns, and any error leaves
 * their initial empty string.
 */
using System;
using System.Text;
using System.Management;
using System.Security.Cryptography;

namespace MobilePhoneSpeaker
{
    class Machine
    {
        public string GetHardDiskID()
        {
            string HDid = string.Empty;
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                uint id = 0;
                ManagementObjectCollection mocMoc = mos.Get();
                foreach (ManagementObject mo in mocMoc)
                {
                    // Each drive overwrites the last, so only the final drive's signature counts;
                    // no drives gives "0", and a missing or non-numeric signature throws, which
                    // returns an empty string.
                    id = Convert.ToUInt32(mo["signature"].ToString());
                }
                HDid = id.ToString();
            }
            catch
            { }
            return HDid;
        }

        public string GetCPUID()
        {
            string cpuInfo = string.Empty;
            try
            {
                ManagementObjectSearcher Info = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                ManagementObjectCollection cpuInfoCol = Info.Get();
                foreach (ManagementObject mo in cpuInfoCol)
                {
                    // Only the last processor's ID is kept when there are several.
                    cpuInfo = mo["ProcessorId"].ToString();
                }
            }
            catch
            { }
            return cpuInfo;
        }

        public string GetSHA1MachineCode(string code)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(code);
            SHA1 sha1 = SHA1.Create();
            byte[] data = sha1.ComputeHash(bytes);
            // SHA-1 yields 20 bytes, which BitConverter writes as dash-separated uppercase hex;
            // removing the dashes leaves 40 characters.
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
