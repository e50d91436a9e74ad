using System;

namespace StageSimWASAPI
{
    /// <summary>
    /// Tracks the Electrical Network Frequency (ENF) using a bank of 6 DFT bins.
    /// </summary>
    public sealed class EnfTracker
    {
        // --- DFT bins ---
        private readonly double[,] _state = new double[6, 2];
        private readonly double[] _coeff = new double[6];
        private readonly double[] _cos = new double[6];
        private readonly double[] _sin = new double[6];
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
        private float _floorEma;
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
                _coeff[k] = 2 * Math.Cos(omega);
                _cos[k] = Math.Cos(omega);
                _sin[k] = Math.Sin(omega);
            }
        }

        /// <summary>Samples per measurement: 0.2 s holds a whole number of 50 and 60 Hz cycles, so a
        /// steady hum keeps its phase from one measurement to the next.</summary>
        private const int Window = 9_600;
        private int _count;

        /// <summary>
        /// Feeds mono samples. Every Window samples the six bins are read out: the stronger
        /// fundamental picks the grid (Region 1 = 50 Hz, 2 = 60 Hz, 0 = no hum above the floor), its
        /// phase step between measurements gives the frequency deviation, and the amplitudes,
        /// harmonics and drift are smoothed.
        /// </summary>
        public void Process(ReadOnlySpan<float> samples)
        {
            foreach (float x in samples)
            {
                for (int k = 0; k < 6; k++)
                {
                    double s = x + _coeff[k] * _state[k, 0] - _state[k, 1];
                    _state[k, 1] = _state[k, 0];
                    _state[k, 0] = s;
                }
                if (++_count < Window) continue;
                _count = 0;

                Span<float> amp = stackalloc float[6];
                Span<float> phase = stackalloc float[6];
                for (int k = 0; k < 6; k++)
                {
                    double re = _state[k, 0] - _state[k, 1] * _cos[k], im = _state[k, 1] * _sin[k];
                    amp[k] = (float)(2.0 * Math.Sqrt(re * re + im * im) / Window);
                    phase[k] = (float)Math.Atan2(im, re);
                    _state[k, 0] = _state[k, 1] = 0.0;
                }
                int f = amp[0] >= amp[3] ? 0 : 3;
                float others = (amp[0] + amp[1] + amp[2] + amp[3] + amp[4] + amp[5] - amp[f]) / 5f;

                // The floor is the mean level of the other five bins: a plain mean over the first
                // five measurements, then a slow follower. A hum stands at twice the floor or more.
                _floorEma = _floorReady ? _floorEma + (others - _floorEma) * 0.05f : (_floorEma * _floorCount + others) / (_floorCount + 1);
                _floorReady = ++_floorCount >= 5;
                Region = _floorReady && amp[f] > 1e-4f && amp[f] > 2f * _floorEma ? (f == 0 ? 1 : 2) : 0;

                // Phase step over a whole number of cycles is 2*pi*dev*T.
                float step = phase[f] - _pllPhase;
                step -= 2f * (float)Math.PI * (float)Math.Round(step / (2.0 * Math.PI));
                _pllPhase = phase[f];
                float dev = step / (2f * (float)Math.PI * Window / _fs);
                float lastFreq = _pllFreq;
                if (_floorCount > 1) _pllFreq += (dev - _pllFreq) * 0.3f; // the first has no step

                _ampEma += (amp[f] - _ampEma) * 0.3f;
                _harmEma += (amp[f + 1] + amp[f + 2] - _harmEma) * 0.3f;
                _driftEma += (Math.Abs(_pllFreq - lastFreq) - _driftEma) * 0.1f;
                FreqDevHz = Region != 0 ? _pllFreq : 0f;
                Amp = _ampEma;
                HarmAmp = _harmEma;
                Drift = _driftEma;
            }
        }

        public void Reset()
        {
            // Clears both recurrence state values of all six bins, 12 doubles in all.
            Array.Clear(_state, 0, _state.Length);
            _floorCount = 0;
            _floorReady = false;
            _count = 0;
            _pllPhase = 0f;
            _pllFreq = 0f;
            FreqDevHz = 0f;
            Amp = 0f;
            Region = 0;
            Drift = 0f;
            HarmAmp = 0f;
            _ampEma = 0f;
            _floorEma = 0f;
            _harmEma = 0f;
            _driftEma = 0f;
        }
    }
}
