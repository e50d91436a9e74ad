using System.Runtime.InteropServices;

namespace App
{
    #region C ABI

        
    /// <summary>
    /// Five uints, 20 bytes. SystemProperties embeds this inline, so the field order is its native
    /// layout.
    /// </summary>
    internal struct ViewConfigurationViewLayout
    {
        public uint RecommendedWidth;
        public uint MaxWidth;
        public uint RecommendedHeight;
        public uint MaxHeight;
        public uint SampleCount;
    }


    // Raw OpenXR function imports
        
    internal static class OpenXrNative
    {
        /// <summary>
        /// DllImport binds lazily. If the loader library cannot be found on the probing path,
        /// DllNotFoundException is thrown at the first call, not at startup.
        /// </summary>
        const string LibraryName = "openxr_loader";

        /// <summary>
        /// The out handle is meaningful only when the result is Code0. Destroy spaces, swapchains
        /// and the session before the instance they were created from.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrCreateInstance", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateInstance(
            ref InstanceCreateInfo p0, out nint p1);

        [DllImport(LibraryName, EntryPoint = "xrDestroyInstance", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroyInstance(nint p0);

        [DllImport(LibraryName, EntryPoint = "xrGetInstanceProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetInstanceProperties(
            nint p0, ref InstanceProperties p1);

        /// <summary>
        /// The ulong system id returned here is what GetSystemProperties,
        /// EnumerateViewConfigurationViews, GetD3D12GraphicsRequirementsKHR and
        /// SessionCreateInfo.SystemId expect.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrGetSystem", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetSystem(
            nint p0, ref SystemGetInfoData p1, out ulong p2);

        [DllImport(LibraryName, EntryPoint = "xrGetSystemProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetSystemProperties(
            nint p0, ulong p1, ref SystemProperties p2);

        [DllImport(LibraryName, EntryPoint = "xrCreateSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateSession(
            nint p0, ref SessionCreateInfo p1, out nint p2);

        [DllImport(LibraryName, EntryPoint = "xrDestroySession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySession(nint p0);

        [DllImport(LibraryName, EntryPoint = "xrBeginSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue BeginSession(
            nint p0, ref SessionBeginInfo p1);

        [DllImport(LibraryName, EntryPoint = "xrEndSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EndSession(nint p0);

        [DllImport(LibraryName, EntryPoint = "xrCreateReferenceSpace", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateReferenceSpace(
            nint p0, ref ReferenceSpaceCreateInfo p1, out nint p2);

        [DllImport(LibraryName, EntryPoint = "xrDestroySpace", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySpace(nint p0);

        /// <summary>
        /// This uses the two-call idiom. Call first with capacity p3 = 0 and p5 = 0 to read the
        /// count into p4. Then allocate that many elements and call again with p3 set to it.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEnumerateViewConfigurationViews", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateViewConfigurationViews(
            nint p0, ulong p1,
            ViewConfigurationType p2,
            uint p3, ref uint p4,
            nint p5);

        [DllImport(LibraryName, EntryPoint = "xrCreateSwapchain", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateSwapchain(
            nint p0, ref SwapchainCreateInfoExt p1, out nint p2);

        [DllImport(LibraryName, EntryPoint = "xrDestroySwapchain", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySwapchain(nint p0);

        /// <summary>
        /// Uses the same two-call idiom: capacity 0 and a zero buffer first to get the image count.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEnumerateSwapchainImages", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateSwapchainImages(
            nint p0, uint p1,
            ref uint p2, nint p3);

        /// <summary>
        /// Per frame, the order is acquire for an index, wait before writing to that image, then
        /// release before EndFrame.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrAcquireSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue AcquireSwapchainImage(
            nint p0, nint p1, out uint p2);

        [DllImport(LibraryName, EntryPoint = "xrWaitSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue WaitSwapchainImage(nint p0, nint p1);

        [DllImport(LibraryName, EntryPoint = "xrReleaseSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue ReleaseSwapchainImage(nint p0, nint p1);

        /// <summary>
        /// WaitFrame, BeginFrame and EndFrame are called in that order every frame. EndFrame's
        /// DisplayTime comes from the FrameState this call fills.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrWaitFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue WaitFrame(
            nint p0, nint p1, ref FrameState p2);

        [DllImport(LibraryName, EntryPoint = "xrBeginFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue BeginFrame(
            nint p0, ref FrameBeginInfo p1);

        [DllImport(LibraryName, EntryPoint = "xrEndFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EndFrame(
            nint p0, ref FrameEndInfo p1);

        /// <summary>
        /// Uses the same two-call idiom for the view count. p2 is filled alongside the views.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrLocateViews", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue LocateViews(
            nint p0, ref ViewLocateInfoExt p1,
            out ViewState p2,
            uint p3, ref uint p4,
            nint p5);

        /// <summary>
        /// Loop until the result is not Code0, which drains every queued event each frame.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrPollEvent", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue PollEvent(
            nint p0, ref EventDataBuffer p1);

        [DllImport(LibraryName, EntryPoint = "xrEnumerateInstanceExtensionProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateInstanceExtensionProperties(
            nint p0, uint p1,
            ref uint p2, nint p3);

        [DllImport(LibraryName, EntryPoint = "xrGetInstanceProcAddr", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetInstanceProcAddr(
            nint p0, string p1, out nint p2);

        /// <summary>
        /// Under the OpenXR rules this must be called before CreateSession with a D3D12 binding.
        /// The loader exports no extension function: GetInstanceProcAddr with
        /// "xrGetD3D12GraphicsRequirementsKHR" gives the pointer to call through this delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate ResultCodeValue GetD3D12GraphicsRequirementsKHR(
            nint p0, ulong p1, nint p2);

    }
    #endregion
}
