/*
 * Loads license.xml and reads its registration code.
 */
using System;
using System.Xml;

namespace DotNet.Utilities
{
    //读取 license.xml: <License><RegCode>...</RegCode></License>
    public class XmlHelper
    {
        private XmlDocument license = new XmlDocument();

        public void ReadLicense()
        {
            // Relative to the current directory, not the program's; a missing file throws.
            license.Load(Environment.CurrentDirectory + "\\license.xml");
        }

        public string ReadRegCode()
        {
            // A missing RegCode element throws NullReferenceException.
            return license.SelectSingleNode("/License/RegCode").InnerText;
        }
    }
}
