/*
 * Exercises the speaker server on the loopback interface: each test writes a short WAV for the
 * capture class to play, runs Broadcast's listener, announcer or USB player, and acts as the phone
 * with UDP or TCP sockets, checking received bytes, Broadcast's static lists and the log. Each
 * test gets its own temporary working directory, and Dispose stops threads and captures and clears
 * shared state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DotNet.Utilities;
using MobilePhoneSpeaker;
using Xunit;

// All tests share Broadcast's static state and fixed ports, so they run in this one class, one at a time.
public class JobTests : IDisposable
{
    /// <summary>
    /// license.xml and the Log folder are resolved against the working directory, which the
    /// constructor points here.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string oldDir = Environment.CurrentDirectory;
    readonly IPEndPoint server = new IPEndPoint(IPAddress.Loopback, 17955);
    Thread listener;

    public JobTests()
    {
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
        Broadcast.broadCastPort = 17955;
    }

    public void Dispose()
    {
        if (listener != null)
        {
            // The flag is set before the one-byte datagram, so the listener finds it set when that
            // datagram arrives; Join then waits for its thread.
            Broadcast.stopListen = true;
            using (UdpClient wake = new UdpClient())
            {
                wake.Send(new byte[1], 1, server);
            }
            listener.Join();
        }
        foreach (CaputureSoundCard cap in Broadcast.soundCardList)
        {
            cap.soundCard.StopCapture();
        }
        Broadcast.soundCardList.Clear();
        Broadcast.playThreadList.Clear();
        Broadcast.mobilePhoneLists.Clear();
        Broadcast.mobilePhoneBrandLists.Clear();
        Usb.readyOnCellPhone = false;
        Environment.CurrentDirectory = oldDir;
        Directory.Delete(dir, true);
    }

    // Writes a WAV of 8 kHz, 16-bit mono for the stand-in sound card to play; returns its samples.
    byte[] PlayWav(int milliseconds)
    {
        // 16 bytes per millisecond at 16000 bytes per second, so 300 ms gives 4800 bytes; values
        // cycle through 0 to 250, so a lost, repeated or shifted block fails the equality checks.
        byte[] samples = Enumerable.Range(0, milliseconds * 16).Select(i => (byte)(i % 251)).ToArray();
        string path = Path.Combine(dir, "loopback.wav");
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size: 4 bytes of WAVE, 24 of fmt chunk and 8 of data header make the 36.
            w.Write(36 + samples.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            // PCM, 1 channel, 8000 Hz, 16000 bytes per second, block align 2, 16 bits; channels,
            // rate and bits are read back at fmt offsets 2, 4 and 14.
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length);
            w.Write(samples);
        }
        // Read by each Initialize call, so the file must exist before anything starts capturing.
        Environment.SetEnvironmentVariable("LOOPBACK_WAV", path);
        return samples;
    }

    static Thread Start(ParameterizedThreadStart job, object argument)
    {
        Thread thread = new Thread(job);
        thread.IsBackground = true;
        thread.Start(argument);
        return thread;
    }

    static UdpClient Phone(int port)
    {
        UdpClient phone = new UdpClient(port);
        // A lost packet then fails with a SocketException after 5 seconds instead of hanging.
        phone.Client.ReceiveTimeout = 5000;
        return phone;
    }

    static byte[] Receive(UdpClient phone, int length)
    {
        IPEndPoint from = null;
        byte[] got = new byte[0];
        // Whole datagrams are appended, so the result can exceed length; Receive(phone, 1) just
        // waits for the first one.
        while (got.Length < length)
        {
            got = got.Concat(phone.Receive(ref from)).ToArray();
        }
        return got;
    }

    UdpClient ListeningPhone()
    {
        listener = Start(Broadcast.ListenRequest, "127.0.0.1");
        // Gives the listener time to bind before the phone sends; the phone socket takes port
        // 17960, where audio is sent.
        Thread.Sleep(300);
        return Phone(SoundCard.phoneAudioPort);
    }

    void Send(UdpClient phone, string message)
    {
        byte[] bytes = Encoding.Default.GetBytes(message);
        phone.Send(bytes, bytes.Length, server);
    }

    string Log()
    {
        return File.ReadAllText(Path.Combine(dir, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log"));
    }

    string Announcement(int port)
    {
        Broadcast.stopBroadcastIP = false;
        Thread thread = Start(Broadcast.BroadcastIPaddress, "127.0.0.1");
        Thread.Sleep(300);
        try
        {
            using (UdpClient phone = Phone(port))
            {
                return Encoding.Default.GetString(Receive(phone, 1));
            }
        }
        finally
        {
            // Stops and joins the announcer even when receiving fails, so the next call starts a
            // fresh one.
            Broadcast.stopBroadcastIP = true;
            thread.Join();
        }
    }

    [Fact]
    public void AnnouncesTheServerOn17950OrOn17951WhenThatIsTaken()
    {
        PlayWav(300);
        // The message reads ip-port&rate!channels@bits#host, the format values coming from the 8
        // kHz mono 16-bit WAV.
        Assert.Equal("NorlelioSpeakerBroadcast:127.0.0.1-17955&8000!1@16#" + Dns.GetHostName(), Announcement(17950));
        // Holding 17950 open here sends the next announcement to 17951.
        using (Phone(17950))
        {
            Assert.StartsWith("NorlelioSpeakerBroadcast:127.0.0.1-17955&", Announcement(17951));
        }
    }

    [Fact]
    public void RequestSendsTheSoundToThePhoneOnceAndListsIt()
    {
        byte[] samples = PlayWav(300);
        using (UdpClient phone = ListeningPhone())
        {
            Send(phone, "nolanqqbf&Pixel");
            // A repeated request must still leave one list entry, one capture and one copy of the
            // sound at the phone.
            Send(phone, "nolanqqbf&Pixel");
            Assert.Equal(samples, Receive(phone, samples.Length));
            Assert.Equal(new[] { "127.0.0.1" }, Broadcast.mobilePhoneLists);
            Assert.Equal(new[] { "Pixel" }, Broadcast.mobilePhoneBrandLists);
            Assert.Single(Broadcast.soundCardList);
        }
    }

    [Fact]
    public void StopEndsThePhonesSoundAndUnlistsIt()
    {
        PlayWav(2000);
        using (UdpClient phone = ListeningPhone())
        {
            Send(phone, "nolanqqbf&Pixel");
            Receive(phone, 1);
            Send(phone, "norlelioStopPlay&Pixel");
            Thread.Sleep(300);
            Assert.Empty(Broadcast.mobilePhoneLists);
            Assert.Empty(Broadcast.mobilePhoneBrandLists);
            // Drains blocks sent before the stop took effect; at 10 ms a block, a running capture
            // would add about 30 more in the next 300 ms.
            while (phone.Available > 0)
            {
                Receive(phone, 1);
            }
            Thread.Sleep(300);
            Assert.Equal(0, phone.Available);
        }
    }

    [Fact]
    public void UsbPlayWritesTheSoundToTheForwardedPortOrLogsWhenNothingListens()
    {
        byte[] samples = PlayWav(300);
        Usb.readyOnCellPhone = true;
        // Listening starts first so PlayVoiceByUsb can connect; the connection waits in the
        // backlog until AcceptTcpClient.
        TcpListener phone = new TcpListener(IPAddress.Loopback, 17970);
        phone.Start();
        try
        {
            Broadcast.PlayVoiceByUsb(17970);
            using (TcpClient connection = phone.AcceptTcpClient())
            {
                connection.ReceiveTimeout = 5000;
                Assert.Equal(samples, new BinaryReader(connection.GetStream()).ReadBytes(samples.Length));
            }
        }
        finally
        {
            phone.Stop();
        }
        // Nothing listens on 17971, so the connection fails and the error is expected in today's
        // log with the port.
        Broadcast.PlayVoiceByUsb(17971);
        Assert.Contains("play voice by usb:17971", Log());
    }

    [Fact]
    public void ServerInformationJoinsTheCardsAddresses()
    {
        PlayWav(300);
        ArrayList cards = new ArrayList { new NetCard { Ipaddress = "127.0.0.1" }, new NetCard { Ipaddress = "127.0.0.2" } };
        Assert.StartsWith("NorlelioSpeakerBroadcast:127.0.0.1,127.0.0.2-17955&8000!1@16#", Broadcast.GetSendMsg(cards));
    }

    /// <summary>
    /// No file, a wrong code and malformed XML must each give an unregistered status rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("<License><RegCode>0123456789ABCDEF0123456789ABCDEF</RegCode></License>")]
    [InlineData("<License><RegCode>")]
    public void LicenceIsRefusedWithoutTheRightCode(string license)
    {
        if (license != null)
        {
            File.WriteAllText("license.xml", license);
        }
        Assert.False(new Register().GetRegisterStatus());
    }

    [Fact]
    public void MachineCodeAndLicenceDigestsAreHex()
    {
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", new Machine().GetSHA1MachineCode("abc"));
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encrypt.MD5("abc"));
    }

    [Fact]
    public void LogWritesBothKindsOfEntryButNoThreadAbort()
    {
        LogTool.WriteLog("with exception", new InvalidOperationException("boom"));
        LogTool.WriteLog("without exception", null);
        // Thread.Abort needs .NET Framework; on .NET Core and later it throws
        // PlatformNotSupportedException.
        Thread aborted = new Thread(() =>
        {
            try
            {
                Thread.Sleep(Timeout.Infinite);
            }
            catch (ThreadAbortException e)
            {
                LogTool.WriteLog("aborted", e);
            }
        });
        aborted.Start();
        Thread.Sleep(100);
        aborted.Abort();
        aborted.Join();
        string log = Log();
        Assert.Contains("boom", log);
        Assert.Contains("with exception", log);
        Assert.Contains("without exception", log);
        Assert.DoesNotContain("aborted", log);
    }
}
