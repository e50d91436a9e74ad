using NAudio.Wave;
using StageSimWASAPI;
using StageSimWASAPI.DSP;
using Xunit;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace DXRenderer.Tests;

/// <summary>
/// The audio side as the main window drives it: a WAV file made here is named by the capture
/// setting, an AudioBridge is started and polled once a frame; then the rules underneath.
/// </summary>
[Collection("Audio capture")]
public class AudioTests
{
    private const int Rate = 48000;

    public AudioTests() => App.Startup.Initialize();

    /// <summary>Writes a 48 kHz float stereo WAV of the given length, from sample(frame, channel).</summary>
    private static string MakeWav(string name, float seconds, Func<int, int, float> sample)
    {
        string path = Path.Combine(Path.GetTempPath(), "audio-test-" + name + ".wav");
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        int frames = (int)(seconds * Rate);
        var block = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            block[2 * i] = sample(i, 0);
            block[2 * i + 1] = sample(i, 1);
        }
        writer.WriteSamples(block, 0, block.Length);
        return path;
    }

    /// <summary>Plays the file (or silence for null) through a started bridge, polling every 20 ms.</summary>
    private static (VisualFrame frame, AudioBridge bridge) Run(string wav, float seconds)
    {
        Environment.SetEnvironmentVariable(WasapiLoopbackCapture.WavSetting, wav);
        var bridge = new AudioBridge();
        bridge.Start();
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(20);
                bridge.PollFrame();
            }
            return (bridge.GetLatestFrame(), bridge);
        }
        finally
        {
            bridge.Stop();
            Environment.SetEnvironmentVariable(WasapiLoopbackCapture.WavSetting, null);
        }
    }

    private static float Sine(int i, float hz, float amplitude) => amplitude * (float)Math.Sin(2 * Math.PI * hz * i / Rate);

    private static int ArgMax(float[] values) => Array.IndexOf(values, values.Max());

    [Fact]
    public void ClickTrackGivesItsTempoAndCountsBeats()
    {
        // 120 BPM: a 5 ms noise burst every 0.5 s.
        var noise = new Random(1);
        string wav = MakeWav("click", 2f, (i, c) => i % (Rate / 2) < 240 ? (float)(noise.NextDouble() * 2 - 1) * 0.8f : 0f);
        var (frame, bridge) = Run(wav, 4.5f);
        Assert.InRange(frame.BPM, 116f, 124f);
        Assert.True(frame.TempoConfidence >= 0.2f);
        Assert.True(frame.BeatCount >= 2, "beats counted: " + frame.BeatCount);
        Assert.InRange(bridge.Analyzer.BeatCount, frame.BeatCount, frame.BeatCount + 1);
        Assert.InRange(bridge.Analyzer.Bpm, 116f, 124f);
    }

    [Fact]
    public void ToneLandsInItsBandAndSpectrumBin()
    {
        string wav = MakeWav("tone", 1f, (i, c) => Sine(i, 1000f, 0.5f));
        var (frame, bridge) = Run(wav, 0.8f);
        // 1 kHz is in the mid band (500 Hz - 2 kHz) and near bin 1000 / 23.4375 = 42.7.
        Assert.Equal(3, frame.DominantBand);
        Assert.InRange(frame.Band3, 0.4f, 0.6f);
        Assert.True(frame.Band1 < 0.05f && frame.Band6 < 0.05f);
        Assert.Equal(3, ArgMax(bridge.Analyzer.CpuBands));
        Assert.InRange(bridge.Analyzer.CpuSpectralCentroid, 800f, 1200f);
        foreach (float[] spectrum in new[] { bridge.GetSpectrum(), bridge.GetLeftSpectrum(), bridge.GetRightSpectrum() })
        {
            Assert.Equal(1024, spectrum.Length);
            Assert.InRange(ArgMax(spectrum), 42, 43);
        }
        var raw = new[] { new float[1024], new float[1024], new float[1024] };
        bridge.GetRawSpectrumsInto(raw[0], raw[1], raw[2]);
        Assert.All(raw, r => Assert.InRange(ArgMax(r), 42, 43));
        Assert.Equal(0f, frame.IsSilent);
    }

    [Fact]
    public void NoCapturedSoundIsSilence()
    {
        var (frame, bridge) = Run(null, 1.6f);
        Assert.NotEqual(0f, frame.IsSilent);
        Assert.True(bridge.Analyzer.IsSilent);
        Assert.Equal(10, frame.Section); // the section table's SILENCE
        Assert.Equal(0f, frame.Overall);
        Assert.All(bridge.GetSpectrum(), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void LeftOnlyAudioMovesTheBalanceLeft()
    {
        string wav = MakeWav("left", 1f, (i, c) => c == 0 ? Sine(i, 440f, 0.5f) : 0f);
        var (frame, bridge) = Run(wav, 0.8f);
        Assert.True(frame.StereoBalance < -0.9f, "balance " + frame.StereoBalance);
        Assert.True(frame.LeftEnergy > 0.8f && frame.RightEnergy == 0f);
        Assert.Equal(0f, frame.PhaseCorrelationDSP);
        Assert.All(bridge.GetRightSpectrum(), v => Assert.Equal(0f, v));
    }
}
