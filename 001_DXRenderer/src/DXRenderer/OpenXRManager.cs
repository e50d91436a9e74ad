/*
 * Wraps an OpenXR stereo session that renders through a caller's Direct3D 12 device and command
 * queue. Initialize creates the instance, the head-mounted system, the session, a local reference
 * space and per-eye swapchains in that order, each step using handles stored by the one before,
 * and it stops at the first failure. Each frame, WaitFrame stores the frame state whose predicted
 * display time LocateViews and EndFrame use. LocateViews keeps the eye views that EndFrame
 * submits, and EndFrame submits nothing unless BeginFrame has succeeded since the last EndFrame.
 * Dispose destroys handles from the swapchains back to the instance.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using App.Text;

namespace DXRenderer
{
    public class OpenXRManager : IDisposable
    {
        // OpenXR handles
        private IntPtr instance = IntPtr.Zero;
        /// <summary>
        /// Session handle from CreateSession. BeginSession, EndSession, WaitFrame, BeginFrame,
        /// LocateViews and EndFrame all pass it, and Dispose destroys it after the swapchains and
        /// the space made from it.
        /// </summary>
        private IntPtr session = IntPtr.Zero;
        /// <summary>
        /// Local reference space. LocateViews locates the eyes in it and EndFrame names it as the
        /// projection layer's space, so poses and submission share one coordinate frame.
        /// </summary>
        private IntPtr space = IntPtr.Zero;
        /// <summary>
        /// Id of the head-mounted system found by GetSystem. CreateSession and the view
        /// configuration enumeration both need it, so GetSystem must run before them.
        /// </summary>
        private ulong systemId = 0;

        // OpenXR state
        private App.SessionState sessionState;

        /// <summary>
        /// Replaced by each WaitFrame and read by ShouldRender, LocateViews and EndFrame. Before
        /// the first WaitFrame these see a zeroed state with a predicted display time of 0.
        /// </summary>
        private App.FrameState frameState = default;
        /// <summary>
        /// Set by a BeginFrame that does not fail and cleared at the end of EndFrame. EndFrame
        /// checks only this flag before submitting.
        /// </summary>
        private bool frameBegun = false;
        private bool initialized = false;
        private int eyeWidth = 0;
        private int eyeHeight = 0;
        /// <summary>
        /// Set in Initialize before CreateInstance, which enables the second extension only when
        /// this is true. It also decides whether depth swapchains are created and whether EndFrame
        /// chains depth data.
        /// </summary>
        private bool depthSupported = false;
        /// <summary>
        /// Starting value, kept until LocateViews measures eye positions more than 0.001 apart.
        /// </summary>
        private float ipd = 0.063f;

        /// <summary>
        /// The per-eye arrays are indexed 0 and 1. Handles stay IntPtr.Zero until CreateSwapchain
        /// stores them, so Dispose skips swapchains that were never made and EndFrame skips missing
        /// depth swapchains.
        /// </summary>
        private readonly IntPtr[] swapchains = new IntPtr[2];
        private readonly IntPtr[] depthSwapchains = new IntPtr[2];
        private readonly int[] swapchainCounts = new int[2];
        private readonly int[] depthSwapchainCounts = new int[2];
        /// <summary>
        /// Texture pointers for each eye, indexed by the image index the runtime returns on
        /// acquire. Each inner array is null until the matching swapchain is created.
        /// </summary>
        private readonly IntPtr[][] swapchainImages = new IntPtr[2][];
        private readonly IntPtr[][] depthSwapchainImages = new IntPtr[2][];
        /// <summary>
        /// Image index from the latest acquire for each eye. AcquireColorImage passes the element
        /// as the out target and then looks up the texture with it.
        /// </summary>
        private readonly uint[] colorImageIndices = new uint[2];
        /// <summary>
        /// True only between a successful AcquireColorImage and the next ReleaseColorImage for that
        /// eye, so a release without an acquire does nothing.
        /// </summary>
        private readonly bool[] swapchainAcquired = new bool[2];
        /// <summary>
        /// Filled by LocateViews and read by EndFrame for each projection view's pose and field of
        /// view. Until the first successful LocateViews the entries are default values.
        /// </summary>
        private App.View[] views = new App.View[2];

        public bool IsInitialized
        {
            get { return initialized; }
            private set { initialized = value; }
        }

        public bool IsSessionRunning
        {
            // In this class sessionState changes only in BeginSession, to Running, and in
            // EndSession, to Stopping. So this is true after a successful BeginSession and false
            // after EndSession.
            get { return sessionState == App.SessionState.Synchronized || sessionState == App.SessionState.Visible || sessionState == App.SessionState.Running; }
        }

        public bool ShouldRender
        {
            // The runtime reports the flag as an integer, and any nonzero value counts as true. It
            // reflects the latest WaitFrame.
            get { return frameState.ShouldRender != 0; }
        }

        public int EyeWidth
        {
            get { return eyeWidth; }
            private set { eyeWidth = value; }
        }

        public int EyeHeight
        {
            get { return eyeHeight; }
            private set { eyeHeight = value; }
        }

        public float IPD
        {
            get { return ipd; }
            private set { ipd = value; }
        }

        public bool Initialize(IntPtr d3d12Device, IntPtr d3d12CommandQueue)
        {
            // Both pointers go to the runtime in the session's graphics binding. A zero for either
            // returns false before any OpenXR call.
            if (d3d12Device == IntPtr.Zero || d3d12CommandQueue == IntPtr.Zero)
            {
                DebugLogger.Warn(StringTable.Ky());
                return false;
            }

            // A failing step returns false without destroying what earlier steps created. Those
            // handles stay in their fields, so Dispose still releases them. An exception is logged
            // and also gives false.
            try
            {
                // Check extension support
                if (!IsExtensionSupported(StringTable.KZ()))
                {
                    DebugLogger.Warn(StringTable.Kz());
                    return false;
                }

                // Depth is optional. A missing extension does not fail Initialize; it only shrinks
                // the extension list and skips the depth swapchains.
                depthSupported = IsExtensionSupported(StringTable.kA());

                // Create instance
                if (!CreateInstance())
                {
                    DebugLogger.Warn(StringTable.ka());
                    return false;
                }

                // Get system
                if (!GetSystem())
                {
                    DebugLogger.Warn(StringTable.kB());
                    return false;
                }

                // Create session - requires D3D12 extension
                if (!CreateSession(d3d12Device, d3d12CommandQueue))
                {
                    DebugLogger.Warn(StringTable.kb());
                    return false;
                }

                // Create reference space
                if (!CreateReferenceSpace())
                {
                    DebugLogger.Warn(StringTable.kC());
                    return false;
                }

                // Create swapchains
                if (!CreateSwapchains())
                {
                    DebugLogger.Warn(StringTable.kc());
                    return false;
                }

                // Set only after every step succeeds, so IsInitialized can be false while some
                // handles are open.
                IsInitialized = true;
                DebugLogger.Info(StringTable.kD() + EyeWidth + StringTable.kd() + EyeHeight + StringTable.kE() + depthSupported);
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Error(StringTable.ke() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the two-call pattern: the first call, with capacity 0 and no buffer, only returns
        /// the count, and the second fills a buffer sized for that count. It runs before any
        /// instance exists.
        /// </summary>
        private bool IsExtensionSupported(string ext)
        {
            uint count = 0;
            var result = App.OpenXrNative.EnumerateInstanceExtensionProperties(IntPtr.Zero, 0, ref count, IntPtr.Zero);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Warn(StringTable.kF() + result);
                return false;
            }

            int size = Marshal.SizeOf<App.ExtensionProperties>();
            // count * size is computed as a long and cast to int. If count is 0, the buffer is
            // empty, both loops are skipped and the result is false.
            IntPtr ptr = Marshal.AllocHGlobal((int)(count * size));
            try
            {
                // Initialize the structure type of every entry
                for (uint i = 0; i < count; i++)
                {
                    // The type field at the start of each entry is set before the runtime fills
                    // it. Entry i starts at ptr + i * size.
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        3
                    );
                }

                // count is both the capacity passed in and, by ref, the number written back, so
                // the loop below reads only entries the runtime filled.
                result = App.OpenXrNative.EnumerateInstanceExtensionProperties(IntPtr.Zero, count, ref count, ptr);
                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Warn(StringTable.kf() + result);
                    return false;
                }

                for (uint i = 0; i < count; i++)
                {
                    IntPtr itemPtr = ptr + (int)(i * size);
                    // extensionName is a string at offset 16 after type and next
                    string? extName = Marshal.PtrToStringAnsi(itemPtr + 16);
                    // C# string equality is ordinal, so the name must match exactly, case
                    // included.
                    if (extName == ext)
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                // Runs on every exit, the early returns included.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Enables the required extension, and the optional one too when depthSupported is already
        /// true. Initialize's support checks must therefore run first.
        /// </summary>
        private bool CreateInstance()
        {
            // The API version is packed with the major number in the high bits, so 65536 is
            // 1 << 16 with a minor of 0.
            var appInfo = new App.ApplicationInfo
            {
                ApplicationName = StringTable.kG(),
                ApplicationVersion = 1,
                EngineName = StringTable.kg(),
                EngineVersion = 1,
                ApiVersion = 65536u
            };

            string[] extensions = depthSupported
                ? new[] { StringTable.KZ(), StringTable.kA() }
                : new[] { StringTable.KZ() };

            // Builds a native array of string pointers. Each name is copied to its own ANSI buffer
            // and its address is written at i * IntPtr.Size, for example at offsets 0 and 8 for
            // two names in a 64-bit process.
            IntPtr extensionsPtr = Marshal.AllocHGlobal(extensions.Length * IntPtr.Size);
            try
            {
                for (int i = 0; i < extensions.Length; i++)
                {
                    Marshal.WriteIntPtr(
                        extensionsPtr + i * IntPtr.Size,
                        Marshal.StringToHGlobalAnsi(extensions[i])
                    );
                }

                var instanceInfo = new App.InstanceCreateInfo
                {
                    Type = App.StructureType.InstanceCreateType,
                    Next = IntPtr.Zero,
                    CreateFlags = 0,
                    ApplicationInfo = appInfo,
                    EnabledApiLayerCount = 0,
                    EnabledApiLayerNames = IntPtr.Zero,
                    EnabledExtensionCount = (uint)extensions.Length,
                    EnabledExtensionNames = extensionsPtr
                };

                var result = App.OpenXrNative.CreateInstance(ref instanceInfo, out instance);
                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Error(StringTable.kH() + result);
                    return false;
                }

                // Get instance properties
                var instanceProps = new App.InstanceProperties
                {
                    Type = App.StructureType.InstancePropertiesType,
                    Next = IntPtr.Zero,
                    RuntimeName = new string('\0', 128)
                };

                // RuntimeName starts as 128 NUL characters, and trailing NULs are trimmed before
                // logging, so a shorter name is logged without padding.
                App.OpenXrNative.GetInstanceProperties(instance, ref instanceProps);
                DebugLogger.Info(StringTable.kh() + instanceProps.RuntimeName?.TrimEnd('\0') + StringTable.kI() + instanceProps.RuntimeVersion);

                return true;
            }
            finally
            {
                // Runs on every exit, a failed CreateInstance included. Each name buffer is read
                // back from the array and freed before the array itself.
                for (int i = 0; i < extensions.Length; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(extensionsPtr + i * IntPtr.Size);
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                }
                Marshal.FreeHGlobal(extensionsPtr);
            }
        }

        /// <summary>
        /// Stores the id of the head-mounted system for the instance. The system properties are
        /// fetched only for the log line, and the name buffer is trimmed the same way as the
        /// runtime name.
        /// </summary>
        private bool GetSystem()
        {
            var systemGetInfo = new App.SystemGetInfo
            {
                Type = App.StructureType.SystemGetType,
                Next = IntPtr.Zero,
                FormFactor = App.FormFactor.HeadMountedDisplay
            };

            var result = App.OpenXrNative.GetSystem(instance, ref systemGetInfo, out systemId);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.ki() + result);
                return false;
            }

            var systemProps = new App.SystemProperties
            {
                Type = App.StructureType.SystemPropertiesType,
                Next = IntPtr.Zero,
                SystemName = new string('\0', 256)
            };

            App.OpenXrNative.GetSystemProperties(instance, systemId, ref systemProps);
            DebugLogger.Info(StringTable.kJ() + systemProps.SystemName?.TrimEnd('\0') + StringTable.kj() + systemProps.GraphicsProperties.MaxWidth + StringTable.kd() + systemProps.GraphicsProperties.MaxHeight);

            return true;
        }

        /// <summary>
        /// The binding is copied to unmanaged memory because the create info holds it by pointer.
        /// The buffer is freed once CreateSession has returned, whether or not it succeeded.
        /// </summary>
        private bool CreateSession(IntPtr device, IntPtr commandQueue)
        {
            // Marshal the graphics binding to unmanaged memory
            IntPtr bindingPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.GraphicsBindingD3D12KHR>());
            try
            {
                // Use Marshal.StructureToPtr for proper alignment
                var graphicsBinding = new App.GraphicsBindingD3D12KHR
                {
                    Type = App.StructureType.GraphicsBindingType,
                    Next = IntPtr.Zero,
                    Device = device,
                    Queue = commandQueue
                };
                Marshal.StructureToPtr(graphicsBinding, bindingPtr, fDeleteOld: false);

                var createInfo = new App.SessionCreateInfo
                {
                    Type = App.StructureType.SessionCreateType,
                    Next = IntPtr.Zero,
                    CreateFlags = 0,
                    SystemId = systemId,
                    GraphicsBinding = bindingPtr
                };

                var result = App.OpenXrNative.CreateSession(instance, ref createInfo, out session);
                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Error(StringTable.kK() + result);
                    return false;
                }

                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(bindingPtr);
            }
        }

        /// <summary>
        /// The pose is the identity: W = 1 with zero axis parts and a zero position. The space's
        /// origin and axes therefore match the runtime's local reference space.
        /// </summary>
        private bool CreateReferenceSpace()
        {
            // Create reference space
            var spaceCreate = new App.ReferenceSpaceCreateInfo
            {
                Type = App.StructureType.ReferenceSpaceCreateType,
                Next = IntPtr.Zero,
                ReferenceSpaceType = App.ReferenceSpaceType.Local,
                PoseInReferenceSpace = new App.Posef
                {
                    Orientation = new App.Quaternionf { X = 0, Y = 0, Z = 0, W = 1 },
                    Position = new App.Vector3f { X = 0, Y = 0, Z = 0 }
                }
            };

            var result = App.OpenXrNative.CreateReferenceSpace(session, ref spaceCreate, out space);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kk() + result);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two-call enumeration of the stereo view configuration. Fewer than two views counts as
        /// failure, because every per-eye array here holds exactly two entries.
        /// </summary>
        private bool CreateSwapchains()
        {
            // Get configuration views
            uint viewCount = 0;
            var result = App.OpenXrNative.EnumerateViewConfigurationViews(
                instance,
                systemId,
                App.ViewConfigurationType.PrimaryStereo,
                0,
                ref viewCount,
                IntPtr.Zero
            );

            if (result != App.ResultCodeValue.Success || viewCount < 2)
            {
                DebugLogger.Error(StringTable.kL() + result);
                return false;
            }

            int size = Marshal.SizeOf<App.ViewConfigurationView>();
            IntPtr ptr = Marshal.AllocHGlobal((int)(viewCount * size));
            try
            {
                // Each entry's type field is set before the second call fills it.
                for (uint i = 0; i < viewCount; i++)
                {
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        14
                    );
                }

                result = App.OpenXrNative.EnumerateViewConfigurationViews(
                    instance,
                    systemId,
                    App.ViewConfigurationType.PrimaryStereo,
                    viewCount,
                    ref viewCount,
                    ptr
                );

                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Error(StringTable.kl() + result);
                    return false;
                }

                // Only the first view is read, and its recommended size is used for both eyes. For
                // example, a recommendation of 1440 by 1600 gives 1440x1600 color and depth images
                // for each eye.
                var configView = Marshal.PtrToStructure<App.ViewConfigurationView>(ptr);
                EyeWidth = (int)configView.Layout.RecommendedWidth;
                EyeHeight = (int)configView.Layout.RecommendedHeight;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            // Create swapchains for each eye
            for (int eye = 0; eye < 2; eye++)
            {
                if (!CreateSwapchain(eye, false))
                {
                    DebugLogger.Error(StringTable.kM() + eye);
                    return false;
                }

                if (depthSupported && !CreateSwapchain(eye, true))
                {
                    DebugLogger.Error(StringTable.km() + eye);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates one single-sample swapchain at the eye size, with one face, one array layer and
        /// one mip. It enumerates the images with the two-call pattern and stores the handle, image
        /// count and texture pointers in the color or depth arrays, chosen by isDepth.
        /// </summary>
        private bool CreateSwapchain(int eyeIndex, bool isDepth)
        {
            var createInfo = new App.SwapchainCreateInfoExt
            {
                Type = App.StructureType.SwapchainCreateType,
                Next = IntPtr.Zero,
                CreateFlags = 0,
                UsageFlags = isDepth ? 2u : 33u,  // usage flags
                Format = isDepth ? 40 : 28,  // DXGI_FORMAT_D32_FLOAT : DXGI_FORMAT_R8G8B8A8_UNORM
                SampleCount = 1,
                Width = (uint)EyeWidth,
                Height = (uint)EyeHeight,
                FaceCount = 1,
                ArraySize = 1,
                MipCount = 1
            };

            var result = App.OpenXrNative.CreateSwapchain(session, ref createInfo, out var swapchainPtr);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kN() + eyeIndex + StringTable.EO() + (isDepth ? StringTable.kO() : StringTable.kn()) + StringTable.ko() + result);
                return false;
            }

            // Enumerate images
            uint imageCount = 0;
            // The first call only returns the image count.
            result = App.OpenXrNative.EnumerateSwapchainImages(
                swapchainPtr,
                0,
                ref imageCount,
                IntPtr.Zero
            );

            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kP() + result);
                return false;
            }

            int imageSize = Marshal.SizeOf<App.SwapchainImageD3D12KHR>();
            IntPtr imagesPtr = Marshal.AllocHGlobal((int)(imageCount * imageSize));
            try
            {
                // Initialize the image structure types
                for (uint i = 0; i < imageCount; i++)
                {
                    // Each entry's type field is set before the runtime fills it.
                    Marshal.WriteInt32(
                        imagesPtr + (int)(i * imageSize),
                        100001001
                    );
                }

                result = App.OpenXrNative.EnumerateSwapchainImages(
                    swapchainPtr,
                    imageCount,
                    ref imageCount,
                    imagesPtr
                );

                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Error(StringTable.kp() + result);
                    return false;
                }

                // Only each image's texture pointer is kept, copied into a managed array, so
                // freeing imagesPtr afterwards loses nothing.
                var imagePtrs = new IntPtr[imageCount];
                for (uint i = 0; i < imageCount; i++)
                {
                    var imgStruct = Marshal.PtrToStructure<App.SwapchainImageD3D12KHR>(imagesPtr + (int)(i * imageSize));
                    imagePtrs[i] = imgStruct.Texture;
                }

                // The fields change only after every call has succeeded, and they replace whatever
                // was stored for this eye.
                if (isDepth)
                {
                    depthSwapchains[eyeIndex] = swapchainPtr;
                    depthSwapchainCounts[eyeIndex] = (int)imageCount;
                    depthSwapchainImages[eyeIndex] = imagePtrs;
                }
                else
                {
                    swapchains[eyeIndex] = swapchainPtr;
                    swapchainCounts[eyeIndex] = (int)imageCount;
                    swapchainImages[eyeIndex] = imagePtrs;
                }

                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(imagesPtr);
            }
        }

        /// <summary>
        /// Drains the event queue and throws the events away. The same buffer is reused, and its
        /// type field, which each read overwrites, is set again before the next. Session state is
        /// only changed by BeginSession and EndSession.
        /// </summary>
        public void PollEvents()
        {
            var evt = new App.EventDataBuffer
            {
                Type = App.StructureType.EventDataType,
                Next = IntPtr.Zero,
                Varying = 0
            };

            // The loop ends at the first result other than Success, whether the queue is empty or
            // the call failed.
            while (App.OpenXrNative.PollEvent(instance, ref evt) == App.ResultCodeValue.Success)
            {
                evt.Type = App.StructureType.EventDataType;
            }
        }

        /// <summary>
        /// Must run before LocateViews and EndFrame in each frame, because they use the predicted
        /// display time it stores. A new state with only type and next set replaces the old one
        /// before the call. Failure is only logged.
        /// </summary>
        public void WaitFrame()
        {
            frameState = new App.FrameState
            {
                Type = App.StructureType.FrameStateType,
                Next = IntPtr.Zero
            };

            var result = App.OpenXrNative.WaitFrame(session, IntPtr.Zero, ref frameState);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kQ() + result);
            }
        }

        public void BeginFrame()
        {
            var frameBeginInfo = new App.FrameBeginInfo
            {
                Type = App.StructureType.FrameBeginType,
                Next = IntPtr.Zero
            };

            var result = App.OpenXrNative.BeginFrame(session, ref frameBeginInfo);
            // Only negative results count as failure here, while most other calls in this class
            // reject anything but Success.
            if ((int)result < 0)
            {
                DebugLogger.Error(StringTable.kq() + result);
                return;
            }

            // Set on any success code, frame discarded included; EndFrame does nothing unless this
            // is true, so a failed begin submits no frame.
            frameBegun = true;
        }

        /// <summary>
        /// Returns two eye poses in the local space at the last WaitFrame's predicted display time.
        /// On failure it returns two default poses and leaves views unchanged, so EndFrame would
        /// then submit the earlier views.
        /// </summary>
        public EyePose[] LocateViews()
        {
            var locateInfo = new App.ViewLocateInfo
            {
                Type = App.StructureType.ViewLocateType,
                Next = IntPtr.Zero,
                ViewConfigurationType = App.ViewConfigurationType.PrimaryStereo,
                DisplayTime = frameState.PredictedDisplayTime,
                Space = space
            };

            // The capacity is fixed at two, matching the view count checked in CreateSwapchains.
            // viewCount is passed by ref and may be written back, but only two entries are read.
            uint viewCount = 2;
            int size = Marshal.SizeOf<App.View>();
            IntPtr ptr = Marshal.AllocHGlobal((int)viewCount * size);
            try
            {
                for (uint i = 0; i < viewCount; i++)
                {
                    // Each view's type field is set before the runtime fills it.
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        25
                    );
                }

                var result = App.OpenXrNative.LocateViews(session, ref locateInfo, out App.ViewState viewState, viewCount, ref viewCount, ptr);
                if (result != App.ResultCodeValue.Success)
                {
                    DebugLogger.Error(StringTable.kR() + result);
                    return new EyePose[2];
                }

                // Each view is kept in views for EndFrame and also converted to System.Numerics
                // types for the caller. The four field-of-view angles are copied as given.
                var eyePoses = new EyePose[2];
                for (int i = 0; i < 2; i++)
                {
                    IntPtr viewPtr = ptr + i * size;
                    views[i] = Marshal.PtrToStructure<App.View>(viewPtr);
                    eyePoses[i] = new EyePose
                    {
                        Position = new Vector3(views[i].Pose.Position.X, views[i].Pose.Position.Y, views[i].Pose.Position.Z),
                        Orientation = new Quaternion(views[i].Pose.Orientation.X, views[i].Pose.Orientation.Y, views[i].Pose.Orientation.Z, views[i].Pose.Orientation.W),
                        FovLeft = views[i].Fov.AngleLeft,
                        FovRight = views[i].Fov.AngleRight,
                        FovUp = views[i].Fov.AngleUp,
                        FovDown = views[i].Fov.AngleDown
                    };
                }

                // Example: positions (-0.032, 0, 0) and (0.032, 0, 0) are 0.064 apart, so IPD
                // becomes 0.064. Positions closer than 0.001, such as two zero poses, keep the
                // previous value.
                float eyeDistance = Vector3.Distance(eyePoses[0].Position, eyePoses[1].Position);
                if (eyeDistance > 0.001f)
                {
                    IPD = eyeDistance;
                }

                return eyePoses;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Acquires the eye's next color image, waits for it and returns its texture pointer, or
        /// IntPtr.Zero if either call fails. An eyeIndex outside 0 to 1 throws from the array
        /// access.
        /// </summary>
        public IntPtr AcquireColorImage(int eyeIndex)
        {
            // The runtime writes the image index straight into colorImageIndices[eyeIndex].
            var result = App.OpenXrNative.AcquireSwapchainImage(
                swapchains[eyeIndex],
                IntPtr.Zero,
                out colorImageIndices[eyeIndex]
            );

            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kr() + eyeIndex + StringTable.StringResource46() + result);
                return IntPtr.Zero;
            }

            result = App.OpenXrNative.WaitSwapchainImage(swapchains[eyeIndex], IntPtr.Zero);

            // The flag is set only after the wait succeeds, so a failed acquire or wait leaves it
            // false and ReleaseColorImage skips the eye.
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kS() + eyeIndex + StringTable.StringResource46() + result);
                return IntPtr.Zero;
            }

            swapchainAcquired[eyeIndex] = true;
            // Example: if the runtime hands out index 2, the result is
            // swapchainImages[eyeIndex][2].
            return swapchainImages[eyeIndex][colorImageIndices[eyeIndex]];
        }

        public void ReleaseColorImage(int eyeIndex)
        {
            if (!swapchainAcquired[eyeIndex]) return;

            var result = App.OpenXrNative.ReleaseSwapchainImage(swapchains[eyeIndex], IntPtr.Zero);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.ks() + eyeIndex + StringTable.StringResource46() + result);
            }

            // Cleared even when the release fails, so a repeated release call is skipped.
            swapchainAcquired[eyeIndex] = false;
        }

        /// <summary>
        /// Builds one projection view per eye in unmanaged memory with nested pointers for
        /// sub-images and the optional depth data. It submits them as one frame at the predicted
        /// display time and then frees every allocation, whether or not submission succeeded.
        /// </summary>
        public void EndFrame()
        {
            if (!frameBegun) return;

            // Both projection views are written back to back, eye e at offset e *
            // projectionViewSize, matching ViewCount 2 below.
            int projectionViewSize = Marshal.SizeOf<App.CompositionLayerProjectionView>();
            IntPtr projectionViewsPtr = Marshal.AllocHGlobal(2 * projectionViewSize);
            try
            {
                for (int eye = 0; eye < 2; eye++)
                {
                    // Each sub-image covers the full EyeWidth by EyeHeight rectangle of layer 0,
                    // the size every swapchain was created with.
                    var colorSubImage = new App.SwapchainSubImage
                    {
                        Swapchain = swapchains[eye],
                        ImageRect = new App.Rect2Di
                        {
                            Offset = new App.Offset2Di { X = 0, Y = 0 },
                            Extent = new App.Extent2Di { Width = EyeWidth, Height = EyeHeight }
                        },
                        ImageArrayIndex = 0
                    };
                    IntPtr colorSubImagePtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.SwapchainSubImage>());
                    Marshal.StructureToPtr(colorSubImage, colorSubImagePtr, fDeleteOld: false);

                    IntPtr depthExtPtr = IntPtr.Zero;
                    // Depth data is chained only for eyes whose depth swapchain exists. Otherwise
                    // Next stays IntPtr.Zero, and the cleanup loop uses that to tell whether a
                    // depth struct needs freeing.
                    if (depthSupported && depthSwapchains[eye] != IntPtr.Zero)
                    {
                        var depthSubImage = new App.SwapchainSubImage
                        {
                            Swapchain = depthSwapchains[eye],
                            ImageRect = new App.Rect2Di
                            {
                                Offset = new App.Offset2Di { X = 0, Y = 0 },
                                Extent = new App.Extent2Di { Width = EyeWidth, Height = EyeHeight }
                            },
                            ImageArrayIndex = 0
                        };
                        IntPtr depthSubImagePtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.SwapchainSubImage>());
                        Marshal.StructureToPtr(depthSubImage, depthSubImagePtr, fDeleteOld: false);

                        var depthExt = new App.CompositionLayerDepthInfoKHR
                        {
                            Type = App.StructureType.DepthInfoType,
                            Next = IntPtr.Zero,
                            SubImage = depthSubImagePtr,
                            MinDepth = 1.0f,
                            MaxDepth = 0.0f,
                            NearZ = 0.1f,
                            FarZ = 100.0f
                        };
                        depthExtPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.CompositionLayerDepthInfoKHR>());
                        Marshal.StructureToPtr(depthExt, depthExtPtr, fDeleteOld: false);
                    }

                    // Pose and field of view come from the last LocateViews, so the submitted
                    // views match the ones the caller rendered with.
                    var projectionView = new App.CompositionLayerProjectionView
                    {
                        Type = App.StructureType.ProjectionViewType,
                        Next = depthExtPtr,
                        Pose = views[eye].Pose,
                        Fov = views[eye].Fov,
                        SubImage = colorSubImagePtr
                    };

                    Marshal.StructureToPtr(projectionView,
                        projectionViewsPtr + eye * projectionViewSize,
                        fDeleteOld: false);
                }

                var projectionLayer = new App.CompositionLayerProjection
                {
                    Type = App.StructureType.CompositionLayerType,
                    Next = IntPtr.Zero,
                    LayerFlags = 2,
                    Space = space,
                    ViewCount = 2,
                    Views = projectionViewsPtr
                };

                // The projection layer is passed through a one-element pointer array that the
                // frame end info refers to.
                IntPtr projectionLayerPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.CompositionLayerProjection>());
                try
                {
                    Marshal.StructureToPtr(projectionLayer, projectionLayerPtr, fDeleteOld: false);

                    // arrayPtr is freed in its own finally before projectionLayerPtr, and both are
                    // freed only after EndFrame returns.
                    IntPtr arrayPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(arrayPtr, projectionLayerPtr);

                    try
                    {
                        var frameEndInfo = new App.FrameEndInfo
                        {
                            Type = App.StructureType.FrameEndType,
                            Next = IntPtr.Zero,
                            DisplayTime = frameState.PredictedDisplayTime,
                            EnvironmentBlendMode = App.EnvironmentBlendMode.Opaque,
                            LayerCount = 1,
                            Layers = arrayPtr
                        };

                        var result = App.OpenXrNative.EndFrame(session, ref frameEndInfo);
                        // A failed submission is only logged. The cleanup and the reset of
                        // frameBegun below still run.
                        if (result != App.ResultCodeValue.Success)
                        {
                            DebugLogger.Error(StringTable.kT() + result);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(arrayPtr);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(projectionLayerPtr);
                }

                // The child allocations are found again by reading each view back from unmanaged
                // memory. The depth data is read first so its sub-image pointer is freed before
                // the depth struct itself.
                for (int eye = 0; eye < 2; eye++)
                {
                    var projectionView = Marshal.PtrToStructure<App.CompositionLayerProjectionView>(projectionViewsPtr + eye * projectionViewSize);
                    if (projectionView.SubImage != IntPtr.Zero) Marshal.FreeHGlobal(projectionView.SubImage);
                    if (projectionView.Next != IntPtr.Zero)
                    {
                        var depthInfo = Marshal.PtrToStructure<App.CompositionLayerDepthInfoKHR>(projectionView.Next);
                        if (depthInfo.SubImage != IntPtr.Zero) Marshal.FreeHGlobal(depthInfo.SubImage);
                        Marshal.FreeHGlobal(projectionView.Next);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(projectionViewsPtr);
            }
            // Cleared after submission, so another EndFrame without a new BeginFrame returns at
            // once.
            frameBegun = false;
        }

        public bool BeginSession()
        {
            // Returns false without a call when Initialize never created a session. On success the
            // state is set to Running here, which makes IsSessionRunning true.
            if (session == IntPtr.Zero) return false;

            var beginInfo = new App.SessionBeginInfo
            {
                Type = App.StructureType.SessionBeginType,
                Next = IntPtr.Zero,
                ViewConfigurationType = App.ViewConfigurationType.PrimaryStereo
            };

            var result = App.OpenXrNative.BeginSession(session, ref beginInfo);
            if (result != App.ResultCodeValue.Success)
            {
                DebugLogger.Error(StringTable.kt() + result);
                return false;
            }

            sessionState = App.SessionState.Running;
            DebugLogger.Info(StringTable.kU());
            return true;
        }

        public void EndSession()
        {
            if (session != IntPtr.Zero)
            {
                // The state becomes Stopping whatever this call returns, which makes
                // IsSessionRunning false. The session handle stays set until Dispose.
                App.OpenXrNative.EndSession(session);
                sessionState = App.SessionState.Stopping;
            }
        }

        public void Dispose()
        {
            // Destroys children before parents: the swapchains, then the space, the session and
            // the instance. Each handle is zeroed after it is destroyed, so a second Dispose
            // destroys nothing, and handles left by a partly failed Initialize are released too.
            for (int i = 0; i < 2; i++)
            {
                if (swapchains[i] != IntPtr.Zero) { App.OpenXrNative.DestroySwapchain(swapchains[i]); swapchains[i] = IntPtr.Zero; }
                if (depthSwapchains[i] != IntPtr.Zero) { App.OpenXrNative.DestroySwapchain(depthSwapchains[i]); depthSwapchains[i] = IntPtr.Zero; }
            }
            if (space != IntPtr.Zero) { App.OpenXrNative.DestroySpace(space); space = IntPtr.Zero; }
            if (session != IntPtr.Zero) { App.OpenXrNative.DestroySession(session); session = IntPtr.Zero; }
            if (instance != IntPtr.Zero) { App.OpenXrNative.DestroyInstance(instance); instance = IntPtr.Zero; }
            IsInitialized = false;
        }
    }
}
