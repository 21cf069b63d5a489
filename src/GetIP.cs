/*
 * Answers network questions about this machine through the .NET NetworkInformation and Dns
 * classes: whether a port has a TCP or UDP listener, the broadcast address of the subnet holding a
 * given local address, the host name, and each adapter's IPv4 addresses. Every call queries the
 * system afresh and keeps no state.
 */
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MobilePhoneSpeaker
{
    class GetIP
    {
        //端口是否被占用
        public static bool IsPortOccupedFun2(int port)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            // A port counts as taken when either protocol listens on it; outgoing connections are
            // not checked.
            foreach (IPEndPoint ep in properties.GetActiveTcpListeners().Concat(properties.GetActiveUdpListeners()))
            {
                if (ep.Port == port)
                {
                    return true;
                }
            }
            return false;
        }

        //本机IP所在子网的广播地址
        public static string GetLocalBroadcastIP(string localIP)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    // The match is on the address text, so localIP must be written as ToString
                    // prints it; no match on any adapter gives null.
                    if (info.Address.ToString() == localIP)
                    {
                        byte[] ip = info.Address.GetAddressBytes();
                        byte[] mask = info.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < ip.Length; i++)
                        {
                            ip[i] |= (byte)~mask[i];
                        }
                        return new IPAddress(ip).ToString();
                    }
                }
            }
            return null;
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        //本机各网卡的IPv4地址
        public static ArrayList GetNetCards()
        {
            ArrayList netcardList = new ArrayList();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 entries are kept, one NetCard per address, so an adapter with two
                    // IPv4 addresses is listed twice.
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        NetCard nc = new NetCard();
                        nc.Name = adapter.Name;
                        nc.Desc = adapter.Description;
                        nc.Ipaddress = info.Address.ToString();
                        netcardList.Add(nc);
                    }
                }
            }
            return netcardList;
        }
    }
}
