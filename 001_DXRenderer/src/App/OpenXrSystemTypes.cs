/*
 * Records the runtime fills or reads during instance, system and session setup, in sequential
 * layout. Their fixed-length strings are marshalled as character arrays inside the struct rather
 * than as pointers, which makes those structs non-blittable.
 */
using System.Runtime.InteropServices;

namespace App
{
    #region C ABI
    #region POD
        

    
    internal struct InstanceProperties
    {
        public StructureType Type;
        public nint Next;
        public ulong RuntimeVersion;

        /// <summary>
        /// The name takes up 128 inline characters of the struct, so the struct's size and the
        /// offsets of the fields after it depend on SizeConst.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string RuntimeName;
    }

    
    internal struct SystemProperties
    {
        public StructureType Type;
        public nint Next;
        public ulong SystemId;
        public uint VendorId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SystemName;

        public ViewConfigurationViewLayout GraphicsProperties;
        public Extent2Du TrackingProperties;
    }

    
    internal struct Extent2Du
    {
        public uint Width;
        public uint Height;
    }

    
    internal struct SessionCreateInfo
    {
        public StructureType Type;
        public nint Next;
        public uint CreateFlags;
        public ulong SystemId;
        public nint GraphicsBinding;
    }

    
    internal struct ReferenceSpaceCreateInfo
    {
        public StructureType Type;
        public nint Next;
        public ReferenceSpaceType ReferenceSpaceType;
        public Posef PoseInReferenceSpace;
    }

    
    internal struct Quaternionf
    {
        public float X;
        public float Y;
        public float Z;
        public float W;
    }

    
    internal struct SwapchainCreateInfo
    {
        public StructureType Type;
        public nint Next;
        public uint CreateFlags;
        public uint UsageFlags;
        public uint Format;
        public uint SampleCount;
        public uint Width;
        public uint Height;
    }

    
    internal struct SwapchainImageD3D12KHR
    {
        public StructureType Type;
        public nint Next;
        /// <summary>
        /// An ID3D12Resource pointer to one swapchain texture.
        /// </summary>
        public nint Texture;
    }


    
    internal struct FovF
    {
        public float AngleLeft;
        public float AngleRight;
        /// <summary>
        /// Angles are in radians measured from straight ahead, with left and down usually negative:
        /// a symmetric 90° horizontal view has AngleLeft ≈ -0.785 and AngleRight ≈ 0.785.
        /// </summary>
        public float AngleUp;
        public float AngleDown;
    }
    #endregion
    #endregion
}
