/*
 * Announces this computer on the local network over UDP broadcast and starts a capture-and-send
 * session for each phone that asks for one. BroadcastIPaddress and ListenRequest run as thread
 * entry points and share static state. ListenRequest may raise broadCastPort until it can bind,
 * and the announcement text reads broadCastPort once, when it is built. A phone's start request
 * launches a PlayVoice thread and records its IP and label in parallel lists; a stop request goes
 * through StopListenAndCapture, which tears everything down by IP. PlayVoiceByUsb is the TCP
 * loopback counterpart, and GetSendMsg builds the same announcement listing several addresses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using CSCore;

namespace MobilePhoneSpeaker
{	 
    public class Broadcast
    {
        /// <summary>
        /// Polled by the broadcast loop between sends, so setting it true ends broadcasting after
        /// the current sleep, up to about two seconds later.
        /// </summary>
        public static bool stopBroadcastIP = false;
        /// <summary>
        /// Checked only after each received datagram because Receive blocks; ListenRequest resets
        /// it to false on entry.
        /// </summary>
        public static bool stopListen = false;

        /// <summary>
        /// Port advertised to phones and bound by ListenRequest, which increments it past every
        /// port it fails to bind.
        /// </summary>
        public static int broadCastPort;
        public static string serverInformation;
        /// <summary>
        /// IPs of phones with a live session; ListenRequest checks it so a repeated request from
        /// the same address is ignored.
        /// </summary>
        public static List<string> mobilePhoneLists = new List<string>();
        /// <summary>
        /// Filled in the same step as the IP list but removed by label value, so with equal labels
        /// List.Remove drops only the first match.
        /// </summary>
        public static List<string> mobilePhoneBrandLists = new List<string>();
        public static List<PlayVoiceThread> playThreadList = new List<PlayVoiceThread>();
        /// <summary>
        /// Active capture sessions; every method here that changes or walks it locks on the list
        /// itself.
        /// </summary>
        public static List<CaputureSoundCard> soundCardList = new List<CaputureSoundCard>();

        //广播计算机服务端地址
        public static void BroadcastIPaddress(object localIPObject)
        {
            try
            {
                // Tries 17950, then 17951, then 17952. For example, if 17950 is busy and 17951 is
                // free, the second check fails and the third check sees 17951 free, so broadcasts
                // go to 17951. If all three are taken, the method returns without broadcasting.
                int port = 17950;
                if (GetIP.IsPortOccupedFun2(port))
                {
                    port++;
                }
                if (GetIP.IsPortOccupedFun2(port))
                {
                    port++;
                }
                if (GetIP.IsPortOccupedFun2(port))
                {
                    return;
                }
                // Any value outside 1 to 59 falls back to a one-second pause in the loop below.
                int sendInterval = 2;   //seconds

                string localIP = localIPObject.ToString();

                IPEndPoint ipeSend = new IPEndPoint(IPAddress.Parse(GetIP.GetLocalBroadcastIP(localIP)), port);
                string hostName = GetIP.GetHostName();

                int sampleRate = 48000;  //default parameters
                int channel = 2;
                int sampbit = 8;

                using (SoundCard sc = new SoundCard())
                {
                    sc.GetSelectedDeviceParameters();

                    sampleRate = sc.Frequency;
                    channel = sc.Channel;
                    sampbit = sc.SampBit;
                }

                string message = "NorlelioSpeakerBroadcast:" + localIP + "-" + broadCastPort.ToString() + "&" + sampleRate.ToString() + "!" + channel.ToString() + "@" + sampbit.ToString() + "#" + hostName;
                serverInformation = message;
                // Encoding.Default depends on the platform, so the phone must decode with a
                // matching code page.
                byte[] buffroadcast = System.Text.Encoding.Default.GetBytes(message);
                using (UdpClient broadcastudpcl = new UdpClient())
                {
                    broadcastudpcl.EnableBroadcast = true;
                    // The same prebuilt datagram is resent every sendInterval seconds until
                    // stopBroadcastIP is set.
                    while (!stopBroadcastIP)
                    {
                        broadcastudpcl.Send(buffroadcast, buffroadcast.Length, ipeSend);
                        if (sendInterval >= 1 && sendInterval < 60)
                        {
                            Thread.Sleep(sendInterval * 1000);
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    broadcastudpcl.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the device query, ends broadcasting after it is logged.
                LogTool.WriteLog("broadcast error", ex);
            }
        }

        //监听来自手机广播请求
        public static void ListenRequest(object localIPAddress)
        {
            try
            {
                stopListen = false;
                // Receive overwrites this with the sender's address, which becomes the session
                // key.
                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 0);
                IPAddress ipa = IPAddress.Parse(localIPAddress.ToString());
                IPEndPoint ip = new IPEndPoint(ipa, broadCastPort);
                Byte[] buffer = new Byte[1024];
                UdpClient remoteClient;
                // Steps up one port per SocketException until a bind succeeds; this loop has no
                // upper limit.
                while (true)
                {
                    try
                    {
                        remoteClient = new UdpClient(ip);
                        break;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        broadCastPort++;
                        ip = new IPEndPoint(ipa, broadCastPort);
                        Thread.Sleep(1);
                    }
                }

                try
                {
                    while (!stopListen)
                    {
                        // Blocks until a datagram arrives, so stopListen takes effect only after
                        // the next packet.
                        buffer = remoteClient.Receive(ref ipep);
                        string recvStr = System.Text.Encoding.Default.GetString(buffer);
                        string remoteIP = ipep.Address.ToString();
                        // The brand label is the text after the first '&'. For "...&Pixel" it is
                        // "Pixel"; with no '&', IndexOf gives -1 and the whole string is kept.
                        if (recvStr.StartsWith("nolanqqbf", StringComparison.Ordinal) && (!(mobilePhoneLists.Contains(remoteIP))))
                        {
                            Thread playVoice = new Thread(new ParameterizedThreadStart(PlayVoice));
                            playVoice.Start(remoteIP);
                            PlayVoiceThread playThread = new PlayVoiceThread();
                            playThread.thread = playVoice;
                            playThread.IPaddress = remoteIP;
                            playThreadList.Add(playThread);
                            mobilePhoneLists.Add(remoteIP);
                            int index = recvStr.IndexOf("&");
                            string brandLabel = recvStr.Substring(index + 1);
                            mobilePhoneBrandLists.Add(brandLabel);
                        }
                        // A stop request carries its label the same way, and the session is
                        // removed by IP.
                        if (recvStr.StartsWith("norlelioStopPlay", StringComparison.Ordinal))
                        {
                            string brandLabel = recvStr.Substring(recvStr.IndexOf("&") + 1);
                            StopListenAndCapture(remoteIP, brandLabel);
                        }
                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    // Closes the socket even when Receive throws; the outer catch then logs the
                    // error.
                    remoteClient.Close();
                }
            }
            catch (Exception ex)
            {
                LogTool.WriteLog("listen error", ex);
            }
        }

        /// <summary>
        /// Stops capture and closes the sockets under the soundCardList lock, then aborts matching
        /// play threads and drops the IP and label. An exception in the capture part is logged, and
        /// the thread and list cleanup still runs.
        /// </summary>
        public static void StopListenAndCapture(string remoteIP, string brandModel)
        {
            try 
            {   
                lock (soundCardList)
                {
                    foreach (CaputureSoundCard cap in soundCardList)
                    {
                        if (cap.IPaddress == remoteIP)
                        {
                            cap.soundCard.StopCapture();
                            if (cap.soundCard.udpClient != null)
                            {
                                 cap.soundCard.udpClient.Close();
                            }
                            if (cap.soundCard.tcpClient != null)
                            {
                                cap.soundCard.tcpClient.Close();
                            }
                        }
                    }
                    // Removed after the loop because changing a list inside its foreach
                    // invalidates the enumerator.
                    soundCardList.RemoveAll(cap => cap.IPaddress == remoteIP);
                }
            }
            catch(Exception ex)
            {
                LogTool.WriteLog("StopListenAndCapture error", ex);
            }

            foreach (PlayVoiceThread playThread in playThreadList)
            {
                if (playThread.IPaddress == remoteIP && playThread.thread != null)
                {
                    playThread.thread.Abort();
                }
            }
            playThreadList.RemoveAll(playThread => playThread.IPaddress == remoteIP);
            // List.Remove drops one entry; ListenRequest never adds the same IP twice.
            mobilePhoneLists.Remove(remoteIP);
            mobilePhoneBrandLists.Remove(brandModel);
        }
        
        //采集并发送数据
        public static void PlayVoice(object obj)
        {
            string remoteIP = obj.ToString();

            // The session is registered before its UDP client is created and capture starts, so
            // StopListenAndCapture can find it by IP. The false flag is the same one
            // PlayVoiceByUsb passes as true after setting a TcpClient.
            SoundCard soundCard = new SoundCard();
            CaputureSoundCard cap = new CaputureSoundCard();
            cap.soundCard = soundCard;
            cap.IPaddress = remoteIP;
            lock (soundCardList)
            {
                soundCardList.Add(cap);
            }
            soundCard.udpClient = new UdpClient();
            soundCard.StartCapture(remoteIP, false);
        }

        public static void PlayVoiceByUsb(object obj)
        {
            // obj is a port number as text; int.Parse runs outside the try, so bad text ends the
            // thread with a FormatException.
            int remotePort = int.Parse(obj.ToString());
       
            SoundCard soundCard = new SoundCard();
            CaputureSoundCard cap = new CaputureSoundCard();
            cap.soundCard = soundCard;
            cap.IPaddress = "127.0.0.1";
            lock (soundCardList)
            {
                soundCardList.Add(cap);
            }
            soundCard.tcpClient = new TcpClient();
            try
            {
                soundCard.tcpClient.Connect(IPAddress.Parse("127.0.0.1"), remotePort);
                soundCard.StartCapture("127.0.0.1", true);
                // If the phone side is not ready once capture has started, capture is stopped
                // immediately.
                if (Usb.readyOnCellPhone == false)
                {
                    soundCard.StopCapture();
                }
            }
            catch(Exception ex)
            {
                LogTool.WriteLog("play voice by usb:" + remotePort.ToString(), ex);
                // Undoes the setup: stops capture, closes the connection and unregisters the
                // session.
                soundCard.StopCapture();
                soundCard.tcpClient.Close();
                lock (soundCardList)
                {
                    soundCardList.Remove(cap);
                }
            }
        }

        public static string GetSendMsg(ArrayList netcardList)
        {
            string hostName = GetIP.GetHostName();

            int sampleRate = 48000;  //default parameters
            int channel = 2;
            int sampbit = 8;

            using (SoundCard sc = new SoundCard())
            {
                sc.GetSelectedDeviceParameters();

                sampleRate = sc.Frequency;
                channel = sc.Channel;
                sampbit = sc.SampBit;
            }

            string ipStr = "";
            foreach (NetCard nc in netcardList)
            {
                if (ipStr == "")
                {
                    ipStr = nc.Ipaddress;
                }
                else
                {
                    ipStr = ipStr + "," + nc.Ipaddress;
                }
            }
            return "NorlelioSpeakerBroadcast:" + ipStr + "-" + broadCastPort.ToString() + "&" + sampleRate.ToString() + "!" + channel.ToString() + "@" + sampbit.ToString() + "#" + hostName;
        }
        
    }
}
