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
