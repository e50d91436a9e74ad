/*
 * Enums and sequential-layout records for instance creation, system lookup, swapchain sub-images
 * and projection layers. The StructureType numbers are written into each record's Type field, and
 * the runtime reads that field to interpret the rest, so a wrong number misreads the whole record.
 * Records reach native calls either by ref or through nint pointers to native memory that the
 * caller allocates, fills and keeps alive until the call returns.
 */
using System.Runtime.InteropServices;

namespace App
{
    internal enum ViewConfigurationType : uint
    {
        PrimaryStereo = 1
    }

    
    internal enum EnvironmentBlendMode : uint
    {
        Opaque    = 1,
        Additive     = 2,

        AlphaBlend = 3
    }

    
    /// <summary>
    /// Only Success is zero; members above int.MaxValue fit because the underlying type is uint.
    /// </summary>
    internal enum ResultCodeValue : uint
    {
        Success     = 0,

        Code1    = 1,

        Code2    = 3,
        Code3        = 7,
        Code4   = 8,
        Code5    = 25,
        Code6   = 26,
        Code7    = 27,

        Code8   = 32,

        Code9    = 4294901761,

        Code10       = 4294901762,
        Code11       = 4294901763,
        Code12   = 4294901764,

        Code13    = 4294901766,
        Code14      = 4294901767,

        Code15      = 4294901768,
        Code16      = 4294901769,
        Code17      = 4294901770,
        Code18       = 4294901771,

        Code19      = 4294901772,

        Code20   = 4294901774,

        Code21       = 4294901775,
        Code22          = 4294901776,

        Code23        = 4294901777,
        Code24      = 4294901778,

        Code25        = 4294901779,
        Code26        = 4294901780,
        Code27        = 4294901781,
        Code28        = 4294901782,
        Code29        = 4294901783,
        Code30        = 4294901784,
        Code31        = 4294901785,
        Code32          = 4294901786,
        Code33          = 4294901787,
        Code34          = 4294901788,
        Code35          = 4294901789,
        Code36          = 4294901790,
        Code37          = 4294901791,
        Code38          = 4294901792,
        Code39          = 4294901793,
        Code40          = 4294901794,
        Code41          = 4294901795,
        Code42          = 4294901796,
        Code43          = 4294901797,
        Code44          = 4294901798,
        Code45          = 4294901799,
        Code46          = 4294901800,
        Code47          = 4294901801,
        Code48          = 4294901802,
        Code49          = 4294901803,
        Code50          = 4294901804,
        Code51          = 4294901805,
        Code52         = 4294901806,
        Code53         = 4294901807,
    }

    
    internal enum SwapchainCreateFlags : uint
    {
        ProtectedContent     = 1,
        StaticImage    = 2,

        Reserved        = 4
    }

    
    /// <summary>
    /// Members are not in numeric order; a repeated number would make two names alias one type, so
    /// any new member needs a value not used yet.
    /// </summary>
    internal enum StructureType : uint
    {
        ViewConfigurationViewType  = 2,
        ViewStateType    = 3,
        SessionCreateType    = 5,
        FrameStateType   = 6,
        SwapchainCreateType   = 8,
        SwapchainImageType  = 9,
        EventDataType     = 11,
        SessionBeginType    = 12,
        SystemGetType      = 13,
        ViewLocateType          = 14,
        ActionStateType       = 16,
        GraphicsBindingType  = 100001001,
        GraphicsRequirementsType       = 100008001,
        ApplicationInfoType         = 19,
        InstancePropertiesType = 20,
        SystemPropertiesType    = 100001000,
        SessionStateType            = 21,
        FrameEndType         = 22,
        FrameWaitType       = 23,
        FrameBeginType  = 24,
        CompositionLayerType = 25,
        SpaceLocationType     = 26,
        SwapchainImageAcquireType       = 51,
        InstanceCreateType = 1,
        ReferenceSpaceCreateType = 4,
        DepthInfoType = 7,
        ProjectionViewType = 10
    }

    
    internal struct ApplicationInfo 
    {
        /// <summary>
        /// Both strings are inline buffers, and since ApplicationInfo sits by value inside
        /// InstanceCreateInfo, they make InstanceCreateInfo non-blittable too.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ApplicationName;

        public uint ApplicationVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EngineName;

        public uint EngineVersion;
        public uint ApiVersion;
    }


    
    internal struct SystemGetInfo 
    {
        public StructureType Type;
        public nint Next;
        public FormFactor FormFactor;
    }


    
    internal struct SwapchainSubImage 
    {
        public nint Swapchain;
        /// <summary>
        /// Offset and Extent are in pixels within the swapchain image; for example, X 0, Y 0, Width
        /// 1440, Height 1600 covers a whole 1440 by 1600 image.
        /// </summary>
        public Rect2Di ImageRect; 
        /// <summary>
        /// The array layer to use when the swapchain has an ArraySize above 1; otherwise 0.
        /// </summary>
        public uint ImageArrayIndex;
    }


    
    internal struct Rect2Di 
    {
        public Offset2Di Offset;
        public Extent2Di Extent;
    }

    
    internal struct Extent2Di
    {
        public int Width;
        public int Height;
    }

    
    internal struct Offset2Di
    {
        public int X;
        public int Y;
    }

    
    internal struct CompositionLayerProjection
    {
        public StructureType Type;
        public nint Next;
        public uint LayerFlags;
        public nint Space;
        public uint ViewCount;
        /// <summary>
        /// Points to ViewCount CompositionLayerProjectionView records, two for PrimaryStereo, in
        /// the same view order LocateViews returns.
        /// </summary>
        public nint Views;
    }

    
    internal struct CompositionLayerDepthInfoKHR 
    {
        public StructureType Type;
        public nint Next;
        public nint SubImage;
        /// <summary>
        /// MinDepth and MaxDepth give the range of depth-buffer values used, usually 0 to 1; NearZ
        /// and FarZ are the view-space distances of the near and far planes.
        /// </summary>
        public float MinDepth;
        public float MaxDepth;
        public float NearZ;
        public float FarZ;
    }

    
    /// <summary>
    /// The string field makes this non-blittable, so elements read back from the nint buffer of
    /// EnumerateInstanceExtensionProperties need per-element conversion such as
    /// Marshal.PtrToStructure.
    /// </summary>
    internal struct ExtensionProperties
    {
        public StructureType Type;
        public nint Next;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ExtensionName;
        
        public uint ExtensionVersion;
    }


    
    internal struct InstanceCreateInfo
    {
        public StructureType Type;
        
        public nint Next;
        
        public uint CreateFlags;
        
        public ApplicationInfo ApplicationInfo;
        public uint EnabledApiLayerCount;
        
        /// <summary>
        /// Each names-pointer addresses an array of native string pointers whose length is the
        /// count before it.
        /// </summary>
        public nint EnabledApiLayerNames;
        public uint EnabledExtensionCount;
        
        public nint EnabledExtensionNames;
    }


    
    internal struct EventDataBuffer
    {
        /// <summary>
        /// OpenXR expects Type to be set to EventDataType before every PollEvent call, because a
        /// returned event overwrites it with that event's own type.
        /// </summary>
        public StructureType Type;
        
        public nint Next;
        
        public int Varying;
    }


    
    internal struct FrameBeginInfo
    {
        public StructureType Type;
        
        public nint Next;
    }
}
