// Stand-in for the CSCore audio library, which is for Windows and not served here. There is no
// sound card on these machines: WasapiLoopbackCapture "plays" the PCM WAV file named by the
// environment variable LOOPBACK_WAV and hands out its data as loopback capture would.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CSCore
{
    public class WaveFormat
    {
        /// <summary>
        /// Takes channels before bits per sample; CSCore's constructor takes sample rate, bits,
        /// then channels.
        /// </summary>
        public WaveFormat(int sampleRate, int channels, int bitsPerSample)
        {
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitsPerSample;
        }

        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public int BitsPerSample { get; private set; }
    }
}

namespace CSCore.SoundIn
{
    public class DataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public int Offset { get; set; }
        public int ByteCount { get; set; }
    }

    public class WasapiLoopbackCapture : IDisposable
    {
        private byte[] data;
        private Thread thread;
        private volatile bool stopped;

        public WaveFormat WaveFormat { get; private set; }
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public void Initialize()
        {
            string path = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("No audio device: LOOPBACK_WAV is not set");
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadBytes(12);  // "RIFF", size, "WAVE"
                while (data == null)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    byte[] chunk = reader.ReadBytes(size + (size & 1));
                    if (id == "fmt ")
                    {
                        WaveFormat = new WaveFormat(BitConverter.ToInt32(chunk, 4), BitConverter.ToInt16(chunk, 2), BitConverter.ToInt16(chunk, 14));
                    }
                    else if (id == "data")
                    {
                        data = new byte[size];
                        Array.Copy(chunk, data, size);
                    }
                }
            }
        }

        public void Start()
        {
            thread = new Thread(Play);
            thread.IsBackground = true;
            thread.Start();
        }

        // Hands the data out in blocks of about 10 ms at real-time pace, then nothing more.
        private void Play()
        {
            int bytesPerSecond = WaveFormat.SampleRate * WaveFormat.Channels * WaveFormat.BitsPerSample / 8;
            int block = Math.Max(1, bytesPerSecond / 100);
            Stopwatch clock = Stopwatch.StartNew();
            for (int offset = 0; offset < data.Length && !stopped; offset += block)
            {
                EventHandler<DataAvailableEventArgs> handler = DataAvailable;
                if (handler != null)
                {
                    handler(this, new DataAvailableEventArgs { Data = data, Offset = offset, ByteCount = Math.Min(block, data.Length - offset) });
                }
                long due = (offset + block) * 1000L / bytesPerSecond - clock.ElapsedMilliseconds;
                if (due > 0)
                {
                    Thread.Sleep((int)due);
                }
            }
        }

        public void Stop()
        {
            stopped = true;
            if (thread != null)
            {
                thread.Join();
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
