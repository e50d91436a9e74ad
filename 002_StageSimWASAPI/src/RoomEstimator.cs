using System;

namespace StageSimWASAPI
{
    /// <summary>
    /// Estimates the sonic properties of the listening room from the music,
    /// using the venue's own reverb after a drum hit as a measuring
    /// instrument.
    ///
    /// A strong transient anchors a drum HIT. Once the reverb window after
    /// that hit has passed, the low- and high-band levels 60 ms and 500 ms
    /// after it give a decay slope, from which T60 is extrapolated:
    ///   - Room size: grows with T60.
    ///   - Reverb: grows with T60.
    ///   - Wall hardness: drops when the high band decays faster than the
    ///     low band (soft absorbing surfaces).
    ///   - Echo density: transient bumps counted 30–150 ms after the hit.
    ///   - Floor level: slow level tracker.
    ///   - Spectrum tilt: low minus high band energy, smoothed.
    ///
    /// Tilt is normalized to [-1, 1], all other outputs to [0, 1].
    /// </summary>
    public sealed class RoomEstimator
    {
        /// <summary>
        /// All three rings share this length and index; the reverb window (+500 ms) must fit inside
        /// it.
        /// </summary>
        private const int FluxHistory = 96;     // ~2s at 20 ms per frame
        private readonly float[] lowRing = new float[FluxHistory];
        private readonly float[] highRing = new float[FluxHistory];
        private readonly float[] transientRing = new float[FluxHistory];
        private int ringIdx;

        // rough running estimate of dt between frames
        private float dtRough = 0.02f;   // 20 ms default

        /// <summary>Returns [0,1] room size: small club = 0, cathedral = 1.</summary>
        public float RoomSize { get; private set; } = 0.4f;

        /// <summary>Returns [0,1] wall hardness: 0 = soft absorptive, 1 = hard reflective.</summary>
        public float WallHard { get; private set; } = 0.5f;

        /// <summary>Returns [0,1] echo density: rare, obvious repeats. ~1 = room rings.</summary>
        public float EchoDensity { get; private set; }

        /// <summary>Returns effective-reverb-mass [0,1]; the room size equivalent of "reverb time" knob.</summary>
        public float Reverb { get; private set; }

        /// <summary>Slowly tracked background level [0,1].</summary>
        public float FloorLevel { get; private set; }

        /// <summary>
        /// Spectral tilt: positive = darker (more low band), negative
        /// = brighter/thinner (more high band). Smoothed so it's a stable
        /// color shift over the room's sonic signature.
        /// </summary>
        public float Tilt { get; private set; }

        /// <summary>
        /// Rings are cleared but ringIdx, dtRough and the last hit index are kept.
        /// </summary>
        public void Reset()
        {
            Array.Clear(lowRing, 0, FluxHistory);
            Array.Clear(highRing, 0, FluxHistory);
            Array.Clear(transientRing, 0, FluxHistory);
            lastSpikeAlive = false;
            spikePendingClear = 0f;
            RoomSize = 0.4f;
            WallHard = 0.5f;
            EchoDensity = 0f;
            Reverb = 0f;
            FloorLevel = 0f;
            Tilt = 0f;
            murmurFloor = 0.05f;
            smoothedTilt = 0f;
        }

        /// <summary>
        /// dt of zero or less is ignored entirely, including the floor and tilt trackers.
        /// </summary>
        public void Update(float dt, float[] bands, float transient, float level)
        {
            if (dt <= 0f) return;

            // rough dt estimate, slowly converges toward actual frame interval
            dtRough = 0.9f * dtRough + 0.1f * dt;

            // Bands 0-2 average as the low signal and 5-7 as the high one, so bands must hold at
            // least eight entries; 3 and 4 are never read.
            float lowBand = (bands[0] + bands[1] + bands[2]) / 3f;
            float highBand = (bands[5] + bands[6] + bands[7]) / 3f;

            // Advance before writing, so ringIdx always points at the newest frame; elapsed and
            // the +60/+500 ms lookups count from it.
            ringIdx = (ringIdx + 1) % FluxHistory;
            lowRing[ringIdx] = lowBand;
            highRing[ringIdx] = highBand;
            transientRing[ringIdx] = transient;

            // --- Floor level: slow tracker ---
            float targetFloor = level;
            // Asymmetric rates: a quieter frame pulls the floor down at 5% per frame, a louder one
            // lifts it at only 0.08%, so loud passages barely move it.
            if (targetFloor < murmurFloor)
                murmurFloor = murmurFloor + (targetFloor - murmurFloor) * 0.05f;     // falls smoothly
            else
                murmurFloor = murmurFloor + (targetFloor - murmurFloor) * 0.0008f;   // rises slowly toward max
            FloorLevel = Math.Clamp(murmurFloor, 0f, 1f);

            // --- Spectrum tilt: slow-smoothed low - high flux difference ---
            float ratio = (lowBand - highBand) / Math.Max(lowBand + highBand, 0.01f);
            // Each frame closes dt*1.5 of the gap; at 20 ms that is 3% per frame, about 0.67 s
            // time constant.
            smoothedTilt += (ratio - smoothedTilt) * Math.Clamp(dt * 1.5f, 0f, 1f);
            Tilt = Math.Clamp(smoothedTilt, -1f, 1f);

            // --- Reverb pair detection ---
            spikePendingClear -= dt;
            // A transient above 0.12 anchors a new hit only once the 1.2 s hold-off has run out;
            // spikes inside it are ignored.
            if (transient > 0.12f && spikePendingClear <= 0f)
            {
                // Remember this spike as the drum hit.
                spikePendingClear = 1.2f;   // don't re-anchor for 1.2s
                lastSpikeIdx = ringIdx;
                lastSpikeFlux = transient;
                lastSpikeAlive = true;
            }

            // Bleed out through exponential decay
            EchoDensity *= MathF.Exp(-dt * 0.35f);

            if (!lastSpikeAlive) return;

            // Ring distance in frames times the smoothed frame time; wraps after FluxHistory
            // frames (96 x 20 ms ≈ 1.9 s).
            float elapsed = ((ringIdx - lastSpikeIdx + FluxHistory) % FluxHistory) * dtRough;

            // --- Echo density: count transient bumps in the 30ms–150ms window after the hit ---
            if (elapsed - dtRough >= 0.03f && elapsed - dtRough <= 0.15f)
            {
                int prevIdx = (ringIdx - 2 + FluxHistory) % FluxHistory;
                int nextIdx = ringIdx;
                float cur = transientRing[(ringIdx - 1 + FluxHistory) % FluxHistory];
                // A local peak in the transient ring that beats a quarter of the anchor hit and an
                // absolute 0.05 counts as one echo. The peak is the frame before the newest, so both
                // its neighbours are already in the ring.
                bool isBump = cur > transientRing[prevIdx]
                           && cur >= transientRing[nextIdx]
                           && cur > lastSpikeFlux * 0.25f    // past 25% of hit size
                           && cur > 0.05f;

                if (isBump)
                    EchoDensity = Math.Min(1f, EchoDensity + 0.18f);
            }

            // The +500 ms sample must already be in the ring, so evaluation waits until at least
            // 550 ms have passed.
            if (elapsed < 0.55f) return; // reverb window still open, check later

            // The reverb window has now closed for this spike: evaluate it once and forget it.
            lastSpikeAlive = false;

            // Offsets come from dtRough; at 20 ms that is 3 and 25 frames after the hit.
            int r1Idx = (lastSpikeIdx + (int)(0.06f / dtRough)) % FluxHistory;  // +60ms
            int r2Idx = (lastSpikeIdx + (int)(0.50f / dtRough)) % FluxHistory;  // +500ms

            float r1Level = Math.Max(lowRing[r1Idx] + highRing[r1Idx], 1e-5f);
            float r2Level = Math.Max(lowRing[r2Idx] + highRing[r2Idx], 1e-5f);

            // Decay slope between the two measuring points.
            float slopeDbPerSec = 20f * MathF.Log10(r1Level / r2Level) / 0.44f;
            // Flooring the slope at 1 caps T60 at 60 s before the clamp and stops division by zero
            // or a negative slope.
            if (slopeDbPerSec < 1f)
                slopeDbPerSec = 1f;

            // T60 extrapolation: time to drop 60 dB ≈ 60 / slopeDbPerSec
            float t60 = Math.Clamp(60f / slopeDbPerSec, 0.1f, 3f);

            // RoomSize: longer T60 = bigger space
            // Map t60 0.15s → 0.0, 2.15s and above → 1.0
            float newRoomSize = Math.Clamp((t60 - 0.15f) / 2f, 0f, 1f);
            // Each hit moves the estimate a quarter of the way, so a single odd hit cannot swing
            // the room size.
            RoomSize += (newRoomSize - RoomSize) * 0.25f;

            // Reverb: longer T60 → more reverberance
            float newReverb = Math.Clamp((t60 - 0.2f) / 2.5f, 0f, 1f);
            Reverb += (newReverb - Reverb) * 0.25f;

            // WallHard: soft absorptive surfaces kill high-band energy quickly.
            float slopeLow = Math.Max(lowRing[r1Idx] - lowRing[r2Idx], 0f);
            float slopeHigh = Math.Max(highRing[r1Idx] - highRing[r2Idx], 0f);
            // Only a high band decaying faster than the low one lowers hardness; a 0.1 excess
            // gives 0.7.
            float bandRatio = 1f - Math.Clamp((slopeHigh - slopeLow) * 3f, 0f, 1f);
            WallHard += (bandRatio - WallHard) * 0.15f;
        }

        private float murmurFloor = 0.05f;
        /// <summary>
        /// Only read while lastSpikeAlive is true, so the -1 start value is never used as an index.
        /// </summary>
        private int lastSpikeIdx = -1;
        private float lastSpikeFlux;
        private float spikePendingClear = 0f;
        private bool lastSpikeAlive;
        private float smoothedTilt;
    }
}
