using System;
using System.Numerics;
using System.Runtime.InteropServices;
using App.Text;

namespace DXRenderer
{
    /// <summary>
    /// Owns the OpenXR instance, session, reference space and per-eye swapchains. Index 0 is the
    /// left eye and 1 the right eye in every two-element array. Call Initialize, then BeginSession,
    /// then per frame WaitFrame, BeginFrame, LocateViews, acquire and release images, and EndFrame.
    /// Dispose destroys the handles in reverse order of creation.
    /// </summary>
    public class OpenXRManager : IDisposable
    {
        // OpenXR handles
        private IntPtr instance = IntPtr.Zero;
        private IntPtr session = IntPtr.Zero;
        private IntPtr space = IntPtr.Zero;
        private ulong systemId = 0;

        // OpenXR state
        private App.G sessionState;

        private App.T frameState = default;
        private bool frameBegun = false;
        private bool initialized = false;
        private int eyeWidth = 0;
        private int eyeHeight = 0;
        private bool depthSupported = false;
        /// <summary>
        /// Starting eye spacing in metres, kept until LocateViews measures a usable distance.
        /// </summary>
        private float ipd = 0.063f;

        private readonly IntPtr[] swapchains = new IntPtr[2];
        private readonly IntPtr[] depthSwapchains = new IntPtr[2];
        private readonly int[] swapchainCounts = new int[2];
        private readonly int[] depthSwapchainCounts = new int[2];
        private readonly IntPtr[][] swapchainImages = new IntPtr[2][];
        private readonly IntPtr[][] depthSwapchainImages = new IntPtr[2][];
        private readonly uint[] colorImageIndices = new uint[2];
        private readonly bool[] swapchainAcquired = new bool[2];
        /// <summary>
        /// The poses and fields of view from the latest LocateViews; EndFrame submits these, so it
        /// has to run after LocateViews in the same frame.
        /// </summary>
        private App.q[] views = new App.q[2];

        public bool IsInitialized
        {
            get { return initialized; }
            private set { initialized = value; }
        }

        public bool IsSessionRunning
        {
            // Counts three session states as running, so the flag holds from BeginSession until
            // EndSession.
            get { return sessionState == App.G.c || sessionState == App.G.C || sessionState == App.G.b; }
        }

        public bool ShouldRender
        {
            // Reads the render flag the runtime returned in the last WaitFrame; it is false before
            // the first wait.
            get { return frameState.a != 0; }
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

        /// <summary>
        /// Returns false and logs on any null handle, unsupported extension or failed step. A
        /// failure midway leaves the handles created so far in place, and Dispose releases them.
        /// </summary>
        public bool Initialize(IntPtr d3d12Device, IntPtr d3d12CommandQueue)
        {
            if (d3d12Device == IntPtr.Zero || d3d12CommandQueue == IntPtr.Zero)
            {
                DebugLogger.Warn(StringTable.Ky());
                return false;
            }

            try
            {
                // Check extension support
                if (!IsExtensionSupported(StringTable.KZ()))
                {
                    DebugLogger.Warn(StringTable.Kz());
                    return false;
                }

                // This must be set before CreateInstance, which only enables the depth extension
                // when it is supported.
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
        /// Uses the two-call pattern: the first call gets the count, the second fills a buffer
        /// whose entries are tagged with their structure type. The match is exact and
        /// case-sensitive.
        /// </summary>
        private bool IsExtensionSupported(string ext)
        {
            uint count = 0;
            var result = App.x.a(IntPtr.Zero, 0, ref count, IntPtr.Zero);
            if (result != 0)
            {
                DebugLogger.Warn(StringTable.kF() + result);
                return false;
            }

            int size = Marshal.SizeOf<App.y>();
            // With a count of zero the buffer is empty, the loops do nothing and the method
            // returns false.
            IntPtr ptr = Marshal.AllocHGlobal((int)(count * size));
            try
            {
                // Initialize the structure type of every entry
                for (uint i = 0; i < count; i++)
                {
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        3
                    );
                }

                // The runtime can lower count here, so the scan only covers the entries it
                // actually wrote.
                result = App.x.a(IntPtr.Zero, count, ref count, ptr);
                if (result != 0)
                {
                    DebugLogger.Warn(StringTable.kf() + result);
                    return false;
                }

                for (uint i = 0; i < count; i++)
                {
                    IntPtr itemPtr = ptr + (int)(i * size);
                    // extensionName is a string at offset 16 after type and next
                    string? extName = Marshal.PtrToStringAnsi(itemPtr + 16);
                    if (extName == ext)
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private bool CreateInstance()
        {
            // The version is packed with the major number in the high bits, so 65536 is 1 << 16
            // with a minor of 0.
            uint loaderVersion = 65536u;

            var loaderInfo = new App.i
            {
                A = StringTable.kG(),
                aqm = 1,
                a = StringTable.kg(),
                aqn = 1,
                B = loaderVersion
            };

            // The graphics extension is always requested. The depth extension is added only when
            // supported, so a missing depth extension does not make instance creation fail.
            string[] extensions = depthSupported
                ? new[] { StringTable.KZ(), StringTable.kA() }
                : new[] { StringTable.KZ() };

            // An unmanaged array of pointers to ANSI strings. Each string is freed in the finally
            // block before the array itself is freed.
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

                var instanceInfo = new App.I
                {
                    A = App.d.A,  // XR_TYPE_INSTANCE_CREATE_INFO
                    aqh = IntPtr.Zero,
                    aqi = 0,
                    aqj = loaderInfo,
                    a = 0,  // createFlags (reserved, always 0)
                    aqk = IntPtr.Zero,
                    B = (uint)extensions.Length,
                    aql = extensionsPtr
                };

                var result = App.x.A(ref instanceInfo, out instance);
                if (result != 0)
                {
                    DebugLogger.Error(StringTable.kH() + result);
                    return false;
                }

                // Get instance properties
                var instanceProps = new App.J
                {
                    A = App.d.a,  // XR_TYPE_INSTANCE_PROPERTIES
                    aqo = IntPtr.Zero,
                    aqq = new string('\0', 128)
                };

                // The result is ignored because the properties are only logged.
                App.x.A(instance, ref instanceProps);
                DebugLogger.Info(StringTable.kh() + instanceProps.aqq?.TrimEnd('\0') + StringTable.kI() + instanceProps.aqp);

                return true;
            }
            finally
            {
                for (int i = 0; i < extensions.Length; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(extensionsPtr + i * IntPtr.Size);
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                }
                Marshal.FreeHGlobal(extensionsPtr);
            }
        }

        private bool GetSystem()
        {
            var systemGetInfo = new App.j
            {
                A = App.d.B,  // XR_TYPE_SYSTEM_GET_INFO
                aqr = IntPtr.Zero,
                aqs = App.E.A  // XR_FORM_FACTOR_HEAD_MOUNTED_DISPLAY
            };

            // Fails when no head-mounted system is available, for example when no headset is
            // connected.
            var result = App.x.A(instance, ref systemGetInfo, out systemId);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.ki() + result);
                return false;
            }

            var systemProps = new App.K
            {
                A = App.d.b,  // XR_TYPE_SYSTEM_PROPERTIES
                aqt = IntPtr.Zero,
                aqw = new string('\0', 256)
            };

            App.x.A(instance, systemId, ref systemProps);
            DebugLogger.Info(StringTable.kJ() + systemProps.aqw?.TrimEnd('\0') + StringTable.kj() + systemProps.aqx.a + StringTable.kd() + systemProps.aqx.A);

            return true;
        }

        private bool CreateSession(IntPtr device, IntPtr commandQueue)
        {
            // Marshal the graphics binding to unmanaged memory
            IntPtr bindingPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.l>());
            try
            {
                // Use Marshal.StructureToPtr for proper alignment
                var graphicsBinding = new App.l
                {
                    A = App.d.G,  // XR_TYPE_GRAPHICS_BINDING_D3D12_KHR
                    aqz = IntPtr.Zero,
                    a = device,
                    B = commandQueue
                };
                Marshal.StructureToPtr(graphicsBinding, bindingPtr, fDeleteOld: false);

                var createInfo = new App.M
                {
                    A = App.d.C,  // XR_TYPE_SESSION_CREATE_INFO
                    ara = IntPtr.Zero,
                    arb = 0,  // createFlags (reserved)
                    arc = systemId,  // XrSystemId systemId (8 bytes, NOT pointer)
                    a = bindingPtr  // graphics binding pointer
                };

                var result = App.x.A(instance, ref createInfo, out session);
                if (result != 0)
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

        private bool CreateReferenceSpace()
        {
            // Create reference space
            var spaceCreate = new App.N
            {
                A = App.d.d,  // XR_TYPE_REFERENCE_SPACE_CREATE_INFO
                arf = IntPtr.Zero,
                arg = App.F.a,  // XR_REFERENCE_SPACE_TYPE_LOCAL
                arh = new App.n
                {
                    A = new App.O { A = 0, a = 0, B = 0, b = 1 },
                    ari = new App.o { A = 0, a = 0, B = 0 }
                }
            };

            var result = App.x.A(session, ref spaceCreate, out space);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.kk() + result);
                return false;
            }

            return true;
        }

        private bool CreateSwapchains()
        {
            // Get configuration views
            uint viewCount = 0;
            var result = App.x.A(
                instance,
                systemId,
                App.e.A,  // XR_VIEW_CONFIGURATION_TYPE_PRIMARY_STEREO
                0,
                ref viewCount,
                IntPtr.Zero
            );

            // Stereo rendering needs at least two views. A smaller count is reported as an error,
            // even though the result code was zero.
            if (result != 0 || viewCount < 2)
            {
                DebugLogger.Error(StringTable.kL() + result);
                return false;
            }

            int size = Marshal.SizeOf<App.P>();
            IntPtr ptr = Marshal.AllocHGlobal((int)(viewCount * size));
            try
            {
                for (uint i = 0; i < viewCount; i++)
                {
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        14
                    );
                }

                result = App.x.A(
                    instance,
                    systemId,
                    App.e.A,
                    viewCount,
                    ref viewCount,
                    ptr
                );

                if (result != 0)
                {
                    DebugLogger.Error(StringTable.kl() + result);
                    return false;
                }

                // Only the first view's recommended size is read; both eyes share it for
                // swapchains and submitted rectangles.
                var configView = Marshal.PtrToStructure<App.P>(ptr);
                EyeWidth = (int)configView.ark;
                EyeHeight = (int)configView.a;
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

                // Depth swapchains exist only when the depth extension was enabled. Otherwise
                // their handles stay zero, and EndFrame checks for that.
                if (depthSupported && !CreateSwapchain(eye, true))
                {
                    DebugLogger.Error(StringTable.km() + eye);
                    return false;
                }
            }

            return true;
        }

        private bool CreateSwapchain(int eyeIndex, bool isDepth)
        {
            var createInfo = new App.p
            {
                A = App.d.F,  // XR_TYPE_SWAPCHAIN_CREATE_INFO
                arl = IntPtr.Zero,
                arm = 0,
                a = isDepth ? 2u : 33u,  // usage flags
                arn = isDepth ? (App.e)40 : (App.e)28,  // DXGI_FORMAT_D32_FLOAT : DXGI_FORMAT_R8G8B8A8_UNORM
                B = 1,  // faceCount
                b = (uint)EyeWidth,  // width
                C = (uint)EyeHeight,  // height
                c = 1,  // sampleCount
                D = 1,  // mipCount
                d = 1  // arraySize
            };

            var result = App.x.A(session, ref createInfo, out var swapchainPtr);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.kN() + eyeIndex + StringTable.EO() + (isDepth ? StringTable.kO() : StringTable.kn()) + StringTable.ko() + result);
                return false;
            }

            // Enumerate images
            uint imageCount = 0;
            result = App.x.A(
                swapchainPtr,
                0,
                ref imageCount,
                IntPtr.Zero
            );

            if (result != 0)
            {
                DebugLogger.Error(StringTable.kP() + result);
                return false;
            }

            int imageSize = Marshal.SizeOf<App.Q>();
            IntPtr imagesPtr = Marshal.AllocHGlobal((int)(imageCount * imageSize));
            try
            {
                // Initialize the image structure types
                for (uint i = 0; i < imageCount; i++)
                {
                    Marshal.WriteInt32(
                        imagesPtr + (int)(i * imageSize),
                        100001001
                    );
                }

                // The same two-call pattern as extension enumeration; every entry's type field
                // must be set before the second call.
                result = App.x.A(
                    swapchainPtr,
                    imageCount,
                    ref imageCount,
                    imagesPtr
                );

                if (result != 0)
                {
                    DebugLogger.Error(StringTable.kp() + result);
                    return false;
                }

                var imagePtrs = new IntPtr[imageCount];
                for (uint i = 0; i < imageCount; i++)
                {
                    var imgStruct = Marshal.PtrToStructure<App.Q>(imagesPtr + (int)(i * imageSize));
                    // Only the native texture pointer is kept. The image index from acquire
                    // selects one of these.
                    imagePtrs[i] = imgStruct.a;
                }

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
        /// type field is not reset between reads. Session state is only changed by BeginSession and
        /// EndSession.
        /// </summary>
        public void PollEvents()
        {
            var evt = new App.X
            {
                A = App.d.k,  // XR_TYPE_EVENT_DATA_BUFFER
                asp = IntPtr.Zero,
                asq = 0
            };

            while (App.x.A(instance, ref evt) == 0)
            {
            }
        }

        /// <summary>
        /// Blocks until the runtime's frame timing says to go on. Its predicted display time is
        /// used by LocateViews and EndFrame.
        /// </summary>
        public void WaitFrame()
        {
            frameState = new App.T
            {
                A = App.d.J,  // XR_TYPE_FRAME_STATE
                asa = IntPtr.Zero
            };

            // On failure the frame state keeps what the runtime left in it, and the failure is
            // only logged.
            var result = App.x.A(session, IntPtr.Zero, ref frameState);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.kQ() + result);
            }
        }

        public void BeginFrame()
        {
            var frameBeginInfo = new App.S
            {
                A = App.d.I,  // XR_TYPE_FRAME_BEGIN_INFO
                arv = IntPtr.Zero
            };

            var result = App.x.A(session, ref frameBeginInfo);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.kq() + result);
                return;
            }

            // Set only on success; EndFrame does nothing unless this is true, so a failed begin
            // submits no frame.
            frameBegun = true;
        }

        /// <summary>
        /// Always returns two poses. On failure they are zeroed defaults, and the view data used by
        /// EndFrame is not updated.
        /// </summary>
        public EyePose[] LocateViews()
        {
            var locateInfo = new App.r
            {
                A = App.d.j,  // XR_TYPE_VIEW_LOCATE_INFO
                ars = IntPtr.Zero,
                art = App.e.A,
                aru = frameState.asb,
                a = space
            };

            // The array is fixed at two stereo views, and the runtime may lower viewCount.
            uint viewCount = 2;
            int size = Marshal.SizeOf<App.q>();
            IntPtr ptr = Marshal.AllocHGlobal((int)viewCount * size);
            try
            {
                for (uint i = 0; i < viewCount; i++)
                {
                    Marshal.WriteInt32(
                        ptr + (int)(i * size),
                        25
                    );
                }

                var result = App.x.A(session, ref locateInfo, out App.Y viewState, viewCount, ref viewCount, ptr);
                if (result != 0)
                {
                    DebugLogger.Error(StringTable.kR() + result);
                    return new EyePose[2];
                }

                var eyePoses = new EyePose[2];
                for (int i = 0; i < 2; i++)
                {
                    IntPtr viewPtr = ptr + i * size;
                    views[i] = Marshal.PtrToStructure<App.q>(viewPtr);
                    eyePoses[i] = new EyePose
                    {
                        Position = new Vector3(views[i].arq.ari.A, views[i].arq.ari.a, views[i].arq.ari.B),
                        Orientation = new Quaternion(views[i].arq.A.A, views[i].arq.A.a, views[i].arq.A.B, views[i].arq.A.b),
                        FovLeft = views[i].arr.A,
                        FovRight = views[i].arr.a,
                        FovUp = views[i].arr.B,
                        FovDown = views[i].arr.b
                    };
                }

                // Measured eye spacing is kept only above 1 mm. For example, eyes at x = -0.032
                // and 0.032 give an IPD of 0.064; coincident zero poses keep the previous value.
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
        /// Acquires the next image, then waits for it before handing it out. Returns zero on either
        /// failure, and in that case nothing is marked acquired.
        /// </summary>
        public IntPtr AcquireColorImage(int eyeIndex)
        {
            var result = App.x.A(
                swapchains[eyeIndex],
                IntPtr.Zero,
                out colorImageIndices[eyeIndex]
            );

            if (result != 0)
            {
                DebugLogger.Error(StringTable.kr() + eyeIndex + StringTable.StringResource46() + result);
                return IntPtr.Zero;
            }

            result = App.x.A(swapchains[eyeIndex], IntPtr.Zero);

            if (result != 0)
            {
                DebugLogger.Error(StringTable.kS() + eyeIndex + StringTable.StringResource46() + result);
                return IntPtr.Zero;
            }

            swapchainAcquired[eyeIndex] = true;
            // The acquired index selects the native texture from the images listed at creation.
            return swapchainImages[eyeIndex][colorImageIndices[eyeIndex]];
        }

        public void ReleaseColorImage(int eyeIndex)
        {
            // Skips release when the image was never acquired, so one release per successful
            // acquire is kept even if this is called twice.
            if (!swapchainAcquired[eyeIndex]) return;

            var result = App.x.a(swapchains[eyeIndex], IntPtr.Zero);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.ks() + eyeIndex + StringTable.StringResource46() + result);
            }

            swapchainAcquired[eyeIndex] = false;
        }

        /// <summary>
        /// Builds one projection layer per eye in unmanaged memory with nested pointers for
        /// sub-images and the optional depth data. It submits them as one frame at the predicted
        /// display time and then frees every allocation, whether or not submission succeeded.
        /// </summary>
        public void EndFrame()
        {
            if (!frameBegun) return;

            int projectionLayerSize = Marshal.SizeOf<App.t>();
            IntPtr projectionLayersPtr = Marshal.AllocHGlobal(2 * projectionLayerSize);
            try
            {
                for (int eye = 0; eye < 2; eye++)
                {
                    var colorSubImage = new App.U
                    {
                        A = swapchains[eye],
                        asg = new App.u
                        {
                            A = new App.V { A = 0, a = 0 },
                            asi = new App.v { A = EyeWidth, a = EyeHeight }
                        },
                        ash = 0
                    };
                    IntPtr colorSubImagePtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.U>());
                    Marshal.StructureToPtr(colorSubImage, colorSubImagePtr, fDeleteOld: false);

                    IntPtr depthExtPtr = IntPtr.Zero;
                    if (depthSupported && depthSwapchains[eye] != IntPtr.Zero)
                    {
                        var depthSubImage = new App.U
                        {
                            A = depthSwapchains[eye],
                            asg = new App.u
                            {
                                A = new App.V { A = 0, a = 0 },
                                asi = new App.v { A = EyeWidth, a = EyeHeight }
                            },
                            ash = 0
                        };
                        IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<App.U>());
                        Marshal.StructureToPtr(depthSubImage, ptr, fDeleteOld: false);

                        var depthExt = new App.w
                        {
                            A = App.d.h,
                            asm = IntPtr.Zero,
                            a = ptr,
                            asn = 1.0f,
                            aso = 0.0f,
                            B = 0.1f,
                            b = 100.0f
                        };
                        depthExtPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.w>());
                        Marshal.StructureToPtr(depthExt, depthExtPtr, fDeleteOld: false);
                    }

                    var projLayer = new App.t
                    {
                        A = App.d.H,
                        asd = depthExtPtr,
                        ase = views[eye].arq,
                        asf = views[eye].arr,
                        a = colorSubImagePtr
                    };

                    Marshal.StructureToPtr(projLayer,
                        projectionLayersPtr + eye * projectionLayerSize,
                        fDeleteOld: false);
                }

                var frameEndInfo = new App.W
                {
                    A = App.d.g,  // XR_TYPE_FRAME_END_INFO
                    asj = IntPtr.Zero,
                    ask = 2,
                    a = space,
                    asl = 2,
                    B = projectionLayersPtr
                };

                // The frame end structure is passed through a one-element pointer array that the
                // submit structure refers to.
                IntPtr frameEndInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<App.W>());
                try
                {
                    Marshal.StructureToPtr(frameEndInfo, frameEndInfoPtr, fDeleteOld: false);

                    IntPtr arrayPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(arrayPtr, frameEndInfoPtr);

                    try
                    {
                        var submitInfo = new App.s
                        {
                            A = App.d.i,  // XR_TYPE_SUBMIT_FRAME_INFO
                            arw = IntPtr.Zero,
                            arx = frameState.asb,
                            ary = App.f.A,
                            arz = 1,
                            a = arrayPtr
                        };

                        var result = App.x.A(session, ref submitInfo);
                        if (result != 0)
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
                    Marshal.FreeHGlobal(frameEndInfoPtr);
                }

                // The child allocations are found again by reading each layer back from unmanaged
                // memory. The depth data is read first so its sub-image pointer is freed before
                // the depth struct itself.
                for (int eye = 0; eye < 2; eye++)
                {
                    var layer = Marshal.PtrToStructure<App.t>(projectionLayersPtr + eye * projectionLayerSize);
                    if (layer.a != IntPtr.Zero) Marshal.FreeHGlobal(layer.a);
                    if (layer.asd != IntPtr.Zero)
                    {
                        var depthLayer = Marshal.PtrToStructure<App.w>(layer.asd);
                        if (depthLayer.a != IntPtr.Zero) Marshal.FreeHGlobal(depthLayer.a);
                        Marshal.FreeHGlobal(layer.asd);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(projectionLayersPtr);
            }
            // Cleared even when submission fails, so the next frame must call BeginFrame again.
            frameBegun = false;
        }

        public bool BeginSession()
        {
            if (session == IntPtr.Zero) return false;

            var beginInfo = new App.m
            {
                A = App.d.c,  // XR_TYPE_SESSION_BEGIN_INFO
                ard = IntPtr.Zero,
                are = App.e.A  // XR_VIEW_CONFIGURATION_TYPE_PRIMARY_STEREO
            };

            var result = App.x.A(session, ref beginInfo);
            if (result != 0)
            {
                DebugLogger.Error(StringTable.kt() + result);
                return false;
            }

            // The state is set here directly, since PollEvents does not track state changes.
            sessionState = App.G.b;  // XR_SESSION_STATE_RUNNING
            DebugLogger.Info(StringTable.kU());
            return true;
        }

        public void EndSession()
        {
            if (session != IntPtr.Zero)
            {
                App.x.B(session);
                // The result of ending the session is not checked; the state is set to stopping
                // either way, which makes IsSessionRunning false.
                sessionState = App.G.D;  // XR_SESSION_STATE_STOPPING
            }
        }

        /// <summary>
        /// Swapchains go before the space, the space before the session, and the session before the
        /// instance. Each handle is cleared to zero, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < 2; i++)
            {
                if (swapchains[i] != IntPtr.Zero) { App.x.C(swapchains[i]); swapchains[i] = IntPtr.Zero; }
                if (depthSwapchains[i] != IntPtr.Zero) { App.x.C(depthSwapchains[i]); depthSwapchains[i] = IntPtr.Zero; }
            }
            if (space != IntPtr.Zero) { App.x.b(space); space = IntPtr.Zero; }
            if (session != IntPtr.Zero) { App.x.a(session); session = IntPtr.Zero; }
            if (instance != IntPtr.Zero) { App.x.A(instance); instance = IntPtr.Zero; }
            IsInitialized = false;
        }
    }
}
