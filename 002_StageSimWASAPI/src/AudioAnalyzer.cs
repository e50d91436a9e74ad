using System;
using Mathematics;

namespace StageSimWASAPI
{
    /// <summary>
    /// Turns each analysis hop (a 1024-bin magnitude spectrum of the last 2048 samples and the hop's
    /// own mono samples) into the music features that the lighting brain and the visual frames
    /// read: bands, centroid, clarity, level, envelope, flux, transients, onsets, kicks, tempo (with
    /// TempoTracker), key and chord. When the GPU analyses the same spectra, its features replace
    /// the CPU's band, centroid, clarity, envelope, level and flux values.
    /// </summary>
    public sealed class AudioAnalyzer
    {
        public const int SampleRate = 48000;
        public const int FftSize = 2048;
        public const int Bins = FftSize / 2;
        public const float BinHz = SampleRate / (float)FftSize;

        // Sub, bass, low mid, mid, high mid, presence, brilliance, air.
        private static readonly float[] BandEdgesHz = { 20f, 60f, 250f, 500f, 2000f, 4000f, 6000f, 12000f, 20000f };
        // The window keeps sqrt(0.397) of a sine's power (Hamming), so dividing by it makes a
        // full-scale sine read 1 in its band.
        private const float WindowPowerGain = 0.63f;
        private const float SilenceDb = -60f;
        private const float SilenceHoldSeconds = 1f;

        public float InputGain { get; set; } = 1f;

        // CPU features
        public float[] CpuBands { get; } = new float[8];
        public float CpuSpectralCentroid { get; private set; }
        public float CpuEnvelope { get; private set; }
        public float CpuSpectralClarity { get; private set; }
        public float CpuEnergy { get; private set; }
        public float CpuSpectralFlux { get; private set; }

        // GPU features, used while GpuActive
        private readonly float[] gpuBands = new float[8];
        private float gpuCentroid, gpuClarity, gpuEnv, gpuLevelEnv, gpuFlux;
        public bool GpuActive { get; set; }

        // Features as the brain reads them
        public float[] Bands => GpuActive ? gpuBands : CpuBands;
        public float SpectralCentroid => GpuActive ? gpuCentroid : CpuSpectralCentroid;
        public float SpectralClarity => GpuActive ? gpuClarity : CpuSpectralClarity;
        public float Envelope => GpuActive ? gpuEnv : CpuEnvelope;
        /// <summary>Overall loudness, 0 at -60 dBFS and below, 1 at 0 dBFS.</summary>
        public float Energy => GpuActive ? gpuLevelEnv : CpuEnergy;
        /// <summary>Rise of the spectrum since the last hop, as a share of its magnitude (0..1).</summary>
        public float SpectralFlux => GpuActive ? gpuFlux : CpuSpectralFlux;
        /// <summary>Short-term crest factor, 0 for a steady sine (3 dB) up to 1 at 18 dB.</summary>
        public float Dynamics { get; private set; }
        /// <summary>How far the flux stands above its recent average (0..1).</summary>
        public float Transient { get; private set; }
        public bool IsSilent { get; private set; }
        /// <summary>An onset in this hop.</summary>
        public bool BeatDetected { get; private set; }
        /// <summary>A beat of the tempo grid in this hop.</summary>
        public bool TempoBeat { get; private set; }
        public bool KickDetected { get; private set; }
        public float KickLevel { get; private set; }
        /// <summary>Share of recent kicks that fell on the tempo grid.</summary>
        public float KickConfidence { get; private set; }
        public float BeatIntensity { get; private set; }
        public float BeatAnticipation { get; private set; }
        public float LevelDb { get; private set; } = -200f;
        public float PeakDb { get; private set; } = -200f;

        public TempoTracker Tempo { get; } = new TempoTracker();
        public float Bpm => Tempo.BPM;
        public float TempoConfidence => Tempo.Confidence;
        public int BeatCount => Tempo.BeatCount;

        // Key from the long-term pitch-class profile, chord from the current one; roots 0..11 from
        // C, -1 for none.
        public int KeyRoot { get; private set; } = -1;
        public bool KeyIsMinor { get; private set; }
        public float KeyConfidence { get; private set; }
        public int ChordRoot { get; private set; } = -1;
        public bool ChordIsMinor { get; private set; }
        public float ChordConfidence { get; private set; }

        private readonly float[] previous = new float[Bins];
        private readonly float[] chroma = new float[12];
        private readonly float[] keyChroma = new float[12];
        private readonly int[] pitchClass = new int[Bins];
        private float lastTime = -1f, fluxAverage, silentSeconds, lastOnset = -1f, lastKick = -1f;

        public AudioAnalyzer()
        {
            // Bins between 200 Hz and 5 kHz belong to the pitch class of their centre; others none
            // (lower, a bin spans several semitones and drums dominate).
            for (int i = 0; i < Bins; i++)
            {
                float hz = i * BinHz;
                pitchClass[i] = hz < 200f || hz > 5000f ? -1 : ((int)Math.Round(12.0 * Math.Log(hz / 261.63, 2)) % 12 + 12) % 12;
            }
        }

        /// <summary>Amplitude of one of the eight bands of a spectrum; a sine at amplitude A reads A.</summary>
        public static float BandAmplitude(float[] spectrum, int band)
        {
            float sum = 0f;
            int end = Math.Min(Bins, (int)(BandEdgesHz[band + 1] / BinHz));
            for (int i = (int)(BandEdgesHz[band] / BinHz); i < end; i++) sum += spectrum[i] * spectrum[i];
            return MathF.Sqrt(sum) / WindowPowerGain;
        }

        public void ApplyGpuFeatures(float[] bands8, float centroid, float clarity, float env, float levelEnv, float fluxTotal)
        {
            if (bands8 != null) Array.Copy(bands8, gpuBands, Math.Min(8, bands8.Length));
            gpuCentroid = centroid;
            gpuClarity = clarity;
            gpuEnv = env;
            gpuLevelEnv = levelEnv;
            gpuFlux = fluxTotal;
        }

        /// <summary>Analyses one hop: spectrum holds Bins magnitudes, hop the new mono samples, time is
        /// the audio clock in seconds.</summary>
        public void Process(float[] spectrum, ReadOnlySpan<float> hop, float time)
        {
            float dt = lastTime < 0f ? hop.Length / (float)SampleRate : time - lastTime;
            lastTime = time;
            float gain = InputGain;

            for (int b = 0; b < 8; b++) CpuBands[b] = MathUtils.Saturate(BandAmplitude(spectrum, b) * gain);

            // Centroid (power-weighted, so the window's far side lobes do not pull it up), flatness
            // (clarity is its complement), flux and low-band flux over bins 1..
            float weighted = 0f, total = 0f, logSum = 0f, power = 0f, rise = 0f, lowRise = 0f, lowTotal = 0f;
            Array.Clear(chroma, 0, 12);
            for (int i = 1; i < Bins; i++)
            {
                float m = spectrum[i] * gain;
                weighted += m * m * i * BinHz;
                total += m;
                logSum += MathF.Log(m * m + 1e-12f);
                power += m * m;
                float up = Math.Max(0f, m - previous[i]);
                rise += up;
                if (i <= 8) { lowRise += up; lowTotal += m; }
                if (pitchClass[i] >= 0) chroma[pitchClass[i]] += m * m;
                previous[i] = m;
            }
            CpuSpectralCentroid = total > 1e-6f ? weighted / power : 0f;
            CpuSpectralClarity = MathUtils.Saturate(1f - MathF.Exp(logSum / (Bins - 1)) / (power / (Bins - 1) + 1e-12f));
            float flux = rise / Math.Max(total, 0.01f);
            float lowFlux = lowRise / Math.Max(lowTotal, 0.01f);
            CpuSpectralFlux = flux;

            // Level, loudness, envelope, crest and silence from the hop's samples.
            float sumSq = 0f, peak = 0f;
            foreach (float s in hop) { sumSq += s * s; peak = Math.Max(peak, Math.Abs(s)); }
            float rms = MathF.Sqrt(sumSq / Math.Max(1, hop.Length)) * gain;
            peak *= gain;
            LevelDb = 20f * MathF.Log10(rms + 1e-10f);
            PeakDb = 20f * MathF.Log10(peak + 1e-10f);
            CpuEnergy = MathUtils.Saturate((LevelDb - SilenceDb) / -SilenceDb);
            CpuEnvelope = CpuEnergy > CpuEnvelope ? CpuEnvelope + (CpuEnergy - CpuEnvelope) * 0.5f : CpuEnvelope * MathF.Exp(-dt * 3f);
            if (rms > 1e-6f) Dynamics += (MathUtils.Saturate((PeakDb - LevelDb - 3f) / 15f) - Dynamics) * MathUtils.Saturate(dt * 2f);
            silentSeconds = LevelDb < SilenceDb ? silentSeconds + dt : 0f;
            IsSilent = silentSeconds >= SilenceHoldSeconds;

            // Onsets: flux well above its recent average, at most one per 100 ms.
            Transient = MathUtils.Saturate((flux - fluxAverage) * 2f);
            BeatDetected = LevelDb > SilenceDb && flux > fluxAverage * 1.5f + 0.05f && (lastOnset < 0f || time - lastOnset > 0.1f);
            fluxAverage += (flux - fluxAverage) * MathUtils.Saturate(dt * 4f);
            if (BeatDetected)
            {
                lastOnset = time;
                BeatIntensity = Math.Max(BeatIntensity, MathUtils.Saturate(0.5f + Transient * 0.5f));
            }
            KickDetected = lowFlux > 0.3f && CpuBands[0] + CpuBands[1] > 0.02f && (lastKick < 0f || time - lastKick > 0.15f);
            // The beat grid locks to kicks, or to any onset while no kick came for 2 s.
            if (KickDetected || (BeatDetected && (lastKick < 0f || time - lastKick > 2f))) Tempo.RegisterOnset(time);
            if (KickDetected)
            {
                // Kicks within 80 ms of a grid beat count as on the beat.
                lastKick = time;
                float offGrid = Math.Min(Math.Abs(time - Tempo.LastBeatTime), Math.Abs(Tempo.NextBeatTime - time));
                if (Tempo.BeatPeriod > 0f) KickConfidence += ((offGrid < 0.08f ? 1f : 0f) - KickConfidence) * 0.2f;
            }
            KickLevel = KickDetected ? Math.Max(KickLevel, MathUtils.Saturate(CpuBands[0] + CpuBands[1])) : KickLevel * MathF.Exp(-dt * 8f);

            Tempo.RegisterOnsetStrength(flux, time);
            TempoBeat = Tempo.Update(time);
            if (TempoBeat) BeatIntensity = Math.Max(BeatIntensity, 0.5f + 0.5f * Tempo.Confidence);
            BeatIntensity *= MathF.Exp(-dt * 6f);
            BeatAnticipation = Tempo.BeatPeriod > 0f && Tempo.Confidence >= 0.2f && Tempo.NextBeatTime > 0f
                ? MathUtils.Saturate(1f - (Tempo.NextBeatTime - time) / Tempo.BeatPeriod) : 0f;

            // Key from a slow profile, chord from this hop's.
            for (int c = 0; c < 12; c++) keyChroma[c] += (chroma[c] - keyChroma[c]) * MathUtils.Saturate(dt * 0.2f);
            (ChordRoot, ChordIsMinor, ChordConfidence) = MatchTriad(chroma);
            (KeyRoot, KeyIsMinor, KeyConfidence) = MatchTriad(keyChroma);
        }

        /// <summary>The major or minor triad that holds most of the profile; its share above an even
        /// spread (3/12) is the confidence.</summary>
        private static (int root, bool minor, float confidence) MatchTriad(float[] profile)
        {
            float sum = 0f, best = 0f;
            int root = -1;
            bool minor = false;
            for (int r = 0; r < 12; r++)
            {
                sum += profile[r];
                for (int third = 3; third <= 4; third++)
                {
                    float score = profile[r] + profile[(r + third) % 12] + profile[(r + 7) % 12];
                    if (score > best) { best = score; root = r; minor = third == 3; }
                }
            }
            if (sum < 1e-8f) return (-1, false, 0f);
            return (root, minor, MathUtils.Saturate((best / sum - 0.25f) / 0.75f));
        }
    }
}
