/*
 * Drives a Direct3D 11 visualiser that draws one full-screen quad per frame with a pixel shader
 * chosen by the current mode name, then optionally composites a Skia overlay and a HUD panel on
 * top. Callers push data between frames through UpdateAudioData, UpdateBrainExtData and UpdateHUD,
 * which only store values. Render uploads those values to constant buffers and an audio texture,
 * draws the passes, presents with vsync and updates timing statistics. The constructor builds
 * every device object and then calls LoadAllShaders, which fills the parallel mode-name list and
 * name-to-shader map that the mode-switching methods and Render index into.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using StageSimWASAPI;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PrimitiveTopology = Vortice.Direct3D.PrimitiveTopology;

namespace DXRenderer;

public sealed class DX11Renderer : IRenderer, IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGISwapChain1 _swapChain;
    private readonly ID3D11RenderTargetView _renderTargetView;
    private readonly ID3D11VertexShader _vertexShader;
    private readonly ID3D11InputLayout _inputLayout;
    private readonly ID3D11Buffer _vertexBuffer;
    private readonly ID3D11RasterizerState _rasterizerState;
    private readonly int _width;
    private readonly int _height;
    private readonly List<string> _modeNames = new();
    /// <summary>
    /// Maps each mode name to its pixel shader; names with no shader of their own map to the same
    /// _sharedPixelShader instance, so several keys can hold one object.
    /// </summary>
    private readonly Dictionary<string, ID3D11PixelShader> _modePipelines = new();
    private ID3D11PixelShader _sharedPixelShader = null!;
    /// <summary>
    /// Index into _modeNames; the mode setters keep it within range whenever the list is non-empty.
    /// </summary>
    private int _currentModeIndex;

    private readonly ID3D11Buffer _audioBuffer;
    private readonly ID3D11Buffer _timeBuffer;
    private readonly ID3D11Buffer _layerFxBuffer;
    private readonly ID3D11Buffer _brainExtBuffer;
    private readonly ID3D11Buffer _dspParamsBuffer;
    private readonly ID3D11Texture2D _audioPublishTexture;
    private readonly ID3D11ShaderResourceView _audioPublishSrv;
    private readonly ID3D11ShaderResourceView _brainExtSrv;
    private readonly ID3D11SamplerState _linearSampler;

    private readonly SkiaOverlay? _skiaOverlay;
    private readonly ID3D11Texture2D? _skiaTexture;
    private readonly ID3D11ShaderResourceView? _skiaSrv;
    private readonly ID3D11PixelShader? _skiaPixelShader;
    private readonly ID3D11BlendState? _skiaBlendState;

    private readonly HudComposer? _hud;
    private readonly ID3D11Texture2D? _hudTexture;
    private readonly ID3D11ShaderResourceView? _hudSrv;
    private readonly ID3D11Buffer? _hudQuadBuffer;
    private readonly ID3D11PixelShader? _hudPixelShader;
    private readonly ID3D11BlendState? _hudBlendState;
    private QuadBufferedVisuals.VisualFrame _currentFrame;

    private bool _showHUD = true;
    private bool _showSkiaOverlay = true;
    private float _avgFps = 60f;
    private float _smoothedLUFS = -70f;
    /// <summary>
    /// Sixteen floats (64 bytes) that fill the constant buffer created with CreateCB(64) and bound
    /// at b2 each frame; UpdateHUD writes them.
    /// </summary>
    private readonly float[] _hudData = new float[16];
    /// <summary>
    /// Three 1024-float rows laid out exactly as the audio publish texture, so Render can upload
    /// the whole array in one call.
    /// </summary>
    private readonly float[] _pendingSpectrumBuf = new float[3 * 1024];
    /// <summary>
    /// Set by UpdateAudioData and cleared by Render, so the spectrum texture is only uploaded on
    /// frames after new data arrived.
    /// </summary>
    private bool _pendingAudioDirty;
    private readonly Vortice.Direct3D11.Debug.ID3D11InfoQueue? _infoQueue;
    /// <summary>
    /// Fingerprints of debug-layer messages already logged; a repeated message is written once per
    /// process.
    /// </summary>
    private readonly HashSet<string> _loggedInfoFingerprints = new();
    private AudioUBO _pendingAudio;
    private BrainExtUBO _brainExt;
    private float _time;
    private float _previousTime;
    private long _renderFrameCount;
    private float _renderLatencyMs;
    /// <summary>
    /// Shared by every instance; set by ResolveShaderBase and left null when no candidate folder
    /// exists, which disables disk source and #include resolution.
    /// </summary>
    private static string? _shaderBasePath;

    /// <summary>
    /// Fallback pixel shader for modes with no shader of their own; it outputs the quad UV as red
    /// and green with a fixed blue of 0.5.
    /// </summary>
    private static readonly string s_mainPixelShaderHlsl = """
        float4 main(float4 pos : SV_POSITION, float2 uv : TEXCOORD0) : SV_TARGET {
            return float4(uv, 0.5, 1.0);
        }
        """;

    /// <summary>
    /// Samples whatever view sits in slot t7 through sampler s0; Render binds the HUD texture there
    /// before the HUD draw.
    /// </summary>
    internal static readonly string s_hudPixelShaderHlsl = """
        Texture2D HudTexture : register(t7);
        SamplerState LinearSampler : register(s0);
        float4 main(float4 pos : SV_POSITION, float2 uv : TEXCOORD0) : SV_TARGET {
            return HudTexture.Sample(LinearSampler, uv);
        }
        """;

    // Embedded shader resources; source loading from disk is a dev fallback.
    private static readonly System.Reflection.Assembly ShaderAssembly = typeof(DX11Renderer).Assembly;

    /// <summary>
    /// Returns the bytes of the first manifest resource whose name ends with fileName, ignoring
    /// case, or null when none matches; a suffix match means any namespace prefix is accepted.
    /// </summary>
    private static byte[]? LoadEmbeddedShader(string fileName)
    {
        var resource = ShaderAssembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (resource == null) return null;
        using var stream = ShaderAssembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return data;
    }

    public string BackendName => "DX11";
    public string CurrentMode => _modeNames.Count > 0 ? _modeNames[_currentModeIndex] : "none";
    public int ModeCount => _modeNames.Count;
    public int CurrentModeIndex => _currentModeIndex;
    public float RenderLatencyMs => _renderLatencyMs;
    public bool SupportsWorkGraphs => false;
    public bool VRActive => false;
    public bool ShouldResetGPU => false;

    /// <summary>
    /// Creates the device, swap chain, shared quad geometry, constant buffers and textures in that
    /// order, then the optional overlay and HUD objects, and finally loads the mode shaders; any
    /// failure outside the two optional blocks propagates and aborts construction.
    /// </summary>
    public DX11Renderer(nint hwnd, int width, int height)
    {
        _width = width;
        _height = height;

        // Enable the D3D11 debug layer on demand (STAGESIM_DX_DEBUG=1).
        var deviceFlags = DeviceCreationFlags.None;
        // The debug layer is requested only when the variable equals exactly "1"; it must be
        // chosen before device creation because it is a creation flag.
        if (Environment.GetEnvironmentVariable("STAGESIM_DX_DEBUG") == "1")
            deviceFlags |= DeviceCreationFlags.Debug;

        // Create Device/Context
        var featureLevels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        // Passing a null adapter lets D3D pick the default hardware adapter, trying feature level
        // 11.1 first and then 11.0.
        var result = D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            deviceFlags,
            featureLevels,
            out var device,
            out _,
            out var context
        );
        result.CheckError();

        _device = device;
        _context = context;
        // The info queue exists only on a debug device; without the debug flag it stays null and
        // DrainInfoQueue returns at once.
        _infoQueue = (deviceFlags & DeviceCreationFlags.Debug) != 0
            ? _device.QueryInterfaceOrNull<Vortice.Direct3D11.Debug.ID3D11InfoQueue>()
            : null;
        DebugLogger.Info("D3D11 device created" +
            ((deviceFlags & DeviceCreationFlags.Debug) != 0 ? " (debug layer ON)" : ""));

        // SwapChain
        using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        // The swap chain size is fixed to the constructor arguments, and the same width and height
        // drive the viewport, the Skia texture and the HUD quad math.
        var swapChainDesc = new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard
        };
        _swapChain = factory.CreateSwapChainForHwnd(_device, hwnd, swapChainDesc);

        using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _renderTargetView = _device.CreateRenderTargetView(backBuffer);

        // Compile Vertex Shader
        var vsBlob = Compiler.Compile("""
            struct VS_OUT {
                float4 Pos : SV_POSITION;
                float2 UV  : TEXCOORD0;
            };
            VS_OUT main(float2 pos : POSITION, float2 uv : TEXCOORD0) {
                VS_OUT o;
                o.Pos = float4(pos, 0.0, 1.0);
                o.UV  = uv;
                return o;
            }
            """, "main", "VS", "vs_5_0");
        var vsBytes = vsBlob.ToArray();
        _vertexShader = _device.CreateVertexShader(vsBytes);

        // POSITION reads three floats at byte 0 and TEXCOORD two floats at byte 12, giving the
        // 20-byte vertex stride that every IASetVertexBuffers call in Render passes.
        _inputLayout = _device.CreateInputLayout([
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0,  0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float,    12, 0)
        ], vsBytes);

        // Full screen quad (x, y, z, u, v)
        float[] quadVerts = [
            -1f, -1f, 0f, 0f, 1f,
             1f, -1f, 0f, 1f, 1f,
            -1f,  1f, 0f, 0f, 0f,
             1f,  1f, 0f, 1f, 0f,
        ];
        // Four vertices in triangle-strip order bottom-left, bottom-right, top-left, top-right; v
        // is 1 at the bottom and 0 at the top so texture rows run top-down on screen.
        _vertexBuffer = _device.CreateBuffer(quadVerts, new BufferDescription
        {
            ByteWidth = (uint)(quadVerts.Length * sizeof(float)),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.VertexBuffer
        });

        _rasterizerState = _device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));

        // Sizes passed here are rounded up to a multiple of 16 by CreateCB, so structs whose
        // marshalled size is not aligned still get a valid buffer.
        _audioBuffer = CreateCB(Marshal.SizeOf<AudioUBO>());
        _timeBuffer = CreateCB(16); // float GlobalTime, DeltaTime + float2 RenderResolution
        // This buffer is bound at b3 each frame but no method here writes it after creation.
        _layerFxBuffer = CreateCB(48);
        _dspParamsBuffer = CreateCB(64);
        _brainExtBuffer = CreateCB(Marshal.SizeOf<BrainExtUBO>());

        // Audio publish texture: 3-row R32_Float texture holding the FFT spectra
        // (row 0 = left, row 1 = mono, row 2 = right).
        _audioPublishTexture = _device.CreateTexture2D(new Texture2DDescription
        {
            Format = Format.R32_Float,
            Width = 1024,
            Height = 3,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        // The view is bound at t0 every frame; its contents change only when UpdateAudioData has
        // marked new spectra pending.
        _audioPublishSrv = _device.CreateShaderResourceView(_audioPublishTexture);

        // Brain extension texture: 1x1, zero-initialised. Its view keeps it alive, so this
        // reference is released when the constructor ends.
        using var brainExtTexture = _device.CreateTexture2D(new Texture2DDescription
        {
            Format = Format.R32G32B32A32_Float,
            Width = 1,
            Height = 1,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        // Row pitch and depth pitch are both 16 bytes because the texture is one texel of four
        // 32-bit floats, all written as zero.
        _context.UpdateSubresource(new float[4], brainExtTexture, 0, 16, 16);
        _brainExtSrv = _device.CreateShaderResourceView(brainExtTexture);

        _linearSampler = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp
        });

        // Overlay setup is optional; on any exception the fields assigned so far keep their values
        // and the rest stay null, and Render skips the overlay unless all five objects exist.
        try
        {
            _skiaOverlay = new SkiaOverlay(_width, _height);

            // Dynamic usage with CPU write access lets Render refill the texture each frame
            // through Map with WriteDiscard.
            _skiaTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Format = Format.R8G8B8A8_UNorm,
                Width = (uint)_width,
                Height = (uint)_height,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                CPUAccessFlags = CpuAccessFlags.Write,
                BindFlags = BindFlags.ShaderResource
            });
            _skiaSrv = _device.CreateShaderResourceView(_skiaTexture);

            // A missing resource leaves _skiaPixelShader null, which alone is enough to disable
            // the overlay pass in Render.
            var skiaPsBytes = LoadEmbeddedShader("skia_overlay.ps.hlsl");
            if (skiaPsBytes != null)
                _skiaPixelShader = _device.CreatePixelShader(skiaPsBytes);

            var skiaBlendDesc = new BlendDescription();
            // Source factor One with inverse source alpha blends premultiplied-alpha pixels over
            // the mode output.
            skiaBlendDesc.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.One,
                DestinationBlend = Blend.InverseSourceAlpha,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.InverseSourceAlpha,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            _skiaBlendState = _device.CreateBlendState(skiaBlendDesc);

            DebugLogger.Info($"Skia overlay initialized, shader loaded: {skiaPsBytes != null}");
        }
        catch (Exception ex)
        {
            DebugLogger.Warn("Skia overlay init failed: " + ex.Message);
        }

        // HUD setup is optional in the same way; a failure leaves the later HUD fields null and
        // the log line reports it.
        try
        {
            _hud = new HudComposer { BackendLabel = "D3D11" };

            // The texture is 1024 rows tall; Render copies at most that many bitmap rows and maps
            // only ContentHeight of them onto screen.
            _hudTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Format = Format.B8G8R8A8_UNorm,
                Width = HudComposer.HudWidth,
                Height = 1024,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                CPUAccessFlags = CpuAccessFlags.Write,
                BindFlags = BindFlags.ShaderResource
            });
            _hudSrv = _device.CreateShaderResourceView(_hudTexture);

            // Room for four vertices of five floats each (80 bytes); Render rewrites all four each
            // frame to fit the HUD's current content height.
            _hudQuadBuffer = _device.CreateBuffer(new BufferDescription
            {
                ByteWidth = 5 * 4 * sizeof(float),
                Usage = ResourceUsage.Dynamic,
                CPUAccessFlags = CpuAccessFlags.Write,
                BindFlags = BindFlags.VertexBuffer
            });

            var hudPsBlob = Compiler.Compile(s_hudPixelShaderHlsl, "main", "hud_ps", "ps_5_0");
            _hudPixelShader = _device.CreatePixelShader(hudPsBlob.ToArray());

            var hudBlendDesc = new BlendDescription();
            // Unlike the overlay, colour uses SourceAlpha, so the HUD bitmap is blended as
            // straight, non-premultiplied alpha.
            hudBlendDesc.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.SourceAlpha,
                DestinationBlend = Blend.InverseSourceAlpha,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.InverseSourceAlpha,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            _hudBlendState = _device.CreateBlendState(hudBlendDesc);

            DebugLogger.Info("D3D11 HUD composer initialized (480x1024)");
        }
        catch (Exception ex)
        {
            DebugLogger.Warn("HUD composer init failed: " + ex.Message);
        }

        // Load shaders
        LoadAllShaders();
        DebugLogger.Info($"D3D11 renderer ready: {width}x{height}, {_modeNames.Count} modes (VSync ON enforced)");
    }

    /// <summary>
    /// Stores the audio struct and copies up to 1024 bins per spectrum into the three pending rows:
    /// left in row 0, mono in row 1, right in row 2. A missing left or right array falls back to
    /// the mono spectrum; if spectrum is also null that row keeps its old data, and bins past a
    /// shorter array's length keep old values too.
    /// </summary>
    public void UpdateAudioData(ref AudioUBO ubo, float[] spectrum, float[]? leftSpectrum = null, float[]? rightSpectrum = null)
    {
        _pendingAudio = ubo;
        // Example: a 2048-bin spectrum yields currentCount 1024, so only its first 1024 bins are
        // used; a null spectrum yields 0.
        var currentCount = Math.Min(spectrum?.Length ?? 0, 1024);
        if (leftSpectrum != null)
            Array.Copy(leftSpectrum, 0, _pendingSpectrumBuf, 0, Math.Min(leftSpectrum.Length, 1024));
        else if (spectrum != null)
            Array.Copy(spectrum, 0, _pendingSpectrumBuf, 0, currentCount);
        if (spectrum != null)
            Array.Copy(spectrum, 0, _pendingSpectrumBuf, 1024, currentCount);
        if (rightSpectrum != null)
            Array.Copy(rightSpectrum, 0, _pendingSpectrumBuf, 1024 * 2, Math.Min(rightSpectrum.Length, 1024));
        else if (spectrum != null)
            Array.Copy(spectrum, 0, _pendingSpectrumBuf, 1024 * 2, currentCount);
        // Marks the buffer for upload on the next Render even when every array was null, so an
        // unchanged buffer may be sent again.
        _pendingAudioDirty = true;
    }

    /// <summary>Publish brain extension UBO.</summary>
    public void UpdateBrainExtData(ref BrainExtUBO brainExt) => _brainExt = brainExt;

    /// <summary>Receives per-frame diagnostics for the HUD.</summary>
    public void UpdateHUD(QuadBufferedVisuals.VisualFrame frame)
    {
        _currentFrame = frame;
        float rawLUFS = frame.MomentaryLUFS;
        // Snaps to the raw value while the smoothed value is below -60 (including the initial
        // -70), then eases 15 percent of the way each call; for example, smoothed -20 and raw -10
        // gives -18.5.
        _smoothedLUFS = _smoothedLUFS < -60f
            ? rawLUFS
            : _smoothedLUFS + (rawLUFS - _smoothedLUFS) * 0.15f;
        _hudData[0] = _smoothedLUFS;          // SmoothedMomentaryLUFS
        _hudData[1] = frame.ShortTermLUFS;     // ShortTermLUFS
        _hudData[2] = frame.IntegratedLUFS;    // IntegratedLUFS
        _hudData[3] = frame.THDPercentage;     // THDPercentage
        _hudData[4] = frame.PhaseCorrelationDSP;  // PhaseCorrelation
        _hudData[5] = frame.PeakDbL;           // PeakDbL
        _hudData[6] = frame.PeakDbR;           // PeakDbR
        _hudData[7] = frame.CrestFactorDbL;    // CrestFactorDbL
        _hudData[8] = frame.DspBand0;          // DSP band 0
        _hudData[9] = frame.DspBand1;          // DSP band 1
        _hudData[10] = frame.DspBand2;         // DSP band 2
        _hudData[11] = frame.DspBand3;         // DSP band 3
        _hudData[12] = frame.DspBand4;         // DSP band 4
        _hudData[13] = frame.DspBand5;         // DSP band 5
        _hudData[14] = frame.DspBand6;         // DSP band 6
        _hudData[15] = frame.DspBand7;         // DSP band 7

        // Mode, FPS and genre fields are copied each call so the next Compose in Render shows
        // current state; the range check also yields "none" before any modes load.
        if (_hud is not null)
        {
            _hud.CurrentModeName = _currentModeIndex < _modeNames.Count
                ? _modeNames[_currentModeIndex] : "none";
            _hud.CurrentModeIndex = _currentModeIndex;
            _hud.TotalModes = _modeNames.Count;
            _hud.VSyncEnabled = true;
            _hud.FPS = _avgFps;
            _hud.VRMode = false;
            _hud.GenreName = HudComposer.GenreNameFromEnum(_brainExt.Genre);
            _hud.GenreConfidence = _brainExt.GenreConfidence;
        }
    }

    public void UpdateVRHeadPose(System.Numerics.Vector3 headPos, System.Numerics.Quaternion headQuat,
        float ipd, int eyeIndex, float fov) { }
    public void DisableVR() { }
    public void ResetGPU() { }

    public void ToggleHUD() => _showHUD = !_showHUD;

    public void ToggleSkiaOverlay() => _showSkiaOverlay = !_showSkiaOverlay;

    /// <summary>
    /// Wraps forward; Math.Max keeps the divisor at least 1, so with no modes the index stays 0.
    /// </summary>
    public void NextMode() => _currentModeIndex = (_currentModeIndex + 1) % Math.Max(1, _modeNames.Count);
    /// <summary>
    /// Adding the count before the modulo avoids a negative result: with 5 modes at index 0 this
    /// gives (0 - 1 + 5) % 5 = 4.
    /// </summary>
    public void PrevMode() => _currentModeIndex = (_currentModeIndex - 1 + _modeNames.Count) % Math.Max(1, _modeNames.Count);
    /// <summary>
    /// Out-of-range indices are ignored and the current mode is kept.
    /// </summary>
    public void SetModeIndex(int idx) { if (idx >= 0 && idx < _modeNames.Count) _currentModeIndex = idx; }
    public string GetModeName(int index) => index >= 0 && index < _modeNames.Count ? _modeNames[index] : "none";

    public void SetMode(string name)
    {
        // Unknown names leave the current mode unchanged; the match is exact and case-sensitive.
        var idx = _modeNames.IndexOf(name);
        if (idx >= 0) _currentModeIndex = idx;
    }

    /// <summary>
    /// Per frame: upload pending data to the GPU, draw the mode quad, optionally draw the Skia
    /// overlay and HUD over it, present with sync interval 1, drain debug messages, and update
    /// latency and FPS figures.
    /// </summary>
    public void Render(float time)
    {
        // Frame time probe: the Stopwatch brackets the entire Render() body.
        long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
        _previousTime = _time;
        _time = time;

        // Upload the audio publish texture only when new spectra arrived.
        if (_pendingAudioDirty)
        {
            // Row pitch is 4096 bytes (1024 floats) and depth pitch 12288 bytes, matching the
            // three-row layout filled by UpdateAudioData.
            _context.UpdateSubresource(_pendingSpectrumBuf, _audioPublishTexture, 0, 1024 * sizeof(float), 3 * 1024 * sizeof(float));
            _pendingAudioDirty = false;
        }

        // Clamp DeltaTime to prevent a spike on the first frame after init / pause.
        float dt = Math.Min(time - _previousTime, 0.05f);

        // Because _time starts at 0, the first frame's unclamped difference is the full time
        // value, which the 0.05 s cap above then limits.
        TimeCB timeData = new() { GlobalTime = time, DeltaTime = dt, RenderResolution = new Vector2(_width, _height) };

        // The audio, time and brain-extension structs are uploaded every frame whether or not they
        // changed.
        _context.UpdateSubresource(ref _pendingAudio, _audioBuffer);
        _context.UpdateSubresource(ref timeData, _timeBuffer);
        _context.UpdateSubresource(ref _brainExt, _brainExtBuffer);
        // The sixteen HUD floats become the b2 constant buffer, so shaders can read the same
        // loudness, peak and band values the HUD shows.
        _context.UpdateSubresource(_hudData, _dspParamsBuffer);

        try
        {
            _context.OMSetRenderTargets(_renderTargetView);
            _context.RSSetViewport(0, 0, _width, _height);
            _context.RSSetState(_rasterizerState);
            _context.ClearRenderTargetView(_renderTargetView, new Color4(0f, 0f, 0f, 1f));

            _context.VSSetShader(_vertexShader);
            // Every name in _modeNames was given an entry in _modePipelines by LoadAllShaders, so
            // this lookup finds a shader for any valid index.
            _context.PSSetShader(_modePipelines[_modeNames[_currentModeIndex]]);

            // Constant buffers: audio b0, time b1, DSP params b2, layer FX b3, brain ext b6
            _context.PSSetConstantBuffers(0, new[] { _audioBuffer });
            _context.PSSetConstantBuffers(1, new[] { _timeBuffer });
            _context.PSSetConstantBuffers(2, new[] { _dspParamsBuffer });
            _context.PSSetConstantBuffers(3, new[] { _layerFxBuffer });
            _context.PSSetConstantBuffers(6, new[] { _brainExtBuffer });

            // Textures: audio publish SRV (slot 0) + brain ext SRV (slot 5) + samplers
            _context.PSSetShaderResources(0, new[] { _audioPublishSrv });
            _context.PSSetShaderResources(5, new[] { _brainExtSrv });
            // The one linear clamp sampler is bound at both s0 and s1, so shaders using either
            // slot sample identically.
            _context.PSSetSamplers(0, new[] { _linearSampler });
            _context.PSSetSamplers(1, new[] { _linearSampler });

            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            _context.IASetInputLayout(_inputLayout);
            _context.IASetVertexBuffers(0, new[] { _vertexBuffer }, new[] { 5 * 4u }, new[] { 0u });
            // Four vertices as a triangle strip make the two triangles of the quad bound at slot
            // 0.
            _context.DrawInstanced(4, 1, 0, 0);

            // Skia diagnostics overlay.
            if (_showSkiaOverlay && _skiaOverlay is not null && _skiaPixelShader is not null && _skiaTexture is not null && _skiaSrv is not null && _skiaBlendState is not null)
            {
                // The overlay draws with the full-screen quad still bound, replacing only the
                // pixel shader, the t7 view and the blend state.
                var skiaData = _skiaOverlay.Render(time, ref _pendingAudio);
                if (!skiaData.IsEmpty)
                {
                    var map = _context.Map(_skiaTexture, 0, MapMode.WriteDiscard);
                    unsafe
                    {
                        fixed (byte* srcPtr = &skiaData.GetPinnableReference())
                        {
                            byte* dstBase = (byte*)map.DataPointer;
                            // Source rows are tightly packed at width times 4 bytes, while the
                            // mapped row pitch may be larger, so each row is copied to its own
                            // pitch offset.
                            for (int row = 0; row < _height; row++)
                            {
                                System.Buffer.MemoryCopy(
                                    srcPtr + row * _width * 4,
                                    dstBase + row * map.RowPitch,
                                    map.RowPitch,
                                    _width * 4);
                            }
                        }
                    }
                    _context.Unmap(_skiaTexture, 0);

                    _context.PSSetShader(_skiaPixelShader);
                    _context.PSSetShaderResources(7, new[] { _skiaSrv });
                    _context.OMSetBlendState(_skiaBlendState);
                    _context.DrawInstanced(4, 1, 0, 0);
                    // Restoring the default blend state keeps later draws, including the HUD pass
                    // before it sets its own, from inheriting the overlay blend.
                    _context.OMSetBlendState((ID3D11BlendState?)null);
                }
            }

            // HudComposer Bitmap→D3D11 texture upload + quad draw
            if (_showHUD && _hud is not null && _hudPixelShader is not null && _hudTexture is not null)
            {
                // Compose receives the same clamped dt as the time buffer, so HUD animation also
                // never advances more than 0.05 s per frame.
                _hud.Compose(_currentFrame, dt);

                var hudBitmap = _hud.Bitmap;
                // Rows beyond 1024 are dropped because the texture has only 1024 rows.
                int rows = Math.Min(hudBitmap.Height, 1024);

                // Locking as 32bpp ARGB gives bytes in B, G, R, A order in memory, which matches
                // the B8G8R8A8 layout of the HUD texture.
                var hudBits = hudBitmap.LockBits(new System.Drawing.Rectangle(0, 0, HudComposer.HudWidth, rows),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                try
                {
                    unsafe
                    {
                        var map = _context.Map(_hudTexture, 0, MapMode.WriteDiscard);
                        byte* src = (byte*)hudBits.Scan0;
                        byte* dst = (byte*)map.DataPointer;
                        int srcRowBytes = HudComposer.HudWidth * 4;
                        for (int y = 0; y < rows; y++)
                            System.Buffer.MemoryCopy(src + y * hudBits.Stride, dst + y * map.RowPitch, map.RowPitch, srcRowBytes);
                        _context.Unmap(_hudTexture, 0);
                    }
                }
                finally
                {
                    // The bitmap is unlocked in finally so a failed map or copy does not leave it
                    // locked for the next Compose.
                    hudBitmap.UnlockBits(hudBits);
                }

                int contentHeight = _hud.ContentHeight;
                // Pixel sizes become NDC spans of width 2, anchored at the top-left corner; for
                // example, a 480-pixel HUD on a 1920-wide window gives ndcW 0.5, so the right edge
                // sits at -0.5.
                float ndcW = HudComposer.HudWidth / (float)_width * 2f;
                float ndcH = (float)contentHeight / _height * 2f;
                float ndcL = -1f;
                float ndcR = ndcL + ndcW;
                float ndcB = 1f - ndcH;
                float ndcT = 1f;
                // Only the used top part of the texture is sampled: a content height of 512 gives
                // vMax 0.5, so the quad shows rows 0 to 511 without stretching.
                float vMax = contentHeight / 1024f;
                float[] hudVerts =
                [
                    ndcL, ndcB, 0f, 0f, vMax,
                    ndcR, ndcB, 0f, 1f, vMax,
                    ndcL, ndcT, 0f, 0f, 0f,
                    ndcR, ndcT, 0f, 1f, 0f,
                ];
                var hudMap = _context.Map(_hudQuadBuffer!, 0, MapMode.WriteDiscard);
                System.Runtime.InteropServices.Marshal.Copy(hudVerts, 0, hudMap.DataPointer, hudVerts.Length);
                _context.Unmap(_hudQuadBuffer!, 0);

                _context.PSSetShader(_hudPixelShader);
                _context.PSSetShaderResources(7, new[] { _hudSrv! });
                _context.IASetVertexBuffers(0, new[] { _hudQuadBuffer! }, new[] { 5 * 4u }, new[] { 0u });
                _context.OMSetBlendState(_hudBlendState!);
                _context.DrawInstanced(4, 1, 0, 0);
                _context.OMSetBlendState((ID3D11BlendState?)null);
                // Puts the full-screen quad back in slot 0, leaving the input-assembler state as
                // the main pass set it.
                _context.IASetVertexBuffers(0, new[] { _vertexBuffer }, new[] { 5 * 4u }, new[] { 0u });
            }
        }
        catch (Exception ex)
        {
            // Low-noise diagnostics: only the first few failures, else a per-frame crash loop floods the logs.
            if (_renderFrameCount < 3) DebugLogger.Error($"D3D11 RenderContent: {ex}");
            // The exception is rethrown after logging, so the frame is not presented and the frame
            // counter does not advance; logging happens only while fewer than three frames have
            // completed.
            throw;
        }

        // Sync interval 1 waits for vertical blank, so the Stopwatch reading below includes that
        // wait.
        var presentResult = _swapChain.Present(1, PresentFlags.None);
        if (presentResult.Failure && _renderFrameCount < 10) DebugLogger.Error($"D3D11 Present: {presentResult}");

        // Drain D3D11 debug-layer messages (no-op unless STAGESIM_DX_DEBUG=1).
        DrainInfoQueue();

        _renderFrameCount++;
        // Converts Stopwatch ticks to milliseconds; this covers the whole Render body, including
        // Present and the info-queue drain.
        _renderLatencyMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - frameStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        // Exponential average with weight 0.1 on the new sample; the 0.1 ms floor caps one sample
        // at 10000 fps, and a 16.7 ms frame contributes about 59.9.
        _avgFps = _avgFps * 0.9f + (1000f / Math.Max(_renderLatencyMs, 0.1f)) * 0.1f;
    }

    /// <summary>Drains D3D11 debug-layer messages and deduplicates
    /// by message-id hash so log rate stays bounded under per-frame errors.</summary>
    private void DrainInfoQueue()
    {
        // Returns at once on non-debug devices.
        if (_infoQueue == null) return;

        ulong total = _infoQueue.NumStoredMessages;
        if (total == 0) return;

        for (ulong i = 0; i < total; i++)
        {
            var msg = _infoQueue.GetMessage(i);
            // The fingerprint joins message id and description hash, so the same id with different
            // text is logged separately.
            string fingerprint = $"{msg.Id}:{msg.Description?.GetHashCode()}";
            if (_loggedInfoFingerprints.Add(fingerprint))
            {
                string line = $"D3D11 [{msg.Severity}] id={msg.Id} cat={msg.Category}: {msg.Description?.Trim()}";
                // In the D3D11 severity order, corruption and error rank at or below Error and go
                // to the error log; warnings, info and plain messages go to the warning log.
                if (msg.Severity <= Vortice.Direct3D11.Debug.MessageSeverity.Error)
                    DebugLogger.Error(line);
                else
                    DebugLogger.Warn(line);
            }
        }

        // Clearing after the loop keeps the same messages from being read again on the next frame.
        _infoQueue.ClearStoredMessages();
    }

    /// <summary>
    /// Picks the first existing folder among the output directory's shaders folder and two
    /// parent-relative source-tree locations; if none exists, the static path keeps whatever value
    /// it already had.
    /// </summary>
    private static void ResolveShaderBase()
    {
        var candidates = new[] {
            Path.Combine(AppContext.BaseDirectory, "shaders"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "shaders"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "shaders"),
        };
        foreach (var candidate in candidates)
        {
            if (Directory.Exists(candidate)) { _shaderBasePath = candidate; return; }
        }
    }

    /// <summary>Dev fallback: resolve #include directives from the source tree.</summary>
    private static string PreprocessShaderSource(string source, HashSet<string>? processed = null)
    {
        // Expands #include lines recursively, looking up the quoted name in the shader base folder
        // and then its Includes subfolder. The processed set is shared across the recursion and
        // filled before descending, so a repeated or circular include is emitted only once.
        processed ??= new();
        var lines = new System.Text.StringBuilder();
        var shaderDir = _shaderBasePath;

        foreach (var line in source.Split('\n'))
        {
            var trimmed = line.TrimStart();
            // With no base path, every line including #include is passed through unchanged.
            if (trimmed.StartsWith("#include") && shaderDir != null)
            {
                var start = trimmed.IndexOf('"');
                var end = trimmed.LastIndexOf('"');
                if (start >= 0 && end > start)
                {
                    var includeName = trimmed[(start + 1)..end];
                    var includePath = Path.Combine(shaderDir, includeName);
                    if (!File.Exists(includePath))
                        includePath = Path.Combine(shaderDir, "Includes", includeName);
                    if (File.Exists(includePath) && processed.Add(includePath))
                    {
                        lines.AppendLine(PreprocessShaderSource(File.ReadAllText(includePath), processed));
                        continue;
                    }
                    // An include already expanded is dropped; an include whose file cannot be
                    // found falls through and stays as written, so the compiler sees it.
                    if (File.Exists(includePath)) continue; // duplicate include, already in
                }
            }
            lines.AppendLine(line);
        }
        return lines.ToString();
    }

    /// <summary>
    /// Rounds the byte width up to the next multiple of 16: 20 becomes 32, 48 stays 48, and 0 stays
    /// 0.
    /// </summary>
    private ID3D11Buffer CreateCB(int size)
    {
        // D3D11 requires constant buffer sizes to be a multiple of 16
        return _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)((size + 15) & ~15),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ConstantBuffer
        });
    }

    /// <summary>
    /// Builds _modeNames and _modePipelines from the registry: embedded bytes are used when
    /// present, otherwise disk or generated source is compiled in parallel, and any mode without
    /// usable bytes is mapped to the shared main shader. Mode order follows ModeRegistry.All and
    /// then ModeRegistry.Custom, which fixes the indices used by the mode-switching methods.
    /// </summary>
    private void LoadAllShaders()
    {
        ResolveShaderBase();
        // The combined list sets both the order and the count of modes; each entry is appended to
        // _modeNames once in the final loop.
        var allModes = ModeRegistry.All.Concat(ModeRegistry.Custom).ToArray();

        var mainPs = Compiler.Compile(s_mainPixelShaderHlsl, "main", "Mode_Main.ps.hlsl", "ps_5_0").ToArray();
        _sharedPixelShader = _device.CreatePixelShader(mainPs);

        var modeShaderBytes = new Dictionary<string, byte[]>();
        var diskShadersToCompile = new List<(string Mode, string Path)>();
        // Embedded shaders first (self-contained single-file exe); disk source as dev fallback.
        foreach (var mode in allModes)
        {
            // Embedded bytes are passed straight to CreatePixelShader, so they must already be
            // compiled shader bytecode.
            var compiledBytes = LoadEmbeddedShader($"Mode_{mode}.cs");
            if (compiledBytes != null)
            {
                modeShaderBytes[mode] = compiledBytes;
                continue;
            }
            var sourcePath = Path.Combine(_shaderBasePath ?? "", $"Mode_{mode}.cs");
            if (!File.Exists(sourcePath))
            {
                // When no source file sits in the shader folder, a generated file from ModeBuilder
                // is tried as a second source path.
                var generated = ModeBuilder.GeneratedFileFor(mode);
                if (generated != null) sourcePath = generated;
            }
            if (File.Exists(sourcePath))
            {
                diskShadersToCompile.Add((mode, sourcePath));
            }
            else
            {
                DebugLogger.Info($"Embedded shader Mode_{mode}.cs missing and no source fallback -> using main pipeline");
            }
        }

        if (diskShadersToCompile.Count > 0)
        {
            DebugLogger.Info($"Embedded shaders incomplete -> compiling {diskShadersToCompile.Count} modes from disk source (parallel)...");
            var results = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
            int completed = 0;
            // Compiles run concurrently, so results go into a ConcurrentDictionary; parallelism is
            // half the processor count but at least 2, for example 4 on an 8-core machine.
            System.Threading.Tasks.Parallel.ForEach(diskShadersToCompile, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) }, job =>
            {
                try
                {
                    string preprocessed = PreprocessShaderSource(File.ReadAllText(job.Path), null);
                    var compiled = Compiler.Compile(preprocessed, "main", $"Mode_{job.Mode}.cs", "ps_5_0").ToArray();
                    results[job.Mode] = compiled;
                }
                catch (Exception ex)
                {
                    DebugLogger.Warn($"Compile Mode_{job.Mode}.cs failed: {ex.Message.Split('\n')[0]}");
                }
                // Interlocked keeps the shared counter correct across workers; progress is logged
                // every tenth completion and at the last, failed compiles included.
                int done = Interlocked.Increment(ref completed);
                if (done % 10 == 0 || done == diskShadersToCompile.Count)
                    DebugLogger.Info($"  ...shader compile progress: {done}/{diskShadersToCompile.Count}");
            });
            // Merging happens on the calling thread after the parallel loop ends, so the plain
            // dictionary is never written concurrently.
            foreach (var kv in results) modeShaderBytes[kv.Key] = kv.Value;
        }

        int embeddedCount = 0, fallbackCount = 0;
        foreach (var mode in allModes)
        {
            _modeNames.Add(mode);
            // A mode whose compile failed or was never found gets no bytes here and falls back to
            // the shared shader.
            if (!modeShaderBytes.TryGetValue(mode, out var bytes))
            {
                _modePipelines[mode] = _sharedPixelShader; // fallback to main shader
                fallbackCount++;
                continue;
            }
            try
            {
                _modePipelines[mode] = _device.CreatePixelShader(bytes);
                embeddedCount++;
            }
            catch (Exception ex)
            {
                DebugLogger.Warn($"Mode {mode} pipeline create failed: {ex.Message.Split('\n')[0]}");
                _modePipelines[mode] = _sharedPixelShader;
                fallbackCount++;
            }
        }
        DebugLogger.Info($"Shaders: {_modeNames.Count} total modes registered, {embeddedCount} embedded, {fallbackCount} main-fallback");

        // Since every registered mode gets a name, this throws only when the registry lists no
        // modes at all.
        if (_modeNames.Count == 0) throw new InvalidOperationException("No D3D11 modes compiled that's impossible, at least 'main' must load");
    }

    /// <summary>
    /// Releases views before the textures they refer to, the optional overlay and HUD objects only
    /// when they were created, and the context and device last.
    /// </summary>
    public void Dispose()
    {
        _linearSampler.Dispose();
        _brainExtSrv.Dispose();
        _audioPublishSrv.Dispose();
        _audioPublishTexture.Dispose();
        _audioBuffer.Dispose();
        _timeBuffer.Dispose();
        _layerFxBuffer.Dispose();
        _dspParamsBuffer.Dispose();
        _brainExtBuffer.Dispose();
        foreach (var shader in _modePipelines.Values)
            shader.Dispose();
        _rasterizerState.Dispose();
        _skiaPixelShader?.Dispose();
        _skiaBlendState?.Dispose();
        _skiaSrv?.Dispose();
        _skiaTexture?.Dispose();
        _skiaOverlay?.Dispose();
        _hudPixelShader?.Dispose();
        _hudBlendState?.Dispose();
        _hudSrv?.Dispose();
        _hudTexture?.Dispose();
        _hudQuadBuffer?.Dispose();
        _hud?.Dispose();
        _sharedPixelShader?.Dispose();
        _vertexBuffer.Dispose();
        _inputLayout.Dispose();
        _vertexShader.Dispose();
        _renderTargetView.Dispose();
        _swapChain.Dispose();
        _infoQueue?.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}
