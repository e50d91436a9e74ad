/*
 * Declares the per-frame OpenXR records FrameState and ViewState, which the runtime fills through
 * ref or out arguments, next to renderer data: a blend mode list and two structs, TimeCB and
 * BrainExtUBO, built only from floats and float vectors so their byte layout follows field order
 * with no padding.
 */
using System.Numerics;

namespace App
{
    /// <summary>
    /// Filled by WaitFrame, so Type must be FrameStateType before the call. PredictedDisplayTime is
    /// a long, the same width as FrameEndInfo.DisplayTime and ViewLocateInfo.DisplayTime it
    /// feeds.
    /// </summary>
    internal struct FrameState
    {
        public StructureType Type;
        
        public nint Next;
        
        /// <summary>
        /// Times are in nanoseconds, so at 90 Hz PredictedDisplayPeriod comes back as about
        /// 11,111,111.
        /// </summary>
        public long PredictedDisplayTime;
        public long PredictedDisplayPeriod;
        /// <summary>
        /// Nonzero means render this frame; on zero, OpenXR still expects BeginFrame and EndFrame,
        /// submitted with no layers.
        /// </summary>
        public uint ShouldRender;
    }

    internal struct ViewState
    {
        public StructureType Type;
        public nint Next;
        public uint ViewStateFlags;
    }
}

namespace DXRenderer
{
    
    public enum BlendMode
    {
        /// <summary>
        /// Explicit numbers keep each member's value fixed even if members are reordered.
        /// </summary>
        Replace = 0,
        Add = 1,
        Screen = 2,
        Multiply = 3,
        Lerp = 4,
    }

    
    public struct TimeCB
    {
        public float GlobalTime;
        public float DeltaTime;
        /// <summary>
        /// 4 + 4 + 8 = 16 bytes, a whole multiple of 16.
        /// </summary>
        public Vector2 RenderResolution;
    }

    
    public struct BrainExtUBO
    {
        public float Genre;
        public float GenreConfidence;
        public float SectionConfidence;
        public float BeatCount;
        public float ProfileEnergy;
        public float ProfileBass;
        public float ProfileTreble;
        public float ProfileTempo;
        public float ProfilePunch;
        public float ProfileStereo;
        public float ProfileDynamic;
        public float ProfileGlow;
        public float Atmosphere;
        public float MotionPersistence;
        public float SpectralClarity;
        public float EffectIntensity;
        public float BurstTrigger;
        public float BurstType;
        public float BurstIntensity;
        public float ColorPulse;
        public float GroupBehaviorMode;
        public float GroupBehaviorPhase;
        public float DesiredEffectMode;
        public float ShouldChangeEffect;
        public float ProfileBarScale;
        public float ProfileMotionSpeed;
        public float ProfileSaturation;
        public float ProfilePerspective;
        
        /// <summary>
        /// The 28 floats above take 112 bytes, a multiple of 16, so Stream0 starts on a 16-byte
        /// boundary; the nine Vector4 fields add 144 bytes for 256 in total.
        /// </summary>
        public Vector4 Stream0, Stream1, Stream2, Stream3;
        public Vector4 StreamStab;
        public Vector4 StreamType;
        
        public Vector4 RoomGeom;
        public Vector4 RoomAmb;
        public Vector4 EnfData;
    }
}
