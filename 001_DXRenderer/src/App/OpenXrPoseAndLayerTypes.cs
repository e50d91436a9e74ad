/*
 * Sequential-layout OpenXR records, so field order is the native byte order, and enums whose
 * numbers go straight into or come back from runtime calls. Poses, views and projection views
 * describe where each eye sits and what it sees, and FrameEndInfo carries the finished layers to
 * EndFrame.
 */
namespace App
{
    #region C ABI

    #region POD

    
    internal enum FormFactor : uint
    {
        HeadMountedDisplay = 1,
    }

    
    internal enum ReferenceSpaceType : uint
    {
        /// <summary>
        /// View follows the head, Local is a world-fixed origin near the user's starting position,
        /// and Stage is a floor-level play-area origin.
        /// </summary>
        View  = 1,
        Local = 2,
        Stage = 3
    }

    
    /// <summary>
    /// The imports return ResultCodeValue, not this enum, and the numbering differs: 3 is
    /// SessionLossPending here but Code2 there.
    /// </summary>
    internal enum ResultCode : uint
    {
        Success                      = 0,
        TimeoutExpired               = 1,
        FrameDiscarded               = 2,
        SessionLossPending           = 3,
        EventUnavailable             = 4,
        SpaceBoundsUnavailable       = 5,
        ViewConfigurationUnsupported = 6,
        SessionNotRunning            = 7,
        ValidationFailure            = 8,
    }

    
    /// <summary>
    /// Each value is a distinct bit, so flags combine with | and are tested with &amp;; for
    /// example, 3 means orientation and position are both valid.
    /// </summary>
    internal enum SpaceLocationFlags : uint
    {
        PositionValid       = 2,
        OrientationValid    = 1,
        PositionTracked     = 8,
        OrientationTracked  = 4,
        LinearVelocityValid = 32,
        AngularVelocityValid = 64,
    }

    
    internal struct GraphicsBindingD3D12KHR
    {
        public StructureType Type;
        
        public nint Next;
        
        /// <summary>
        /// Native ID3D12Device and ID3D12CommandQueue interface pointers, passed as raw addresses.
        /// </summary>
        public nint Device;
        
        public nint Queue;
    }

    
    internal struct SessionBeginInfo
    {
        public StructureType Type;
        public nint Next;
        public ViewConfigurationType ViewConfigurationType;
    }

    
    internal struct Posef
    {
        /// <summary>
        /// Orientation comes before Position to match the native pose layout; the identity pose is
        /// Orientation (0, 0, 0, 1) with Position (0, 0, 0).
        /// </summary>
        public Quaternionf Orientation;
        public Vector3f Position;
    }

    
    internal struct Vector3f
    {
        public float X;
        public float Y;
        public float Z;
    }

    
    internal struct SwapchainCreateInfoExt
    {
        public StructureType Type;
        public nint Next;
        public ulong CreateFlags;
        public ulong UsageFlags;
        public long Format;
        public uint SampleCount;
        public uint Width;
        public uint Height;
        public uint FaceCount;
        public uint ArraySize;
        public uint MipCount;
    }

    
    internal struct View
    {
        public StructureType Type;
        public nint Next;
        public Posef Pose;
        public FovF Fov;
    }

    
    internal struct ViewLocateInfo
    {
        public StructureType Type;
        public nint Next;
        public ViewConfigurationType ViewConfigurationType;
        public long DisplayTime;
        public nint Space;
    }

    
    internal struct FrameEndInfo
    {
        public StructureType Type;
        public nint Next;
        public long DisplayTime;
        public EnvironmentBlendMode EnvironmentBlendMode;
        public uint LayerCount;
        public nint Layers;
    }

    
    internal struct CompositionLayerProjectionView
    {
        public StructureType Type;
        public nint Next;
        public Posef Pose;
        public FovF Fov;
        public nint SubImage;
    }

    #endregion

    #endregion
}
