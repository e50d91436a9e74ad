/*
 * Holds the state and shared helpers of the partial DX12Renderer class. This covers the Direct3D
 * 12 device, swap chain, queues, fences, descriptor heaps, GPU resources, mapped upload pointers,
 * pipeline states, capability flags and shader-mode tables. The constructor stores the window size
 * and headless flag, then calls InitializeRenderer with the window handle. Shader modes are a list
 * of loaded names indexed by currentMode. A separate dictionary supplies display descriptions by
 * name, and the raw name is used when no description exists. Many private properties near the end
 * are second names for earlier fields, so reading or writing either name touches the same storage.
 */
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using Vortice.DXGI.Debug;
using System.Runtime.InteropServices;
using Vortice.DCommon;
using Vortice.Direct3D;
using Vortice.Mathematics;
using System.Numerics;
using Vortice.Dxc;
using Vortice.Direct3D11.Debug;
using Vortice.Direct3D11;
using static Vortice.Direct3D12.Direct3D12;
using static Vortice.Dxc.Dxc;
using static Vortice.DXGI.DXGI;
using StageSimWASAPI;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace DXRenderer
{
    /// <summary>
    /// DirectX 12 renderer using Vortice with Work Graphs
    /// </summary>
    public partial class DX12Renderer : IRenderer, IDisposable
    {
        // Helper to find and read resource stream from assembly
        private static byte[]? GetResourceData(string resourceFilename)
        {
            // Takes the first name in the order GetManifestResourceNames returns that ends with
            // resourceFilename. Passing "Foo.hlsl" matches "App.Shaders.Foo.hlsl", and it would
            // equally match any name whose text merely ends that way, such as one ending
            // "BarFoo.hlsl".
            var resourceName = executingAssembly
                .GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(resourceFilename));

            // A missing name is the only case that logs a warning. The caller receives null and
            // has to handle it.
            if (resourceName == null)
            {
                DebugLogger.Warn($"Resource not found: {resourceFilename}");
                return null;
            }

            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                // A null stream also returns null but logs nothing, so the two null cases look
                // different in the log.
                if (stream == null) return null;

                var data = new byte[stream.Length];
                // The buffer is sized from stream.Length up front. ReadExactly throws
                // EndOfStreamException if the stream ends early, so a short read surfaces as an
                // exception rather than a partly filled array.
                stream.ReadExactly(data);
                DebugLogger.Info($"Loaded resource: {resourceFilename} with size {data.Length}");
                return data;
            }
        }

        #region Fields

        ID3D12Device10? device;
        ID3D12InfoQueue? _infoQueue;
        bool _leakChecked = false;
        readonly HashSet<string> loggedMessages = new HashSet<string>();

        IDXGISwapChain3? swapChain;
        IDXGIFactory4? dxgiFactory;

        ID3D12CommandQueue? commandQueue;
        /// <summary>
        /// One allocator per entry of FrameCount, so changing FrameCount also resizes this array,
        /// renderTargets, analysisReadbacks and perceptReadbacks.
        /// </summary>
        ID3D12CommandAllocator[]? commandAllocators = new ID3D12CommandAllocator[FrameCount];
        ID3D12GraphicsCommandList6? commandList;

        ID3D12Fence? fence;
        /// <summary>
        /// Unsigned 64-bit, matching the type of ID3D12Fence completed values. It works with fence
        /// and fenceEvent for CPU and GPU frame synchronisation.
        /// </summary>
        ulong fenceValue;
        /// <summary>
        /// With FrameCount at 2, the valid indices into the per-frame arrays are 0 and 1, and
        /// frameIndex must stay in that range.
        /// </summary>
        const int FrameCount = 2;
        int frameIndex;
        /// <summary>
        /// Created unsignalled. As an AutoResetEvent it drops back to unsignalled after releasing a
        /// single waiter, so each signal satisfies exactly one wait. The frameSignal property
        /// returns this same object.
        /// </summary>
        readonly System.Threading.AutoResetEvent fenceEvent = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// Sizes the temporal, smoothed, initialised-flag, compute pipeline, colour texture and back
        /// buffer arrays together. All six share one slot number, so they must change together.
        /// </summary>
        const int BufferSlotCount = 6;
        ID3D12Resource?[] temporalBuffers = new ID3D12Resource?[BufferSlotCount];
        ID3D12Resource?[] smoothedBuffers = new ID3D12Resource?[BufferSlotCount];
        /// <summary>
        /// The bufferReadyFlags property returns this same array instance, so a write through
        /// either name changes both.
        /// </summary>
        readonly bool[] bufferInitialized = new bool[BufferSlotCount];

        // Standard Compute Resources
        ID3D12PipelineState?[] computePipelineStates = new ID3D12PipelineState?[BufferSlotCount];

        // Render targets
        ID3D12DescriptorHeap? rtvHeap;
        uint rtvDescriptorSize;
        ID3D12Resource?[]? renderTargets = new ID3D12Resource?[FrameCount];
        bool forceRestoreRtv = true;

        // Feedback textures
        readonly ID3D12Resource?[] feedbackTextures = new ID3D12Resource?[2];
        ID3D12DescriptorHeap? sceneRtvHeap;
        /// <summary>
        /// -1 lies outside the two-entry feedbackTextures array, so the index cannot address a
        /// texture until it is set to 0 or 1. feedbackInitialized starts false independently.
        /// </summary>
        int feedbackTextureIndex = -1;
        bool feedbackInitialized;

        // Simulation textures
        ID3D12Resource?[] simulationTextures = new ID3D12Resource?[2];
        /// <summary>
        /// Uses the same -1 starting value as feedbackTextureIndex, against the two-entry
        /// simulationTextures array.
        /// </summary>
        int simulationTextureIndex = -1;
        bool simulationInitialized;

        ID3D12Resource? upscaleTexture;
        ID3D12PipelineState? upscalePipelineState;
        bool renderingToUpscale;

        ID3D12Resource? intermediateTexture;
        ID3D12DescriptorHeap? intermediateHeap;
        ID3D12Resource? outputTexture;
        ID3D12DescriptorHeap? outputHeap;

        ID3D12PipelineState? _dxrStateObject;
        ID3D12StateObject? _dxrPipeline;
        ID3D12RootSignature? _dxrGlobalRootSignature;

        ProgramIdentifier _dxrProgramIdentifier;

        ID3D12Resource? dxrOutputTexture;
        ID3D12Resource? dxrShaderTable;
        bool dxrInitialized;
        bool dxrEnabled;

        ID3D12RootSignature? graphRootSignature;
        ID3D12PipelineState? pipelineState;
        ID3D12PipelineState? analysisPipelineState;
        ID3D12RootSignature? analysisRootSignature;

        // Half-resolution overlay target, then constant and upload buffers
        ID3D12Resource? halfResOverlayTarget;
        /// <summary>
        /// CPU address of the persistently mapped upload buffer. It stays valid only while
        /// that buffer is alive and mapped, so it must be cleared whenever that resource is
        /// released.
        /// </summary>
        nint constantBufferPtr;
        ID3D12Resource? dspParamsBuffer;
        nint audioBufferPtr;
        ID3D12Resource? spectrumBuffer;
        nint spectrumBufferPtr;
        ID3D12Resource? brainExtBuffer;
        nint brainExtBufferPtr;
        BrainExtUBO brainExt;

        // Compute queue
        ID3D12CommandQueue? computeQueue;
        ID3D12CommandAllocator? computeAllocator;
        ID3D12GraphicsCommandList6? computeCommandList;
        ID3D12Fence? computeFence;
        uint computeFenceValue;
        ID3D12RootSignature? computeRootSignature;
        ID3D12PipelineState? computePipelineState;

        // Analysis resources
        ID3D12Resource? analysisInputBuffer;
        ID3D12Resource? analysisOutputBuffer;
        ID3D12Resource? analysisHistoryBuffer;
        ID3D12Resource? analysisUploadBuffer;
        nint analysisUploadPtr;
        nint analysisReadbackPtr;
        ID3D12Resource? analysisReadbackBuffer;
        ID3D12Resource? analysisConstantBuffer;
        nint analysisConstantPtr;
        uint analysisFrameCount;
        bool analysisInitialized;

        ID3D12Resource? perceptBuffer;
        nint perceptBufferPtr;
        ID3D12Resource? bandBuffer;
        nint bandBufferPtr;
        ID3D12Resource? auxBuffer0;
        ID3D12Resource? auxBuffer1;
        ID3D12Resource? auxBuffer2;
        ID3D12Resource? auxBuffer3;
        ID3D12Resource? auxBuffer4;
        ID3D12Resource? auxBuffer5;

        // Audio visualization resources
        ulong startTime;
        bool timerStarted;

        // Pipeline State (Mode Switching)
        Dictionary<string, ID3D12PipelineState> modePipelineStates = new Dictionary<string, ID3D12PipelineState>();
        readonly List<ID3D12PipelineState> allModePipelines = new List<ID3D12PipelineState>();
        /// <summary>
        /// Order in this list defines the mode numbers. CurrentMode, CurrentModeKey, GetModeName
        /// and IsExtendedMode all index or test by position here, and ModeNames returns this same
        /// list object.
        /// </summary>
        List<string> availableModes = new List<string>(); // Available shader mode names
        /// <summary>
        /// Supplies display text only. A mode is selectable or reported by HasMode solely through
        /// availableModes, so a name loaded without an entry here shows its raw name. An entry here
        /// with no loaded name is never reached by CurrentMode or GetModeName.
        /// </summary>
        Dictionary<string, string> availableModesDict = new Dictionary<string, string>() {
            { "BeatTunnel", "Rhythmic tunnel distortion on kicks" },
            { "BlackHole", "Gravitational lensing simulation" },
            { "CathedralCollapse", "Architecture deforms under sound pressure" },
            { "CathedralSwarm_Mesh", "Distributed particle swarm" },
            { "CausticLattice", "3D lattice with audio-reactive caustics" },
            { "ChladniTopologicalMelt", "Sand patterns melt into 3D forms with 8-band glow" },
            { "ChromaticSwarmVK", "Prismatic particle swarm" },
            { "ChronoMosaic", "Temporal video stream architecture" },
            { "CymaticFluid", "Sound-reactive fluid dynamics" },
            { "CymaticResonanceV2", "Dual-mode sand/cave palette with adaptive Chladni patterns" },
            { "DiagnosticRainbow", "Grayscale staircase with red spike" },
            { "DiffusionReaction", "Reaction-diffusion patterns (time-based, dormant)" },
            { "DilatedChromaticStream", "Chromatic dilation effects" },
            { "DistortionPlasma", "Electric plasma filaments" },
            { "DXRTest", "DXR hardware ray tracing test" },
            { "EditableTestShader", "Shader development template" },
            { "EternalCryptReveal", "Revealing hidden patterns" },
            { "FluidCaustics", "Simulated water surface refractions" },
            { "ForensicMandelbrot", "Mandelbrot set with temporal zoom" },
            { "FractalCalcite", "Fractal crystal growth" },
            { "GenerativeField", "Time-based generative input signal" },
            { "GeometricBuffer", "Screen-space geometric patterns" },
            { "GlassCathedral", "Architectural glass structures with iridescent colors and cathedral archways" },
            { "Healing_Wall", "Wall restoration effect" },
            { "LuminousGradient", "Audio-reactive luminous gradient with cursor interaction" },
            { "LuminousPower", "I/E light-as-force analyzer with 8-band energy bars" },
            { "MicroFractalSwarm", "Micro-particle swarm fractals" },
            { "MilkyWay", "Deep astral star field" },
            { "MinecraftCake", "Minecraft cake block with SDF rendering and infinite mirror" },
            { "MuonRings", "Muon particle trail rings with cave palette" },
            { "NebulaCurrents", "Speed-regime-modulated nebula: streaks + B/H/V layers, 28-frame trails, FFT rings" },
            { "NeuralStylizer", "Neural network style transfer" },
            { "NovaCrystal", "Crystalline nova structure" },
            { "ParametricTemporalV2", "Dual-mode parametric with statistical phase/clarity" },
            { "ParametricTemporalLattice", "Parametric waveforms with temporal lattice" },
            { "ParametricUniverse", "Dual-mode display: Divergence or Ocean, Kuramoto bands + GPU shader pipeline" },
            { "ParticleFluidV2", "Zero-edge particle fluid with 7-field spectral decomposition and hybrid advection" },
            { "PentachoronCage", "5-cell polytope shadow projection — ice beam through 2D→3D pentachoron→4D shadow with 64-frame trails" },
            { "PentachoronLab", "Pentachoron journey lab — live 4D gliding objects for finding new projection geometries" },
            { "PixelRewind", "Audio-reactive wave diffraction" },
            { "PlasmaHarmonogram", "Swept plasma harmonogram with spectral mapping and 12-frame trails" },
            { "PrismEngine", "Resonant crystal refraction" },
            { "Quantum_Texture_Memory", "Quantum texture memory effect" },
            { "Quantum_Texture_Memory_V2", "Enhanced quantum texture memory" },
            { "Quantum_Threshold", "Quantum threshold crossing" },
            { "RainbowKaleidoscope", "Seven-fold symmetry with temporal feedback" },
            { "SIDF_Landscape", "Signed Interstitial Displacement Field - 3D snapshot landscape from audio analysis" },
            { "SIDF_Landscape2", "SIDF Landscape 2.0 - Redesigned with dramatic height and audio-driven features" },
            { "SIDF_Landscape3D", "3D voxel mode - audio-mapped features at their true 3D positions in the SIDF field" },
            { "SIDF_SM66", "Shader Model 6.6 native implementation - cleanest audio frequency separation" },
            { "SignalClarity", "Audio clarity visualization" },
            { "SimpleUI", "Minimal UI overlay test" },
            { "SimpleWGTranslucency", "Work Graphs translucency demo" },
            { "SpectralVisage", "Spectral face visualization" },
            { "SpectralVisualization", "Frequency spectrum analyzer" },
            { "SpectraMesh", "5-Domain Cascade Mesh — 16 spokes × 12 verts, 698→193K, $78.54/pt at N=4" },
            { "StarWallVK", "8-layer gravitational SIDF lattice with temporal rotation, diffraction trails, rainbow 4D color" },
            { "StarWarsCrawl", "Star Wars opening crawl effect" },
            { "StarWarsCrawlText", "Animated perspective text crawl" },
            { "StellarJourney", "Stellar journey visualization" },
            { "StylizerTest", "Shader style testing" },
            { "SubstrateChart", "Physics substrate analysis" },
            { "TemporalChromatic", "Temporal chromatic effects" },
            { "TemporalRift", "Temporal distortion rift" },
            { "TemporalStrata", "Time-layered strata visualization" },
            { "TemporalVortex", "Temporal vortex swirl" },
            { "TimeCave", "Geometric resonance depth" },
            { "TimeLoop", "Time loop visualization" },
            { "TonnetzLattice", "Tonal lattice visualization" },
            { "UnifiedDomainSentinel", "Unified domain processing" },
            { "UnifiedDomainSentinel_V2", "Enhanced unified domain sentinel" },
            { "VerletRope", "Verlet integration rope physics" },
            { "VibroRiver", "Flowing vibrational waveform" },
            { "VioletCrystal", "Violet crystalline structure" },
            { "VioletTemporalMemory", "Temporal memory crystallization" },
            { "VolumetricPrism", "Audio-driven volumetric rendering" },
            { "WaveTunnelReveal", "Wave tunnel revelation" },
            { "WitnessCave_Hybrid", "Hybrid witness cave visualization" },
            { "WitnessCave_Tor", "Torus cave structure" },
            { "WitnessCave_VT", "Volumetric temporal cave" },
            { "XenolexiaSpeechField", "Linguistic field visualization" }
        };
        /// <summary>
        /// Position in availableModes. CurrentIndex reads and writes this field, and IsExtendedMode
        /// tests its raw value.
        /// </summary>
        int currentMode;
        bool needsReset;
        bool modeChanged;
        bool shadersLoaded;
        int pendingModeIndex;
        int previousModeIndex;
        /// <summary>
        /// Starts on and is exposed for read and write through VSyncEnabled.
        /// </summary>
        bool vsyncEnabled = true;

        bool hasLoggedCompileError = false;
        readonly GenerativeSettings genSettings = new GenerativeSettings();

        // === GPU Waterfall ===
        bool wfFirstFrame = true;
        float wfDt = 0.016f;
        float wfZoom = 1.0f;
        float binWidthHz = 23.4375f;

        ID3D12Resource? waterfallTexture;
        ID3D12Resource? waterfallReadback;
        ID3D12PipelineState? waterfallPipelineState;
        ID3D12PipelineState? levelPipelineState;
        ID3D12PipelineState? fluxPipelineState;
        ID3D12DescriptorHeap? waterfallHeap;
        ID3D12Resource? waterfallUploadBuffer;

        const int AnalysisConstantsSize = 88;
        const int SpectrumBufferSize = 12288;
        const int BandBufferSize = 192;
        /// <summary>
        /// Besides its own use as a constant, PerceptCount sets the length of the public GpuPercept
        /// array, so both change together.
        /// </summary>
        const int PerceptCount = 288;
        const int PerceptBufferSize = 1152;

        // === GPU Percept ===
        public readonly float[] GpuPercept = new float[PerceptCount];
        public float GpuFlux;
        public float GpuFluxTotal;
        public float GpuCentroid;
        public float GpuClarity;
        public float GpuEnv;
        public float GpuLevelEnv;
        /// <summary>
        /// GpuBands and GpuBandFlux each hold eight elements, and readonly again protects only the
        /// reference, not the contents.
        /// </summary>
        public readonly float[] GpuBands = new float[8];
        public readonly float[] GpuBandFlux = new float[8];
        public float GpuRoughness;
        bool gpuReadbackFirstFrame = true;
        readonly float[] spectrumHistory = new float[3072];
        readonly float[] bandHistory = new float[16];
        readonly float[] statsScratch = new float[12];

        // Overlay
        ID3D12DescriptorHeap? overlayHeap;
        ID3D12PipelineState? overlayPipelineState;
        ID3D12PipelineState? compositePipelineState;
        ID3D12Resource? overlayTexture;
        ID3D12Resource? overlayUploadBuffer;
        nint overlayUploadPtr;
        uint overlayDescriptorSize;
        SkiaOverlay? skiaOverlay;
        bool _dumpBufferOnce = true;

        // Audio uniform buffer
        AudioUBO audioUbo;
        ID3D12Resource? audioUboBuffer;
        nint audioUboPtr;
        float noiseFloorDb = -70f;
        const int AudioUboSize = 64;

        // Camera
        ID3D12Resource? cameraBuffer;
        nint cameraBufferPtr;
        const int CameraBufferSize = 48;
        bool cameraDirty;
        Vector3 cameraPosition;
        /// <summary>
        /// Quaternion.Identity is no rotation, so the camera starts unrotated at the zero vector
        /// that cameraPosition defaults to.
        /// </summary>
        Quaternion cameraRotation = Quaternion.Identity;
        float cameraSpeed = 0.063f;
        int cameraMode;
        float cameraDamping = 0.75f;

        // === FFT MSAA ===
        ID3D12DescriptorHeap? fftMSAAHeap;
        ID3D12DescriptorHeap? fftMSAARtvHeap;
        uint fftMSAADescriptorSize;
        ID3D12PipelineState? fftMSAAPipelineState;

        // === GPU Render Latency ===
        float renderLatencyMs;
        /// <summary>
        /// Read publicly but written only inside the class, either through the private setter or
        /// directly on renderLatencyMs.
        /// </summary>
        public float RenderLatencyMs { get => renderLatencyMs; private set => renderLatencyMs = value; }

        // === Backend Capability Flags (runtime detection) ===
        public string BackendName
        {
            get
            {
                // Tags are appended in the fixed order DXR, MS, VRS, WG. With only supportsDXR and
                // supportsVRS set, the result is "D3D12 [DXR+VRS]"; with none set, it is "D3D12
                // [base]". The string is rebuilt on every read.
                var caps = new List<string>();
                if (supportsDXR) caps.Add("DXR");
                if (supportsMeshShaders) caps.Add("MS");
                if (supportsVRS) caps.Add("VRS");
                if (supportsWorkGraphs) caps.Add("WG");
                return caps.Count > 0 ? $"D3D12 [{string.Join("+", caps)}]" : "D3D12 [base]";
            }
        }
        public bool SupportsWorkGraphs => supportsWorkGraphs;
        public bool SupportsDXR => supportsDXR;
        public bool SupportsMeshShaders => supportsMeshShaders;
        public bool SupportsVRS => supportsVRS;
        /// <summary>
        /// These four flags back the public Supports properties. DxrSupported,
        /// MeshShadersSupported, VrsSupported and WorkGraphsSupported further down are writable
        /// second names for the same fields.
        /// </summary>
        bool supportsWorkGraphs;
        bool supportsDXR;
        bool supportsMeshShaders;
        bool supportsVRS;

        bool lastInvariantStarWall = true;
        bool hasInvariantStarWall;

        bool needsUDSTReset = true;

        // HUD and validation
        DX12HUD? hud;
        PipelineValidator? pipelineValidator;
        byte[]? lastShaderBytecode;
        QuadBufferedVisuals.VisualFrame visualFrame;

        int windowWidth;
        int windowHeight;
        bool _headless;
        float cursorX;
        float cursorY;
        int frameCounter;

        // UI layer
        ID3D12Resource? uiTexture;
        ID3D12DescriptorHeap? uiHeap;
        ID3D12DescriptorHeap? uiSamplerHeap;
        bool uiInitialized;

        // === IRenderer Interface Implementation ===

        // Core rendering
        public nint NativeDevice => device?.NativePointer ?? IntPtr.Zero;
        public nint NativeCommandQueue => commandQueue?.NativePointer ?? IntPtr.Zero;

        public ID3D12Device10? D3D12Device => device;

        // Generative settings
        public GenerativeSettings GenSettings => genSettings;

        bool VerboseLogging => GenSettings.VerboseLogging;

        // State management
        public bool AnalysisActive => analysisPipelineState is not null;
        public bool VSyncEnabled { get => vsyncEnabled; set => vsyncEnabled = value; }

        // Mode control
        public bool ShouldResetGPU => needsReset;
        public int CurrentModeIndex => currentMode;
        public int ModeCount => availableModes.Count;

        /// <summary>
        /// An inclusive test on the raw index: 30 and 48 count as extended, while 29 and 49 do not.
        /// The result therefore depends on where names sit in availableModes, not on the names
        /// themselves.
        /// </summary>
        bool IsExtendedMode => currentMode >= 30 && currentMode <= 48;

        // CurrentMode returns display name for UI
        public string CurrentMode
        {
            get
            {
                // The empty check returns "No Shaders" before any indexing happens. With a
                // non-empty list, currentMode is used directly as the index.
                if (availableModes.Count <= 0) return "No Shaders";
                // If availableModes[currentMode] is "BlackHole", this returns "Gravitational
                // lensing simulation". A loaded name with no dictionary entry falls through and
                // returns itself.
                if (availableModesDict.TryGetValue(availableModes[currentMode], out var desc))
                    return desc;
                return availableModes[currentMode];  // Fallback to shader name
            }
        }

        /// <summary>
        /// Applies the same empty guard as CurrentMode but returns the raw name, which is the form
        /// that availableModesDict keys and HasMode compare against.
        /// </summary>
        public string CurrentModeKey => availableModes.Count > 0 ? availableModes[currentMode] : "No Shaders";  // Raw shader name

        public string GetModeName(int index)
        {
            // Bounds-checked. Index -1, or index 5 with five modes loaded, returns "No Shaders",
            // the same text as the empty-list case, so the string alone does not tell the caller
            // which case occurred.
            if (index >= 0 && index < availableModes.Count)
            {
                if (availableModesDict.TryGetValue(availableModes[index], out var desc))
                    return desc;
                return availableModes[index];
            }
            return "No Shaders";
        }

        /// <summary>
        /// List.Contains uses default string equality, so the match is exact and case-sensitive. A
        /// name present only in availableModesDict returns false.
        /// </summary>
        public bool HasMode(string name) => availableModes.Contains(name);

        // Latency tracking
        float _lastRenderLatencyMs;
        /// <summary>
        /// Starts at the opposite extremes, so any real sample compared against these values
        /// replaces both the minimum and the maximum.
        /// </summary>
        float _maxLatencyMs = -float.MaxValue;
        float _minLatencyMs = float.MaxValue;
        bool latencyTrackingEnabled;
        long lastFrameTicks;
        /// <summary>
        /// Begins at 60 rather than 0, so a reading taken before any frame has been measured is
        /// non-zero.
        /// </summary>
        float currentFps = 60f;

        // Members used across the partial files. Where a declaration above backs an
        // IRenderer-facing property, the name here points at it.
        List<string> ModeNames => availableModes;
        int CurrentIndex { get => currentMode; set => currentMode = value; }
        /// <summary>
        /// A new dictionary separate from availableModesDict. Likewise, Pipelines is separate from
        /// modePipelineStates, so entries added to one do not appear in the other.
        /// </summary>
        readonly Dictionary<string, string> ModeTitles = new Dictionary<string, string>();
        readonly Dictionary<string, ID3D12PipelineState> Pipelines = new Dictionary<string, ID3D12PipelineState>();
        readonly List<ID3D12PipelineState> retiredPipelines = new List<ID3D12PipelineState>();
        /// <summary>
        /// Computed on every read, so renderWidth and renderHeight follow later changes to
        /// windowWidth and windowHeight rather than keeping the constructor values.
        /// </summary>
        int renderWidth => windowWidth;
        int renderHeight => windowHeight;
        bool headless => _headless;
        bool DxrSupported { get => supportsDXR; set => supportsDXR = value; }
        bool MeshShadersSupported { get => supportsMeshShaders; set => supportsMeshShaders = value; }
        bool VrsSupported { get => supportsVRS; set => supportsVRS = value; }
        bool WorkGraphsSupported { get => supportsWorkGraphs; set => supportsWorkGraphs = value; }
        ID3D12PipelineState? analysisPipeline { get => analysisPipelineState; set => analysisPipelineState = value; }
        ID3D12InfoQueue? infoQueue { get => _infoQueue; set => _infoQueue = value; }
        System.Threading.AutoResetEvent frameSignal => fenceEvent;
        bool[] bufferReadyFlags => bufferInitialized;
        /// <summary>
        /// Forwards to GetResourceData, with the same suffix matching and the same null returns.
        /// </summary>
        static byte[]? LoadManifestResource(string name) => GetResourceData(name);
        bool IsVerboseLogging() => VerboseLogging;
        PipelineValidator? Validator;
        byte[]? shaderBytecode;
        QuadBufferedVisuals.VisualFrame currentFrame;
        AudioUBO audioData;
        BrainExtUBO brainExtData;

        /// <summary>
        /// Static, so these are shared by every DX12Renderer instance in the process rather than
        /// held per renderer.
        /// </summary>
        static IDxcCompiler3? DxcCompiler;
        static IDxcUtils? DxcUtils;
        static IDxcIncludeHandler? IncludeHandler;
        static bool CompilerInitAttempted;
        static string? ShaderDirectory;

        ID3D12Resource? sceneTarget, narrowTarget, historyTarget, spectrumTexture, halfResPassTarget, compositeTarget, skiaOverlayTexture, skiaOverlayUploadBuffer,
            audioConstantBuffer, timeConstantBuffer, renderModelBuffer, paletteBuffer, spectrumUploadBuffer, quadVertexBuffer, quadIndexBuffer, paramWeightsBuffer,
            graphWeightsBuffer, rawAnalysisBuffer, analysisParamsBuffer, analysisResultBuffer, analysisSpectrumBuffer, analysisBandBuffer, bandTexture, perceptResultBuffer, sharedTexture;
        /// <summary>
        /// colorTextures and backBuffers follow BufferSlotCount. analysisReadbacks and
        /// perceptReadbacks follow FrameCount, giving one entry per command allocator.
        /// </summary>
        readonly ID3D12Resource?[] colorTextures = new ID3D12Resource?[BufferSlotCount], backBuffers = new ID3D12Resource?[BufferSlotCount];
        readonly ID3D12Resource?[] analysisReadbacks = new ID3D12Resource?[FrameCount], perceptReadbacks = new ID3D12Resource?[FrameCount];
        ID3D12DescriptorHeap? narrowRtvHeap, historyRtvHeap, descriptorHeap, halfResRtvHeap, compositeRtvHeap, sharedRtvHeap, vrRtvHeap;
        ID3D12PipelineState? WidePipelineState, NarrowPipelineState, TexturedPipelineState, DepthPipelineState, BlendPipelineState,
            ScenePipelineState, OverlayPipelineState, PostPipelineState, graphicsPipelineState;
        ID3D12RootSignature? graphicsRootSignature;
        ID3D12CommandQueue? asyncComputeQueue;
        ID3D12CommandAllocator? asyncComputeAllocator;
        ID3D12GraphicsCommandList6? asyncComputeList;
        nint renderModelPointer, dspParamsPointer, palettePointer, skiaOverlayUploadPointer, timeConstantPointer, paramWeightsPointer, graphWeightsPointer,
            brainExtPtr, analysisPtr, analysisParamsPointer;
        uint descriptorIncrement, spectrumStride, skiaOverlayUploadSize;
        /// <summary>
        /// analysisReadbackIndex and perceptReadbackIndex start at -1, which lies outside the
        /// two-entry analysisReadbacks and perceptReadbacks arrays.
        /// </summary>
        int raytracingTier, shadingRateTier, eyeIndex, analysisReadbackIndex = -1, perceptReadbackIndex = -1;
        long frameStartTicks;
        float globalTime, deltaSeconds, analysisDt, analysisGain, analysisHzPerBin, ipd, fov, latencySumMs;
        /// <summary>
        /// smoothedFps starts at 60 like currentFps. minLatencyMs and maxLatencyMs use the same
        /// opposite-extreme starting values as _minLatencyMs and _maxLatencyMs, but they are
        /// separate fields.
        /// </summary>
        float smoothedFps = 60f, minLatencyMs = float.MaxValue, maxLatencyMs = -float.MaxValue;
        bool IsReady, IsInitialized, IsModeDirty, skiaOverlayEnabled, hudVisible, hudDetailsVisible, debugLayerActive, isFeatureLevel12_2, analysisDirty,
            analysisEnabled, spectrumDirty, spectrumTextureReadable, bandTextureWritten, pipelinesWarmed, overlayUploaded, isDisposed, presentEnabled, gpuReady,
            vrActive, vrRtvHeapCreated;
        readonly float[] bandValues = new float[16], bandWeights = new float[12];
        Vector3 headPosition;
        Quaternion headRotation;

        #endregion

        #region Constructor
        public DX12Renderer(nint hwnd, int width, int height, bool headless = false)
        {
            windowWidth = width;
            windowHeight = height;
            _headless = headless;
            // Width, height and headless are stored before InitializeRenderer runs, so anything it
            // reads from windowWidth, windowHeight, _headless or their aliases already holds the
            // constructor arguments.
            InitializeRenderer(hwnd);
        }
        #endregion

        #region Shader Processor
        /// <summary>
        /// These lower-case static fields are distinct from DxcCompiler, DxcUtils and
        /// IncludeHandler above. Assigning one name does not set the other.
        /// </summary>
        static IDxcCompiler3? dxcCompiler;
        static IDxcUtils? dxcUtils;
        static IDxcIncludeHandler? includeHandler;
        /// <summary>
        /// Starts false and, being static, applies to every renderer instance at once.
        /// </summary>
        static bool useRealDXC = false;

        static string? shaderBasePath;
        #endregion
    }
}
