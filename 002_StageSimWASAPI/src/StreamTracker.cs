using System;

namespace StageSimWASAPI
{
    /// <summary>
    /// Tracks individual spectral streams (melody, bass, drums, harmonics) independently,
    /// following F0, energy, onsets and stability per stream.
    /// </summary>
    public sealed class StreamTracker
    {
        public const int MaxStreams = 4;
        private const int MaxPeaks = 16;
        private const float MatchThreshold = 60f;
        private const float MaxF0 = 5000f;

        private readonly float[] peaks = new float[MaxPeaks];
        private readonly float[] peakMag = new float[MaxPeaks];
        private readonly int[] peakStream = new int[MaxPeaks];
        private readonly bool[] peakValid = new bool[MaxPeaks];

        public readonly float[] StreamF0 = new float[MaxStreams];
        public readonly float[] StreamEnergy = new float[MaxStreams];
        public readonly float[] StreamOnset = new float[MaxStreams];  // decays
        public readonly float[] StreamHarm = new float[MaxStreams];

        // Consistency tracking
        public readonly float[] StreamStab = new float[MaxStreams];   // how stable pitch and energy are
        public readonly float[] StreamType = new float[MaxStreams];   // 0..1 kind of the last onset

        private readonly float[] streamAge = new float[MaxStreams];   // seconds alive
        /// <summary>
        /// Counts streams with a nonzero pitch; a cleared stream always has pitch zero.
        /// </summary>
        public int ActiveStreams
        {
            get
            {
                int count = 0;
                for (int i = 0; i < MaxStreams; i++)
                    if (StreamF0[i] > 0f) count++;
                return count;
            }
        }

        public void Reset()
        {
            Array.Clear(peaks, 0, MaxPeaks);
            Array.Clear(peakMag, 0, MaxPeaks);
            Array.Clear(peakStream, 0, MaxPeaks);
            Array.Clear(peakValid, 0, MaxPeaks);
            Array.Clear(StreamF0, 0, MaxStreams);
            Array.Clear(StreamEnergy, 0, MaxStreams);
            Array.Clear(StreamOnset, 0, MaxStreams);
            Array.Clear(StreamHarm, 0, MaxStreams);
            Array.Clear(StreamStab, 0, MaxStreams);
            Array.Clear(StreamType, 0, MaxStreams);
            Array.Clear(streamAge, 0, MaxStreams);
        }

        /// <summary>
        /// Runs one analysis frame: takes the strongest spectral peaks below MaxF0 (spectrum holds
        /// magnitudes, binHz apart), gives each of the strongest to the stream whose pitch is within
        /// MatchThreshold Hz, or else to an empty stream, matches it there, then decays all streams.
        /// </summary>
        public void Update(float[] spectrum, float binHz, float dt)
        {
            Array.Clear(peakValid, 0, MaxPeaks);
            for (int i = 2; i < spectrum.Length - 1 && i * binHz < MaxF0; i++)
            {
                float a = spectrum[i - 1], b = spectrum[i], c = spectrum[i + 1];
                if (b <= a || b < c || b < 1e-4f) continue;
                // Keep the MaxPeaks strongest: replace the weakest kept peak.
                int slot = 0;
                for (int p = 1; p < MaxPeaks; p++)
                    if (!peakValid[p] || (peakValid[slot] && peakMag[p] < peakMag[slot])) slot = p;
                if (peakValid[slot] && peakMag[slot] >= b) continue;
                // Parabolic interpolation between the neighbouring bins refines the pitch.
                float denom = a - 2f * b + c;
                peaks[slot] = (i + (denom != 0f ? 0.5f * (a - c) / denom : 0f)) * binHz;
                peakMag[slot] = b;
                peakStream[slot] = -1;
                peakValid[slot] = true;
            }

            Span<bool> taken = stackalloc bool[MaxStreams];
            for (int n = 0; n < MaxStreams; n++)
            {
                int best = -1;
                for (int p = 0; p < MaxPeaks; p++)
                    if (peakValid[p] && peakStream[p] < 0 && (best < 0 || peakMag[p] > peakMag[best])) best = p;
                if (best < 0) break;
                int stream = -1;
                for (int s = 0; s < MaxStreams; s++)
                    if (!taken[s] && StreamF0[s] > 0f && Math.Abs(StreamF0[s] - peaks[best]) < MatchThreshold
                        && (stream < 0 || Math.Abs(StreamF0[s] - peaks[best]) < Math.Abs(StreamF0[stream] - peaks[best]))) stream = s;
                for (int s = 0; s < MaxStreams && stream < 0; s++)
                    if (!taken[s] && StreamF0[s] <= 0f) stream = s;
                peakStream[best] = MaxStreams; // used, matched or not
                if (stream < 0) continue;
                taken[stream] = true;
                peakStream[best] = stream;

                // Harmonicity: share of the other peaks that sit on a whole multiple of this pitch.
                int others = 0, onHarmonic = 0;
                for (int p = 0; p < MaxPeaks; p++)
                {
                    if (!peakValid[p] || p == best) continue;
                    others++;
                    float ratio = peaks[p] / peaks[best];
                    if (ratio > 1.5f && Math.Abs(ratio - MathF.Round(ratio)) < 0.05f) onHarmonic++;
                }
                // A full-scale sine reads about 0.54 here, which makes an onset energy near 1.
                RunMatching(stream, peaks[best], peakMag[best] * 8f, others > 0 ? onHarmonic / (float)others : 0f, StreamF0[stream] <= 0f, dt);
            }
            TickDecay(dt);
        }

        /// <summary>
        /// The first guess forces an onset even when pitch and energy match the stream.
        /// </summary>
        private void RunMatching(int stream, float peakF0, float peakE, float harm, bool isFirstGuess, float dt)
        {
            float onsetE = Math.Clamp(peakE * 0.22f, 0f, 1f); // rough onset energy

            float f0 = StreamF0[stream];
            float e = StreamEnergy[stream];

            // A new onset fires on the first guess, an empty stream, more than 4% pitch drift, or
            // an energy jump over 1.6x plus 0.05.
            bool isNew = isFirstGuess || f0 <= 0 ||
                         (f0 > 0 && Math.Abs(peakF0 - f0) / f0 > 0.04f) ||
                         (onsetE > e * 1.6f + 0.05f);

            if (isNew)
            {
                StreamOnset[stream] = 1f;
                // An onset within 0.15 s of the previous one is tagged 0.75; otherwise 1 for a
                // fresh stream, 0.5 for a change.
                if (streamAge[stream] < 0.15f)
                {
                    StreamType[stream] = 0.75f;  // likely section start (e.g. chorus kicks in)
                }
                else
                {
                    StreamType[stream] = isFirstGuess || f0 <= 0 ? 1f : 0.5f;
                }
                streamAge[stream] = 0f;
            }

            // With no previous pitch the drift counts as 100%, so the first frame drives stability
            // toward zero.
            float df0 = f0 > 0 ? Math.Abs(peakF0 - f0) / f0 : 1f;
            float de = Math.Abs(onsetE - e);
            float stab = Math.Clamp(1f - (df0 * 6f + de * 3f), 0f, 1f);
            StreamStab[stream] += (stab - StreamStab[stream]) * Math.Clamp(dt * 4f, 0f, 1f);

            // An empty stream jumps straight to the peak pitch; a live one glides at dt*12 per
            // frame.
            StreamF0[stream] = f0 > 0 ? (f0 + (peakF0 - f0) * Math.Clamp(dt * 12f, 0f, 1f)) : peakF0;
            StreamEnergy[stream] = e + (onsetE - e) * Math.Clamp(dt * 15f, 0f, 1f);
            StreamHarm[stream] = harm;
        }

        private void TickDecay(float dt)
        {
            float decay = MathF.Exp(-dt * 3.5f);
            for (int i = 0; i < MaxStreams; i++)
            {
                StreamOnset[i] *= MathF.Exp(-dt * 4f);
                StreamEnergy[i] *= decay;
                // A stream whose energy decays under 0.02 is cleared, which also drops it from
                // ActiveStreams.
                if (StreamEnergy[i] < 0.02f)
                {
                    StreamF0[i] = 0f;
                    StreamEnergy[i] = 0f;
                    StreamHarm[i] = 0f;
                    StreamStab[i] = 0f;
                    StreamType[i] = 0f;
                }
            }
        }
    }
}
