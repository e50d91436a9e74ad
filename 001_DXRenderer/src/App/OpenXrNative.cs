/*
 * Raw P/Invoke bindings to the OpenXR loader, each returning ResultCodeValue, with handles carried
 * as nint and results written into ref or out structs or into native buffers the caller provides.
 * The API expects a fixed order: create the instance, get the system id, query the D3D12
 * requirements, create and begin the session, then create reference spaces and swapchains. Each
 * frame drains PollEvent, calls WaitFrame, BeginFrame and LocateViews, acquires, waits on and
 * releases each swapchain image, and ends with EndFrame. Teardown runs in reverse.
 */
using System.Runtime.InteropServices;

namespace App
{
    #region C ABI

        
    /// <summary>
    /// Five uints with no Type or Next header, 20 bytes in sequential layout, so field order must
    /// match the native record.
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
        /// DllImport resolves this name through the platform's library search, adding the .dll
        /// suffix on Windows, so the loader must sit beside the executable or on the search path.
        /// </summary>
        const string LibraryName = "openxr_loader";

        /// <summary>
        /// The out handle is meaningful only when the result is Success. Destroy spaces, swapchains
        /// and the session before the instance they were created from.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrCreateInstance", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateInstance(
            ref InstanceCreateInfo createInfo, out nint instance);

        [DllImport(LibraryName, EntryPoint = "xrDestroyInstance", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroyInstance(nint instance);

        [DllImport(LibraryName, EntryPoint = "xrGetInstanceProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetInstanceProperties(
            nint instance, ref InstanceProperties instanceProperties);

        /// <summary>
        /// The systemId written here is the input to GetSystemProperties,
        /// EnumerateViewConfigurationViews and SessionCreateInfo.SystemId.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrGetSystem", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetSystem(
            nint instance, ref SystemGetInfo getInfo, out ulong systemId);

        [DllImport(LibraryName, EntryPoint = "xrGetSystemProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetSystemProperties(
            nint instance, ulong systemId, ref SystemProperties properties);

        [DllImport(LibraryName, EntryPoint = "xrCreateSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateSession(
            nint instance, ref SessionCreateInfo createInfo, out nint session);

        [DllImport(LibraryName, EntryPoint = "xrDestroySession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySession(nint session);

        /// <summary>
        /// Moves the session into the running state; OpenXR expects this only after PollEvent has
        /// reported that the session is ready.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrBeginSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue BeginSession(
            nint session, ref SessionBeginInfo beginInfo);

        [DllImport(LibraryName, EntryPoint = "xrEndSession", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EndSession(nint session);

        /// <summary>
        /// Poses from LocateViews and in projection layers are expressed relative to the space
        /// returned here, so the handle given as ViewLocateInfo.Space and
        /// CompositionLayerProjection.Space decides the frame of reference.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrCreateReferenceSpace", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateReferenceSpace(
            nint session, ref ReferenceSpaceCreateInfo createInfo, out nint space);

        [DllImport(LibraryName, EntryPoint = "xrDestroySpace", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySpace(nint space);

        /// <summary>
        /// This uses the two-call idiom. Call first with viewCapacityInput = 0 and views = 0 to read
        /// the count into viewCountOutput. Then allocate that many elements and call again with
        /// viewCapacityInput set to it.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEnumerateViewConfigurationViews", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateViewConfigurationViews(
            nint instance, ulong systemId,
            ViewConfigurationType viewConfigurationType,
            uint viewCapacityInput, ref uint viewCountOutput,
            nint views);

        /// <summary>
        /// The out handle names one ring of images, which EnumerateSwapchainImages lists and
        /// AcquireSwapchainImage indexes into.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrCreateSwapchain", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue CreateSwapchain(
            nint session, ref SwapchainCreateInfoExt createInfo, out nint swapchain);

        [DllImport(LibraryName, EntryPoint = "xrDestroySwapchain", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue DestroySwapchain(nint swapchain);

        /// <summary>
        /// Same two-call idiom; on the second call images must point to imageCountOutput native
        /// SwapchainImageD3D12KHR records, each with Type already set to SwapchainImageType.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEnumerateSwapchainImages", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateSwapchainImages(
            nint swapchain, uint imageCapacityInput,
            ref uint imageCountOutput, nint images);

        /// <summary>
        /// index selects an entry of the array EnumerateSwapchainImages filled; OpenXR requires
        /// this acquire, then WaitSwapchainImage before drawing, then ReleaseSwapchainImage before
        /// EndFrame.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrAcquireSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue AcquireSwapchainImage(
            nint swapchain, nint acquireInfo, out uint index);

        [DllImport(LibraryName, EntryPoint = "xrWaitSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue WaitSwapchainImage(nint swapchain, nint waitInfo);

        [DllImport(LibraryName, EntryPoint = "xrReleaseSwapchainImage", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue ReleaseSwapchainImage(nint swapchain, nint releaseInfo);

        /// <summary>
        /// Blocks to pace the application to the display; each successful call pairs with one
        /// BeginFrame and one EndFrame.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrWaitFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue WaitFrame(
            nint session, nint frameWaitInfo, ref FrameState frameState);

        [DllImport(LibraryName, EntryPoint = "xrBeginFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue BeginFrame(
            nint session, ref FrameBeginInfo frameBeginInfo);

        /// <summary>
        /// When LayerCount is nonzero, Layers must point to native memory that stays valid until
        /// this call returns.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEndFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EndFrame(
            nint session, ref FrameEndInfo frameEndInfo);

        /// <summary>
        /// Uses the same two-call idiom for the view count. viewState is filled alongside the views.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrLocateViews", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue LocateViews(
            nint session, ref ViewLocateInfo viewLocateInfo,
            out ViewState viewState,
            uint viewCapacityInput, ref uint viewCountOutput,
            nint views);

        /// <summary>
        /// Loop until the result is not Success, which drains every queued event each frame.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrPollEvent", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue PollEvent(
            nint instance, ref EventDataBuffer eventData);

        /// <summary>
        /// Another two-call idiom; a layerName of 0 lists extensions that are not tied to a named
        /// API layer.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrEnumerateInstanceExtensionProperties", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue EnumerateInstanceExtensionProperties(
            nint layerName, uint propertyCapacityInput,
            ref uint propertyCountOutput, nint properties);

        /// <summary>
        /// name is marshalled as a null-terminated ANSI string under the default CharSet;
        /// Marshal.GetDelegateForFunctionPointer turns the returned address into a callable
        /// delegate.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "xrGetInstanceProcAddr", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ResultCodeValue GetInstanceProcAddr(
            nint instance, string name, out nint function);

        /// <summary>
        /// Under the OpenXR rules this must be called before CreateSession with a D3D12 binding.
        /// The loader exports no extension function: GetInstanceProcAddr with
        /// "xrGetD3D12GraphicsRequirementsKHR" gives the pointer to call through this delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate ResultCodeValue GetD3D12GraphicsRequirementsKHR(
            nint instance, ulong systemId, nint graphicsRequirements);

    }
    #endregion
}
