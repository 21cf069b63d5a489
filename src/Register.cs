/*
 * Decides whether the program is licensed by comparing a stored registration code with one derived
 * from this machine. GetMachineCode hashes the disk and CPU identifiers from Machine, and
 * IsRegister reads license.xml through XmlHelper and compares the two codes case-insensitively. A
 * missing file or any error counts as unregistered.
 */
using System;
using System.IO;
using DotNet.Utilities;

namespace MobilePhoneSpeaker
{
    class Register
    {
        public static bool isRegister = false;
        public static string buyUrl = "https://secure.shareit.com:443/shareit/product.html?productid=PRODUCT_ID";

        public bool GetRegisterStatus()
        {
            return IsRegister();
        }

        public static string GetMachineCode()
        {
            string res;

            Machine machine = new Machine();
            string cpuInfo = machine.GetCPUID();
            string hardInfo = machine.GetHardDiskID();
            // Disk ID comes first and CPU ID second; swapping them changes every machine code.
            res = machine.GetSHA1MachineCode(hardInfo + cpuInfo);
            return res;
        }

        //判断是否注册
        static bool IsRegister()
        {
            bool result = false;
            try
            {
                // Environment.CurrentDirectory is the process working directory, which need not be
                // the executable's folder.
                if (!File.Exists(Environment.CurrentDirectory + "\\license.xml"))
                {
                    result = false;
                }
                else
                {
                    XmlHelper xmlHelper = new XmlHelper();
                    xmlHelper.ReadLicense();
                    string license = xmlHelper.ReadRegCode();
                    // The expected code is the MD5 of the machine code after Encrypt.EncryptKey
                    // with a fixed key. ToUpper on both sides makes the hex comparison ignore
                    // case, and a null stored code throws and counts as unregistered.
                    string rightLicense = Encrypt.MD5(Encrypt.EncryptKey(GetMachineCode(), "LICENSE_KEY_PLACEHOLDER")); 
                    
                    if (rightLicense.ToUpper() == license.ToUpper())
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
