/*
 * Captures what the machine plays through WASAPI loopback and forwards each captured block
 * unchanged to one phone: as a UDP datagram to its port 17960, or written to a TCP stream in USB
 * mode. The caller must set udpClient or tcpClient, whichever the mode uses, before StartCapture.
 */
using System;
using System.Net;
using System.Net.Sockets;
using CSCore.SoundIn;

namespace MobilePhoneSpeaker
{
    //采集声卡播放的声音并发送到手机
    public class SoundCard : IDisposable
    {
        public const int phoneAudioPort = 17960;

        public int Frequency;
        public int Channel;
        public int SampBit;
        public UdpClient udpClient;
        public TcpClient tcpClient;
        private WasapiLoopbackCapture capture;

        public void GetSelectedDeviceParameters()
        {
            // A throwaway capture, opened only to read the format into the three fields above.
            using (WasapiLoopbackCapture loopback = new WasapiLoopbackCapture())
            {
                loopback.Initialize();
                Frequency = loopback.WaveFormat.SampleRate;
                Channel = loopback.WaveFormat.Channels;
                SampBit = loopback.WaveFormat.BitsPerSample;
            }
        }

        public void StartCapture(string ip, bool usb)
        {
            IPEndPoint phone = new IPEndPoint(IPAddress.Parse(ip), phoneAudioPort);
            capture = new WasapiLoopbackCapture();
            capture.Initialize();
            // Runs on the capture's thread; a failed send is logged and dropped, so capture goes
            // on with the next block.
            capture.DataAvailable += (sender, e) =>
            {
                try
                {
                    if (usb)
                    {
                        tcpClient.GetStream().Write(e.Data, e.Offset, e.ByteCount);
                    }
                    else
                    {
                        udpClient.Client.SendTo(e.Data, e.Offset, e.ByteCount, SocketFlags.None, phone);
                    }
                }
                catch (Exception ex)
                {
                    LogTool.WriteLog("send voice to " + ip, ex);
                }
            };
            capture.Start();
        }

        public void StopCapture()
        {
            // Capture is nulled after disposal, so repeated calls and Dispose after StopCapture do
            // nothing.
            if (capture != null)
            {
                capture.Stop();
                capture.Dispose();
                capture = null;
            }
        }

        public void Dispose()
        {
            StopCapture();
        }
    }
}
