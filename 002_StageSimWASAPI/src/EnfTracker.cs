using System;

namespace StageSimWASAPI
{
    /// <summary>
    /// Tracks the Electrical Network Frequency (ENF) using a bank of 6 DFT bins.
    /// </summary>
    public sealed class EnfTracker
    {
        // --- DFT bins ---
        private readonly double[,] _r = new double[6, 2];
        private readonly double[] _cos = new double[6];
        private readonly double[] _cos2 = new double[6];
        private readonly double[] _sinB = new double[6];
        private float _fs = 48_000f;

        // --- Noise floor ---
        private int _floorCount;
        private bool _floorReady;

        private float _pllPhase;
        private float _pllFreq;

        // --- Derived outputs ---
        public float FreqDevHz
        {
            get => _freqDevHz;
            private set => _freqDevHz = value;
        }
        private float _freqDevHz;

        public float Amp
        {
            get => _amp;
            private set => _amp = value;
        }
        private float _amp;

        public int Region
        {
            get => _region;
            private set => _region = value;
        }
        private int _region;

        public float Drift
        {
            get => _drift;
            private set => _drift = value;
        }
        private float _drift;

        public float HarmAmp
        {
            get => _harmAmp;
            private set => _harmAmp = value;
        }
        private float _harmAmp;

        private float _ampEma;
        private float _bandEma;
        private float _harmEma;
        private float _driftEma;

        public EnfTracker()
        {
            Init(48_000f);
        }

        private void Init(float sampleRate)
        {
            _fs = sampleRate;
            // Bins 0..2 are 50 Hz and its 2nd and 3rd harmonics, and bins 3..5 are 60 Hz and its
            // harmonics. The bank must keep this order and all six entries.
            float[] freqs = { 50f, 100f, 150f, 60f, 120f, 180f };
            for (int k = 0; k < 6; k++)
            {
                // Angular step per sample. For 50 Hz at 48000 Hz this is about 0.006545 rad.
                double omega = 2 * Math.PI * freqs[k] / sampleRate;
                // 2*cos(omega) is the feedback coefficient of a Goertzel-style two-term
                // recurrence. The plain cos and sin are kept apart for turning the final state
                // into a magnitude or phase.
                _cos[k] = 2 * Math.Cos(omega);
                _cos2[k] = Math.Cos(omega);
                _sinB[k] = Math.Sin(omega);
            }
        }

        public void Reset()
        {
            // Clears both recurrence state values of all six bins, 12 doubles in all.
            Array.Clear(_r, 0, _r.Length);
            _floorCount = 0;
            _floorReady = false;
            FreqDevHz = 0f;
            Amp = 0f;
            Region = 0;
            Drift = 0f;
            HarmAmp = 0f;
            _ampEma = 0f;
            _bandEma = 0f;
            _harmEma = 0f;
            _driftEma = 0f;
        }
    }
}
