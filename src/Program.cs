/*
 * Prints the licence state, then either lists the IPv4 cards and the announcement text and exits,
 * or starts the USB or network playback threads and keeps the process alive. With an address
 * argument the request listener starts before the announcer, and the main thread waits for
 * Broadcast.serverInformation before printing it.
 */
using System;
using System.Collections;
using System.Threading;

namespace MobilePhoneSpeaker
{
    class Program
    {
        static void Main(string[] args)
        {
            Register.isRegister = new Register().GetRegisterStatus();
            if (!Register.isRegister)
            {
                Console.WriteLine("Unregistered. Machine code: " + Register.GetMachineCode());
                Console.WriteLine("Buy a licence: " + Register.buyUrl);
            }

            // Must be set before the announcement is built, since its text carries this port.
            Broadcast.broadCastPort = 17955;
            if (args.Length == 0)
            {
                ArrayList netcardList = GetIP.GetNetCards();
                foreach (NetCard nc in netcardList)
                {
                    Console.WriteLine(nc.Name + "  " + nc.Desc + "  " + nc.Ipaddress);
                }
                Console.WriteLine(Broadcast.GetSendMsg(netcardList));
                Console.WriteLine("Phone app: " + MobilePhone.androidVersionLocalUrl + "  " + MobilePhone.androidVersionGooglePlayUrl);
                Console.WriteLine("Usage: MobilePhoneSpeaker.exe <local IPv4 address> | usb <port>");
                return;
            }

            // usb mode needs a second argument; without it args[1] throws
            // IndexOutOfRangeException.
            if (args[0] == "usb")
            {
                Usb.readyOnCellPhone = true;
                new Thread(Broadcast.PlayVoiceByUsb).Start(args[1]);
            }
            else
            {
                new Thread(Broadcast.ListenRequest).Start(args[0]);
                Thread.Sleep(1000);  //let the listener settle on its port before it is announced
                new Thread(Broadcast.BroadcastIPaddress).Start(args[0]);
                // Polls every 100 ms; if the value is never set, Main waits here forever.
                while (Broadcast.serverInformation == null)
                {
                    Thread.Sleep(100);
                }
                Console.WriteLine(Broadcast.serverInformation);
            }
            // Main never returns, so the process runs until it is killed.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
