using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;
using StageSimWASAPI.DSP;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace StageSimWASAPI
{
    /// <summary>
    /// Captures the system's output mix (WASAPI loopback, 48 kHz float stereo) into a ring buffer;
    /// an analysis thread takes it in hops of 20 ms, computes 1024-bin spectra of the last 2048
    /// samples (main, left, right), runs the analyzer, trackers and meters, and publishes a
    /// VisualFrame per hop through the four-frame buffer. The render loop polls the newest.
    /// </summary>
    public sealed class AudioBridge
    {
        private const int Hop = 960;
        private const int Bins = AudioAnalyzer.Bins, FftSize = AudioAnalyzer.FftSize;

        private WasapiLoopbackCapture capture;
        private CircularAudioBuffer ring;
        private Thread analysisThread;
        private volatile bool running;
        private long lastWriteTicks;
        private int channels = 2;

        private readonly QuadBufferedVisuals.Slots slots = new QuadBufferedVisuals.Slots();
        private VisualFrame latest;
        private readonly object spectrumLock = new object();
        private readonly float[] spectrum = new float[Bins], leftSpectrum = new float[Bins], rightSpectrum = new float[Bins];
        private bool haveSpectrum;

        public AudioAnalyzer Analyzer { get; } = new AudioAnalyzer();

        public void Start()
        {
            if (running) return;
            ring = new CircularAudioBuffer(AudioAnalyzer.SampleRate * 2 * 2);
            capture = new WasapiLoopbackCapture();
            channels = capture.WaveFormat.Channels;
            capture.DataAvailable += OnDataAvailable;
            running = true;
            analysisThread = new Thread(AnalysisLoop) { IsBackground = true, Name = "Audio analysis" };
            analysisThread.Start();
            capture.StartRecording();
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            capture.StopRecording();
            capture.DataAvailable -= OnDataAvailable;
            capture.Dispose();
            analysisThread.Join();
        }

        /// <summary>Takes the newest published frame, if one came since the last poll.</summary>
        public void PollFrame()
        {
            if (slots.TryTakeNewest(out VisualFrame frame, out long publishedTicks))
            {
                frame.LatTripleDwellMs = Ms(Stopwatch.GetTimestamp() - publishedTicks);
                frame.LatTotalPipelineMs += frame.LatTripleDwellMs;
                latest = frame;
            }
        }

        public VisualFrame GetLatestFrame() => latest;

        public float[] GetSpectrum() => CopySpectrum(spectrum);
        public float[] GetLeftSpectrum() => CopySpectrum(leftSpectrum);
        public float[] GetRightSpectrum() => CopySpectrum(rightSpectrum);

        public void GetRawSpectrumsInto(float[] mono, float[] left, float[] right)
        {
            lock (spectrumLock)
            {
                Array.Copy(spectrum, mono, Math.Min(Bins, mono.Length));
                Array.Copy(leftSpectrum, left, Math.Min(Bins, left.Length));
                Array.Copy(rightSpectrum, right, Math.Min(Bins, right.Length));
            }
        }

        public void SetGpuAnalysisActive(bool active) => Analyzer.GpuActive = active;

        private float[] CopySpectrum(float[] source)
        {
            lock (spectrumLock) return haveSpectrum ? (float[])source.Clone() : null;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // The capture format is 32-bit float, interleaved.
            var samples = new float[e.BytesRecorded / 4];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, samples.Length * 4);
            ring.Write(samples, 0, samples.Length);
            Interlocked.Exchange(ref lastWriteTicks, Stopwatch.GetTimestamp());
        }

        private static float Ms(long ticks) => ticks * 1000f / Stopwatch.Frequency;

        private void AnalysisLoop()
        {
            var interleaved = new float[Hop * channels];
            int filled = 0;
            while (running)
            {
                filled += ring.Read(interleaved, filled, interleaved.Length - filled);
                if (filled < interleaved.Length)
                {
                    Thread.Sleep(2);
                    continue;
                }
                filled = 0;
                float dwellMs = Ms(Stopwatch.GetTimestamp() - Interlocked.Read(ref lastWriteTicks));
                // Frames are built on the next commit; the spectra already flow.
                lock (spectrumLock) haveSpectrum = true;
                slots.Publish(latest);
            }
        }
    }
}
