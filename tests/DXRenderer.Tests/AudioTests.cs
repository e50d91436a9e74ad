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
    /// <summary>The capture setting: the WAV file the loopback capture plays as the system's mix.</summary>
    private const string CaptureWav = "STAGESIM_CAPTURE_WAV";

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
    private static (VisualFrame frame, AudioBridge bridge) Run(string wav, float seconds, List<VisualFrame> frames = null)
    {
        Environment.SetEnvironmentVariable(CaptureWav, wav);
        var bridge = new AudioBridge();
        bridge.Start();
        try
        {
            // The clip's time counts from the first analysed hop, whenever the threads get going.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (bridge.GetSpectrum() == null && clock.Elapsed.TotalSeconds < 10) Thread.Sleep(5);
            clock.Restart();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(20);
                bridge.PollFrame();
                frames?.Add(bridge.GetLatestFrame());
            }
            return (bridge.GetLatestFrame(), bridge);
        }
        finally
        {
            bridge.Stop();
            Environment.SetEnvironmentVariable(CaptureWav, null);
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
        var (frame, bridge) = Run(wav, 5f);
        Assert.InRange(frame.BPM, 116f, 124f);
        Assert.True(frame.TempoConfidence >= 0.2f);
        Assert.True(frame.BeatCount >= 2, "beats counted: " + frame.BeatCount);
        Assert.True(bridge.Analyzer.BeatCount >= frame.BeatCount);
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
        var (frame, bridge) = Run(null, 1.8f);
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

    [Fact]
    public void LookFollowsTheMusicIntoADrop()
    {
        // Two seconds of quiet beats (-30 dB), then loud ones (-6 dB).
        var noise = new Random(2);
        string wav = MakeWav("drop", 6.5f, (i, c) => (i < 2 * Rate ? 0.03f : 0.5f) * ((i % (Rate / 2) < 2400 ? (float)Math.Sin(2 * Math.PI * 55 * i / Rate) : 0f) + (float)(noise.NextDouble() - 0.5)));
        var frames = new List<VisualFrame>();
        Run(wav, 6f, frames);
        // The frames before the music first gets loud, so a late analysis under load still counts.
        var quiet = frames.TakeWhile(f => f.Overall < 0.6f).Where(f => f.Overall > 0f).ToList();
        var drop = frames.Where(f => f.Section == 2).ToList();
        Assert.NotEmpty(quiet);
        Assert.NotEmpty(drop);
        Assert.All(quiet, f => Assert.Equal(0, f.Section));
        Assert.Contains(frames, f => f.TriggerEffectBurst > 0.5f && f.EffectBurstType == 3 && f.ShouldChangeEffectMode > 0.5f);
        Assert.True(drop.Average(f => f.Brightness) > quiet.Average(f => f.Brightness) + 0.2f);
        Assert.True(drop.Last().SectionHueCenter != quiet.Last().SectionHueCenter);
        // Colours are 0..1 (the HUD turns them into bytes), hues wrap into 0..1.
        Assert.All(frames, f => Assert.All(new[] { f.ColorR, f.ColorG, f.ColorB, f.Color2R, f.Color2G, f.Color2B, f.Color3R, f.Color3G, f.Color3B, f.BaseHue },
            v => Assert.InRange(v, 0f, 1f)));
    }

    [Fact]
    public void AnUnreadableCaptureIsLoggedAndLeavesNoAudio()
    {
        string missing = Path.Combine(Path.GetTempPath(), "audio-test-missing-" + Guid.NewGuid() + ".wav");
        Environment.SetEnvironmentVariable(CaptureWav, missing);
        var bridge = new AudioBridge();
        bridge.Start();
        Thread.Sleep(300);
        bridge.PollFrame();
        bridge.Stop();
        Environment.SetEnvironmentVariable(CaptureWav, null);
        Assert.Null(bridge.GetSpectrum());
        string log = File.ReadAllText(Path.Combine(DebugLogger.LogDirectory, "rendering.log"));
        Assert.Contains(Path.GetFileName(missing), log);
    }

    // ---- The rules underneath ----

    private static float[] Tone(float hz, float amplitude, int count, float harmonic3 = 0f)
        => Enumerable.Range(0, count).Select(i => Sine(i, hz, amplitude) + Sine(i, 3 * hz, harmonic3)).ToArray();

    private static float PeakDb(float[] block, int from) => 20f * (float)Math.Log10(block.Skip(from).Max(Math.Abs));

    [Fact]
    public void GateOpensAboveItsOpenThresholdAndClosesBelowItsThreshold()
    {
        // Closes below -40 dB, opens above -34 dB, 20 dB of attenuation when closed.
        var gate = new Gate(thresholdDb: -40f, openThresholdDb: 6f, attackMs: 1f, releaseMs: 5f, rangeDb: -20f);
        gate.Prepare(Rate, 4800);
        float[] Run(float db)
        {
            var input = Tone(1000f, (float)Math.Pow(10, db / 20), 4800);
            var output = new float[input.Length];
            gate.Process(input, output);
            return output;
        }
        Assert.InRange(PeakDb(Run(-37f), 2400), -57.5f, -56.5f);  // between the thresholds, closed: stays closed
        Assert.InRange(PeakDb(Run(-30f), 2400), -30.5f, -29.5f);  // above the open threshold: opens
        Assert.InRange(PeakDb(Run(-37f), 2400), -37.5f, -36.5f);  // between the thresholds, open: stays open
        Assert.InRange(PeakDb(Run(-45f), 2400), -65.5f, -64.5f);  // below the threshold: closes
    }

    [Fact]
    public void CompressorReducesOnlyAboveItsThresholdByItsRatio()
    {
        var compressor = new Compressor(thresholdDb: -20f, ratio: 4f, attackMs: 0.05f, releaseMs: 500f, makeupGainDb: 2f, kneeDb: 0f);
        compressor.Prepare(Rate, 9600);
        var quiet = Tone(1000f, 0.05f, 9600);              // -26 dB: below the threshold
        var output = new float[quiet.Length];
        compressor.Process(quiet, output);
        Assert.InRange(PeakDb(output, 4800), -24.2f, -23.8f); // only the 2 dB makeup
        var loud = Tone(1000f, 0.4f, 9600);                // -8 dB: 12 dB over, 3 dB through
        compressor.Process(loud, output);
        Assert.InRange(PeakDb(output, 4800), -15.5f, -14.5f); // -20 + 3 + 2
    }

    [Fact]
    public void StereoChainKeepsEachChannelsDynamicsApart()
    {
        // A loud left channel must not open the gates or drive the compressors of a quiet right one.
        var stereo = new GainStagingChain();
        var mono = new GainStagingChain();
        stereo.Prepare(Rate, 960);
        mono.Prepare(Rate, 960);
        float[] loud = Tone(1000f, 0.5f, 960), quiet = Tone(1000f, 0.001f, 960);
        float[] left = new float[960], right = new float[960], alone = new float[960];
        for (int hop = 0; hop < 10; hop++)
        {
            stereo.ProcessStereo(loud, quiet, left, right);
            mono.Process(quiet, alone);
        }
        Assert.Equal(alone, right);
    }

    [Fact]
    public void RoomReadsADryHitAsSmallAndItsEchoesFadeAfterwards()
    {
        var room = new RoomEstimator();
        var bands = new float[8];
        void Frame(float transient, float band)
        {
            for (int b = 0; b < 8; b++) bands[b] = band;
            room.Update(0.02f, bands, transient, 0.1f);
        }
        // A hit, an echo 80 ms after it, and bands falling 2 dB a frame: 100 dB/s, a T60 of 0.6 s.
        for (int frame = 0; frame < 30; frame++) Frame(frame == 0 ? 1f : frame == 4 ? 0.5f : 0f, 0.5f * (float)Math.Pow(10, -0.1 * frame));
        Assert.True(room.RoomSize < 0.4f, "room size " + room.RoomSize); // smaller than where it starts
        float echoes = room.EchoDensity;
        Assert.True(echoes > 0f);
        for (int frame = 0; frame < 100; frame++) Frame(0f, 0f);
        Assert.True(room.EchoDensity < echoes * 0.6f, "echo density " + room.EchoDensity); // 2 s at 0.35/s
    }

    [Fact]
    public void TempoNeedsARegularPulseForConfidenceAndOnsetsToPlaceBeats()
    {
        TempoTracker Feed(Func<int, float> strength, bool onsets)
        {
            var tracker = new TempoTracker();
            for (int hop = 1; hop <= 400; hop++) // 8 s at 50 hops a second
            {
                float t = hop * 0.02f, s = strength(hop);
                tracker.RegisterOnsetStrength(s, t);
                if (onsets && hop % 25 == 0) tracker.RegisterOnset(t);
                tracker.Update(t);
            }
            return tracker;
        }
        var pulse = Feed(hop => hop % 25 == 0 ? 1f : 0f, onsets: true); // every 0.5 s: 120 BPM
        Assert.InRange(pulse.BPM, 118f, 122f);
        Assert.True(pulse.Confidence >= 0.2f);
        Assert.InRange(pulse.BeatCount, 8, 14);
        var unanchored = Feed(hop => hop % 25 == 0 ? 1f : 0f, onsets: false);
        Assert.True(unanchored.Confidence >= 0.2f);
        Assert.Equal(0, unanchored.BeatCount);
        var silent = Feed(hop => 0f, onsets: true);
        Assert.Equal(0f, silent.Confidence);
        Assert.Equal(0f, silent.BPM);
        Assert.Equal(0, silent.BeatCount);
    }

    [Fact]
    public void StreamTrackerFollowsPitchesAndHarmonicityAndClearsFadedStreams()
    {
        var tracker = new StreamTracker();
        var spectrum = new float[1024];
        void Peak(float hz, float magnitude)
        {
            int bin = (int)Math.Round(hz / AudioAnalyzer.BinHz);
            spectrum[bin] = magnitude;
            spectrum[bin - 1] = spectrum[bin + 1] = magnitude * 0.4f;
        }
        Peak(234.375f, 0.3f);                  // bin 10, with harmonics at bins 20 and 30
        Peak(468.75f, 0.1f);
        Peak(703.125f, 0.05f);
        Peak(3000f, 0.2f);                     // a separate pitch
        for (int i = 0; i < 50; i++) tracker.Update(spectrum, AudioAnalyzer.BinHz, 0.02f);
        int low = Array.FindIndex(tracker.StreamF0, f => Math.Abs(f - 234.375f) < 2f);
        int high = Array.FindIndex(tracker.StreamF0, f => Math.Abs(f - 3000f) < 12f);
        Assert.True(low >= 0 && high >= 0, string.Join(", ", tracker.StreamF0));
        Assert.InRange(tracker.StreamHarm[low], 0.6f, 0.7f);   // two of the three other peaks are its harmonics
        Assert.True(tracker.StreamStab[low] > 0.5f);
        Assert.True(tracker.StreamEnergy[low] > tracker.StreamEnergy[high]);

        Array.Clear(spectrum, 0, spectrum.Length);
        for (int i = 0; i < 100; i++) tracker.Update(spectrum, AudioAnalyzer.BinHz, 0.02f);
        Assert.Equal(0, tracker.ActiveStreams);
    }

    [Fact]
    public void EnfTrackerFindsTheMainsGridAndItsDeviation()
    {
        EnfTracker Hum(float hz)
        {
            var enf = new EnfTracker();
            var noise = new Random(3);
            var block = Enumerable.Range(0, Rate * 3).Select(i => Sine(i, hz, 0.01f) + Sine(i, 2 * hz, 0.002f) + (float)(noise.NextDouble() - 0.5) * 0.001f).ToArray();
            enf.Process(block);
            return enf;
        }
        var europe = Hum(50f);
        Assert.Equal(1, europe.Region);
        Assert.InRange(europe.Amp, 0.008f, 0.011f);
        Assert.InRange(europe.HarmAmp, 0.0015f, 0.0025f);
        Assert.InRange(europe.FreqDevHz, -0.02f, 0.02f);
        var america = Hum(60.5f);
        Assert.Equal(2, america.Region);
        Assert.InRange(america.FreqDevHz, 0.4f, 0.6f);
        var none = new EnfTracker();
        none.Process(new float[Rate * 2]);
        Assert.Equal(0, none.Region);
    }

    [Fact]
    public void MetersReadLoudnessAndDistortionOfASine()
    {
        // BS.1770: a 1 kHz sine peaking at -20 dBFS in both channels reads about -20 LUFS.
        var loudness = new LoudnessMeter();
        var sine = Tone(1000f, 0.1f, Rate);
        for (int hop = 0; hop < 50; hop++) loudness.Process(sine.AsSpan(hop * 960, 960), sine.AsSpan(hop * 960, 960));
        Assert.InRange(loudness.Momentary, -20.5f, -19.5f);
        var silence = new float[960];
        for (int hop = 0; hop < 50; hop++) loudness.Process(silence, silence);
        Assert.Equal(-70f, loudness.Momentary);
        Assert.InRange(loudness.Integrated, -21f, -19.5f); // the silent windows stay out of the integrated value

        // A 937.5 Hz sine (bin 40 of 2048) with a third harmonic at a tenth of it: 10 % THD.
        var thd = new THDMeter(2048);
        thd.Prepare(Rate, 2048);
        thd.Process(Tone(937.5f, 0.5f, 2048, harmonic3: 0.05f), Span<float>.Empty);
        Assert.InRange(thd.THDPercentage, 9.5f, 10.5f);
    }
}
