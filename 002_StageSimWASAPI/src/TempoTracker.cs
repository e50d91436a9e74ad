using System;
using Mathematics;

namespace StageSimWASAPI
{
    /// <summary>
    /// Tracks the tempo (BPM) of the music and predicts beat times.
    /// Uses autocorrelation on onset detection function to find beat periodicity,
    /// then phase-locks to the music using spectral flux peaks.
    /// Exposes NextBeatTime so sequencers can schedule actions on the beat.
    /// </summary>
    public class TempoTracker
    {
        // --- onset history for autocorrelation ---
        private readonly float[] onsetHistory;           // ring buffer of onset strength
        private int onsetHistIdx;
        private int onsetHistCount;                     // how many valid entries
        private const int MaxOnsetHist = 300;           // ~6 seconds at 50Hz update rate

        // --- BPM estimation ---
        private const float MinBPM = 50f;
        private const float MaxBPM = 200f;

        // --- phase tracking ---
        private float phaseCorrection;                  // PLL correction factor
        private float lastOnsetTime = -1f;

        // --- tempo histogram (for voting) ---
        private readonly float[] tempoHistogram;       // indexed by BPM (integer)

        public float BPM { get; private set; }           // public face
        public float BeatPeriod { get; private set; }
        public float Confidence { get; private set; }
        public float NextBeatTime { get; private set; }
        public float LastBeatTime { get; private set; }
        public int BeatCount { get; private set; }

        public TempoTracker()
        {
            onsetHistory = new float[MaxOnsetHist];
            // One bin per whole BPM from 50 upward.
            tempoHistogram = new float[150]; // 50-200 BPM
            BPM = 0f;
            BeatPeriod = 0f;
            Confidence = 0f;
            NextBeatTime = -1f;
            LastBeatTime = -1f;
            BeatCount = 0;
        }

        public void Reset()
        {
            Array.Clear(onsetHistory);
            Array.Clear(tempoHistogram);
            onsetHistIdx = 0;
            onsetHistCount = 0;
            phaseCorrection = 0f;
            lastOnsetTime = -1f;
            BPM = 0f;
            BeatPeriod = 0f;
            Confidence = 0f;
            NextBeatTime = -1f;
            LastBeatTime = -1f;
            BeatCount = 0;
        }

        private float estimateTime = 0.02f; // seconds per block, rolling average
        private float lastBlockTime = -1f;

        /// <summary>
        /// Call per audio block with the onset strength (spectral flux).
        /// Accumulates history for tempo estimation.
        /// </summary>
        public void RegisterOnsetStrength(float onsetStrength, float time)
        {
            // Blocks more than 1 s apart or under 1 ms are kept out of the frame-time average; the
            // first block has no predecessor.
            if (lastBlockTime > 0f)
            {
                float dt = time - lastBlockTime;
                if (dt > 0.001f && dt < 1f)
                {
                    estimateTime = estimateTime * 0.9f + dt * 0.1f;
                }
            }
            lastBlockTime = time;

            onsetHistory[onsetHistIdx] = onsetStrength;
            onsetHistIdx = (onsetHistIdx + 1) % MaxOnsetHist;
            if (onsetHistCount < MaxOnsetHist) onsetHistCount++;

            // periodically run autocorrelation every ~0.5s
            if (onsetHistCount >= 50 && (onsetHistIdx % 25) == 0)
            {
                ComputeTempo();
            }
        }

        public void RegisterOnset(float time)
        {
            lastOnsetTime = time;
            // If we have an estimated beat period AND a phase target, do phase-locking
            if (NextBeatTime > 0f && BeatPeriod > 0f)
            {
                // Phase error is the distance to the nearest whole beat since the last one; e.g.
                // 0.52 s past a 0.5 s beat gives +0.02 s.
                float n = (time - LastBeatTime) / BeatPeriod;
                float phaseError = (n - MathUtils.Round(n)) * BeatPeriod;
                // Onsets more than 20% of a beat off the grid are treated as off-beat and do not
                // steer the phase.
                float window = BeatPeriod * 0.2f;      // 20% of beat period in seconds
                if (MathUtils.Abs(phaseError) < window)
                {
                    phaseCorrection = phaseError * 0.25f;
                }
            }
            else if (BeatPeriod > 0f)
            {
                // First onset: set first beat position
                NextBeatTime = time + BeatPeriod;
                LastBeatTime = time;
            }
        }

        private void ComputeTempo()
        {
            if (onsetHistCount < 100) return;

            float[] sequence = new float[onsetHistCount];
            // Oldest valid entry; the copy unrolls the ring into time order.
            int validStart = (onsetHistIdx - onsetHistCount + MaxOnsetHist) % MaxOnsetHist;
            for (int i = 0; i < onsetHistCount; i++)
            {
                sequence[i] = onsetHistory[(validStart + i) % MaxOnsetHist];
            }

            // Autocorrelation: find lag with highest correlation
            // sequence lag time = lag * estimateTime
            int minLag = MathUtils.RoundToInt(0.3f / estimateTime); // ~200 BPM max
            int maxLag = MathUtils.RoundToInt(1.2f / estimateTime); // ~50 BPM min
            minLag = MathUtils.Max(minLag, 10);

            // Sized to maxLag so the 2x and 4x lookups stay in range; lags below minLag remain
            // zero.
            float[] corr = new float[maxLag + 1];
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                float sum = 0f;
                int count = 0;
                for (int i = 0; i < onsetHistCount - lag; i++)
                {
                    sum += sequence[i] * sequence[i + lag];
                    count++;
                }
                corr[lag] = count > 0 ? sum / count : 0f;
            }

            // normalize
            float energy = 0f;
            for (int i = 0; i < onsetHistCount; i++)
                energy += sequence[i] * sequence[i];
            energy /= MathUtils.Max(1, onsetHistCount);
            if (energy < 0.0001f) return;

            // harmonic enhancement for common subdivisions
            float[] enhanced = new float[maxLag + 1];
            // Adding half the double-lag and a quarter of the quadruple-lag correlation favours
            // periods that also repeat at two and four beats.
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                enhanced[lag] = corr[lag] / energy;
                if (lag * 2 <= maxLag)
                    enhanced[lag] += corr[lag * 2] / energy * 0.5f;
                if (lag * 4 <= maxLag) enhanced[lag] += corr[lag * 4] / energy * 0.25f;
            }

            // find peak with tempo weighting (log-normal, centred on 120 BPM)
            float best = -1f;
            int bestLag = 0;
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                // Gaussian on log tempo around 120 BPM; 60 or 240 BPM gets weight about 0.47.
                float logRatio = MathUtils.Log(60f / (lag * estimateTime) / 120f);
                float weight = MathUtils.Exp(-0.5f * logRatio * logRatio / 0.64f);
                float val = enhanced[lag] * weight;
                if (val > best)
                {
                    best = val;
                    bestLag = lag;
                }
            }

            if (bestLag > 0)
            {
                float periodSec = bestLag * estimateTime;
                float bpm = 60f / periodSec;

                // clamp to musically plausible range
                if (bpm < MinBPM) bpm *= 2f;
                if (bpm > MaxBPM) bpm *= 0.5f;
                periodSec = 60f / bpm;

                // update tempo histogram
                int bin = MathUtils.Clamp(MathUtils.RoundToInt(bpm - MinBPM), 0, 149);
                for (int i = 0; i < 150; i++)
                    tempoHistogram[i] *= 0.98f;
                int lo = MathUtils.Max(0, bin - 3);
                int hi = MathUtils.Min(149, bin + 3);
                for (int i = lo; i <= hi; i++)
                {
                    float dist = i - bin;
                    tempoHistogram[i] += MathUtils.Exp(-0.5f * dist * dist) * best;
                }

                // find dominant tempo bin
                float maxVal = 0f;
                int dominantBin = 0;
                for (int i = 0; i < 150; i++)
                {
                    if (tempoHistogram[i] > maxVal)
                    {
                        maxVal = tempoHistogram[i];
                        dominantBin = i;
                    }
                }

                float newBPM = MinBPM + dominantBin;
                float newPeriod = 60f / newBPM;

                if (BeatPeriod <= 0f)
                {
                    BeatPeriod = newPeriod;
                    BPM = newBPM;
                }
                else
                {
                    // After the first estimate the period moves 20% toward the histogram winner
                    // per scan, so BPM can sit between bins.
                    BeatPeriod = BeatPeriod * 0.8f + newPeriod * 0.2f;
                    BPM = 60f / BeatPeriod;
                }

                // confidence = dominance of top peak
                float totalHist = 0f;
                for (int i = 0; i < 150; i++) totalHist += tempoHistogram[i];
                // One bin holding a third of the total mass already gives full confidence.
                Confidence = totalHist > 0f ? MathUtils.Saturate(maxVal / totalHist * 3f) : 0f;

                // if no beat predicted yet but we have a period + know last onset
                if (NextBeatTime < 0f && lastOnsetTime > 0f)
                {
                    NextBeatTime = lastOnsetTime + BeatPeriod;
                    LastBeatTime = lastOnsetTime;
                }
            }
        }

        /// <summary>
        /// Update tempo, extrapolate beat times, should be called every frame.
        /// Returns true when a beat is predicted (fire once per beat).
        /// </summary>
        public bool Update(float now)
        {
            // No beats fire until confidence reaches 0.2 and a first beat has been anchored.
            if (Confidence < 0.2f || BeatPeriod <= 0f || NextBeatTime < 0f)
                return false;

            // The correction shifts only this firing; the next beat is set from the corrected
            // time, so the shift carries forward.
            float t = NextBeatTime + phaseCorrection;

            // decay correction toward zero over time (gentle)
            phaseCorrection *= 0.9f;

            // if current position has passed the predicted beat, fire & advance
            if (now >= t)
            {
                LastBeatTime = t;
                NextBeatTime = t + BeatPeriod;
                BeatCount++;
                // After a long stall, beats are not replayed one by one; the grid restarts one
                // period from now.
                if (NextBeatTime < now)
                {
                    // we're behind (scene skip) - catch up
                    NextBeatTime = now + BeatPeriod;
                }
                return true;
            }

            return false;
        }
    }
}
