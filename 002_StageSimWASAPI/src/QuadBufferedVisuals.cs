using System.Diagnostics;
using System.Threading;

namespace StageSimWASAPI;

/// <summary>
/// The analysis frames that the audio side publishes to the visuals, newest first, through a small
/// buffer of four.
/// </summary>
public static class QuadBufferedVisuals
{
    /// <summary>One analysed audio frame, as every reader of the visuals sees it.</summary>
    public struct VisualFrame
    {
        // Core audio: levels in 0..1, Band0..Band7 linear
        public float BeatIntensity, KickLevel, Transient, Envelope, Overall, Band0, Band1, Band2, Band3, Band4, Band5, Band6, Band7, BeatDetected, IsSilent, SpectralClarity, MotionPersistence, BeatAnticipation;
        public int DominantBand;
        // Stereo image
        public float LeftEnergy, RightEnergy, StereoBalance, StereoWidth, PhaseCorrelation;
        // Tempo (TempoTracker)
        public float BPM, TempoConfidence, KickConfidence, PhraseBeat;
        public int BeatCount;
        // Song section: Section indexes the 11 section names
        public float SectionConfidence, SectionHueCenter, SectionHueRange;
        public int Section;
        // Look and lights
        public float Brightness, BloomIntensity, BeamIntensity, DynamicLightIntensity, AmbientLightIntensity, EffectIntensity, MovementIntensity, BaseHue, ColorPulse;
        // Colours, each component in 0..1
        public float ColorR, ColorG, ColorB, Color2R, Color2G, Color2B, Color3R, Color3G, Color3B;
        // Effects
        public float TriggerEffectBurst, EffectBurstIntensity, GroupBehaviorMode, GroupBehaviorPhase, DesiredEffectMode, ShouldChangeEffectMode, AtmosphereDensity;
        public int EffectBurstType;
        // Light counts
        public int DynamicLightsActive, BeamsActive, AmbientActive, BloomActive;
        // Profile of the music so far
        public float ProfileEnergy, ProfileBass, ProfileTreble, ProfileTempo, ProfilePunch, ProfileStereo, ProfileDynamic, ProfileGlow, ProfileBarScale, ProfileMotionSpeed, ProfileSaturation, ProfilePerspective;
        // Pitch streams (StreamTracker)
        public float Stream0F0, Stream0Energy, Stream0Onset, Stream0Harm, Stream0Stab, Stream0Type, Stream1F0, Stream1Energy, Stream1Onset, Stream1Harm, Stream1Stab, Stream1Type, Stream2F0, Stream2Energy, Stream2Onset, Stream2Harm, Stream2Stab, Stream2Type, Stream3F0, Stream3Energy, Stream3Onset, Stream3Harm, Stream3Stab, Stream3Type;
        // Room (RoomEstimator)
        public float RoomSize, RoomWallHard, RoomEcho, RoomReverb, RoomFloor, RoomTilt;
        // Mains hum (EnfTracker)
        public float EnfFreqDev, EnfAmp, EnfRegion, EnfDrift, EnfHarm;
        // Key and chord: roots are -1 for none, else 0..11
        public float KeyIsMinor, KeyConfidence, ChordIsMinor, ChordConfidence;
        public int KeyRoot, ChordRoot;
        // DSP meters
        public float MomentaryLUFS, ShortTermLUFS, IntegratedLUFS, THDPercentage, PhaseCorrelationDSP, PeakDbL, PeakDbR, RmsDbL, RmsDbR, CrestFactorDbL, CrestFactorDbR, DspBand0, DspBand1, DspBand2, DspBand3, DspBand4, DspBand5, DspBand6, DspBand7;
        // Stage latencies in milliseconds
        public float LatBufferDwellMs, LatDeinterleaveMs, LatFFTComputeMs, LatTripleDwellMs, LatBrainProcessMs, LatBrainUpdateMs, LatFrameBuildMs, LatRenderMs, LatTotalPipelineMs;
    }

    /// <summary>
    /// The four frame slots: the analysis thread writes each frame into the slot after the newest
    /// and then marks it newest, so a reader copying the newest frame is three frames ahead of the
    /// writer.
    /// </summary>
    public sealed class Slots
    {
        private readonly VisualFrame[] frames = new VisualFrame[4];
        private readonly long[] publishedTicks = new long[4];
        private long published, taken;

        public void Publish(in VisualFrame frame)
        {
            long sequence = published + 1;
            frames[sequence & 3] = frame;
            publishedTicks[sequence & 3] = Stopwatch.GetTimestamp();
            Volatile.Write(ref published, sequence);
        }

        /// <summary>Copies the newest frame and the time it was published; false when none is new.</summary>
        public bool TryTakeNewest(out VisualFrame frame, out long ticks)
        {
            long sequence = Volatile.Read(ref published);
            frame = frames[sequence & 3];
            ticks = publishedTicks[sequence & 3];
            if (sequence == taken) return false;
            taken = sequence;
            return true;
        }
    }
}
