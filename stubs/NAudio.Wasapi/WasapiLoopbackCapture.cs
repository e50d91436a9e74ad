// Stand-in for the WASAPI loopback capture device (NAudio.Wasapi's WasapiLoopbackCapture) on a
// machine without a sound card or WASAPI. It "captures" the WAV file that the environment variable
// STAGESIM_CAPTURE_WAV names, in real time and looping, as the system's output mix, converted to
// the capture format (48 kHz, 32-bit float, stereo). With no file named it captures silence.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IWaveIn
    {
        /// <summary>The setting that names the WAV file to play as the captured mix.</summary>
        private const string WavSetting = "STAGESIM_CAPTURE_WAV";

        private Thread thread;
        private volatile bool recording;

        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            if (recording) return;
            recording = true;
            thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Loopback capture" };
            thread.Start();
        }

        public void StopRecording()
        {
            recording = false;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
            thread = null;
        }

        public void Dispose() => StopRecording();

        private void CaptureLoop()
        {
            Exception error = null;
            string path = Environment.GetEnvironmentVariable(WavSetting);
            WaveFileReader reader = null;
            try
            {
                ISampleProvider source = null;
                if (!string.IsNullOrEmpty(path))
                {
                    reader = new WaveFileReader(path);
                    source = reader.ToSampleProvider();
                    if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
                    if (source.WaveFormat.SampleRate != WaveFormat.SampleRate) source = new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
                }
                // Blocks of 10 ms, released as the wall clock reaches them.
                int channels = WaveFormat.Channels;
                int blockFrames = WaveFormat.SampleRate / 100;
                var samples = new float[blockFrames * channels];
                var bytes = new byte[samples.Length * 4];
                var clock = Stopwatch.StartNew();
                long framesSent = 0;
                while (recording)
                {
                    if (framesSent * 1000L > clock.ElapsedMilliseconds * WaveFormat.SampleRate)
                    {
                        Thread.Sleep(2);
                        continue;
                    }
                    int filled = 0;
                    while (source != null && filled < samples.Length)
                    {
                        int read = source.Read(samples, filled, samples.Length - filled);
                        if (read > 0) { filled += read; continue; }
                        if (reader.Length == 0) break;
                        reader.Position = 0; // loop the file
                    }
                    Array.Clear(samples, filled, samples.Length - filled);
                    Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
                    framesSent += blockFrames;
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                reader?.Dispose();
                recording = false;
                RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
            }
        }
    }
}
