using System.Reflection;
using System.Windows.Forms;
using DXRenderer.Hal;
using DXRenderer.Hal.Backends;
using StageSimWASAPI;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>
/// The renderers on the Direct3D stand-in, driven as the main window drives them: made on a real
/// window handle, fed per frame, then rendered. The string table is blank, so every built-in mode
/// name is empty.
/// </summary>
public class RendererTests : IDisposable
{
    readonly Form form = new Form { Width = 320, Height = 240 };
    readonly List<string> generated = new List<string>();

    public RendererTests() => App.Startup.Initialize();

    public void Dispose()
    {
        foreach (var f in generated) File.Delete(f);
        form.Dispose();
    }

    /// <summary>As the main window's CreateRenderer: the mode scan, then D3D12, else D3D11.</summary>
    IRenderer Create()
    {
        ModeBuilder.Scan();
        try { return new DX12Renderer(form.Handle, 320, 240); }
        catch (Exception) { return new DX11Renderer(form.Handle, 320, 240); }
    }

    DX12Renderer CreateDx12() => Assert.IsType<DX12Renderer>(Create());

    /// <summary>One frame as the idle loop runs it.</summary>
    static void Frame(IRenderer r, float time, QuadBufferedVisuals.VisualFrame frame = default)
    {
        var ubo = new AudioUBO { BPM = 120f, Overall = 0.5f };
        var ext = new BrainExtUBO();
        var spectrum = new float[1024];
        r.UpdateAudioData(ref ubo, spectrum, spectrum, spectrum);
        r.UpdateBrainExtData(ref ext);
        r.UpdateHUD(frame);
        r.Render(time);
    }

    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    /// <summary>A generated mode shader as the Mode Builder writes it.</summary>
    string GenerateMode(string name)
    {
        Directory.CreateDirectory(ModeBuilder.GenDir);
        string path = Path.Combine(ModeBuilder.GenDir, $"custom_{name}.hlsl");
        File.WriteAllText(path, "float4 main(float4 p : SV_POSITION) : SV_TARGET { return 1; }");
        generated.Add(path);
        return path;
    }

    [Fact]
    public void ModeListFillsTheComboAndSwitchesByStepIndexAndName()
    {
        using var r = CreateDx12();
        // Every built-in name is blank and so is the generative mode's, so each is listed as it.
        Assert.Equal(ModeRegistry.All.Length + ModeRegistry.Custom.Count, r.ModeCount);
        Assert.Equal("", r.GetModeName(0));
        Assert.Equal(0, r.CurrentModeIndex);

        r.NextMode(); Frame(r, 0.1f);
        Assert.Equal(1, r.CurrentModeIndex);
        r.PrevMode(); r.PrevMode(); Frame(r, 0.2f);
        Assert.Equal(r.ModeCount - 1, r.CurrentModeIndex);
        r.SetModeIndex(3); Frame(r, 0.3f);
        Assert.Equal(3, r.CurrentModeIndex);

        // Out-of-range indices and unknown names leave the mode alone.
        r.SetModeIndex(-1); r.SetModeIndex(r.ModeCount); r.SetMode("no such mode");
        Assert.Equal(3, r.CurrentModeIndex);
        Assert.Equal("No Shaders", r.GetModeName(r.ModeCount));
        r.SetMode("");
        Assert.Equal(0, r.CurrentModeIndex);
    }

    [Fact]
    public void RegisterRuntimeModeListsTheGeneratedModeByNameAndTitle()
    {
        using var r = CreateDx12();
        string name = "RendererTestsRuntime", title = "Renderer tests runtime";
        int count = r.ModeCount;
        Assert.False(r.RegisterRuntimeMode(name));   // nothing generated yet
        Assert.Equal(count, r.ModeCount);

        GenerateMode(name);
        ModeBuilder.Titles[name] = title;
        try
        {
            Assert.True(r.RegisterRuntimeMode(name));
            Assert.True(r.RegisterRuntimeMode(name));   // a second registration changes nothing
            Assert.Equal(count + 1, r.ModeCount);
            Assert.Equal(name, r.GetModeName(count));   // what the combo's new entry shows
            Assert.True(r.HasMode(name));

            r.SetMode(title);
            Assert.Equal(count, r.CurrentModeIndex);
            Assert.Equal(name, r.CurrentModeKey);
            Frame(r, 0.1f);
            r.SetModeIndex(0);
            r.SetMode(name);
            Assert.Equal(count, r.CurrentModeIndex);
        }
        finally { ModeBuilder.Titles.Remove(name); }
    }

    [Fact]
    public void F5ReloadsTheCurrentModesShaderFromItsFile()
    {
        using var r = CreateDx12();
        // The built-in modes share the generative mode's (blank) name: nothing to reload.
        Assert.False(r.ReloadCurrentModeShader());

        string name = "RendererTestsReload";
        string file = GenerateMode(name);
        Assert.True(r.RegisterRuntimeMode(name));
        r.SetMode(name);
        Assert.True(r.ReloadCurrentModeShader());
        Frame(r, 0.1f);

        File.Delete(file);
        Assert.False(r.ReloadCurrentModeShader());
        Assert.Equal(name, r.CurrentModeKey);
    }

    [Fact]
    public unsafe void HudToggleComposesTheLinesAndUploadsThem()
    {
        using var r = CreateDx12();
        var hud = (DX12HUD)Field(r, "hud");
        var composer = (HudComposer)Field(hud, "composer");
        Frame(r, 0.1f);
        Assert.Equal(16, composer.ContentHeight);   // off at start: nothing composed

        r.ToggleHUD();
        Frame(r, 0.2f, new QuadBufferedVisuals.VisualFrame { LatTotalPipelineMs = 12f });
        Assert.True(hud.Visible);
        Assert.Equal(r.ModeCount, hud.TotalModes);
        int height = composer.ContentHeight;
        Assert.True(height > 88 + 78);              // text lines, band frames and percept panel
        // The upload holds the bitmap's rows: its translucent black background, BGRA in memory.
        byte* upload = (byte*)(nint)Field(hud, "uploadPtr");
        Assert.Equal(new byte[] { 0, 0, 0, 140 }, new ReadOnlySpan<byte>(upload, 4).ToArray());

        // Generative lines with too few colours, and a scene colour past 1, still compose.
        composer.SetGenerativeLines(new[] { "one", "two" }, new[] { System.Drawing.Color.Red });
        composer.Compose(new QuadBufferedVisuals.VisualFrame { ColorR = 1.2f, LatTotalPipelineMs = 12f }, 0.1f);
        Assert.Equal(height + 2 * 18, composer.ContentHeight);

        r.ToggleHUD();
        Frame(r, 0.3f);
        Assert.False(hud.Visible);
    }

    [Fact]
    public void ValidatorToggleMeasuresFramesAndAddsItsHudLine()
    {
        using var r = CreateDx12();
        r.ToggleHUD();
        Frame(r, 0.1f);
        var composer = (HudComposer)Field(Field(r, "hud"), "composer");
        int withoutLine = composer.ContentHeight;
        Assert.Equal("", r.GetValidatorHudLine());    // off: no line (the fallback is blank)

        r.ToggleValidator();
        for (int i = 2; i < 6; i++) Frame(r, i * 0.1f);
        var validator = (PipelineValidator)Field(r, "Validator");
        Assert.NotEmpty(r.GetValidatorHudLine());
        Assert.InRange(validator.DiscrepancyPercent, 0f, float.MaxValue);
        Assert.Equal(withoutLine + 18, composer.ContentHeight);

        r.NextMode();                                 // a mode switch starts the count over
        Assert.Equal(0f, validator.DiscrepancyPercent);
        r.ToggleValidator();
        Frame(r, 0.7f);
        Assert.Equal(withoutLine, composer.ContentHeight);
    }

    [Fact]
    public unsafe void SkiaOverlayToggleDrawsOnlyWithItsBlendPipeline()
    {
        using var r = CreateDx12();
        r.ToggleSkiaOverlay();
        Frame(r, 0.1f);
        // The blend pipeline's shader file is not there (its name is blank), so nothing is copied.
        Assert.Null(Field(r, "BlendPipelineState"));
        byte* upload = (byte*)(nint)Field(r, "skiaOverlayUploadPointer");
        Assert.All(new ReadOnlySpan<byte>(upload, 320 * 240 * 4).ToArray(), b => Assert.Equal(0, b));
        r.ToggleSkiaOverlay();
        Frame(r, 0.2f);

        // The overlay itself draws its telemetry with the native Skia library.
        var overlay = (SkiaOverlay)Field(r, "skiaOverlay");
        var ubo = new AudioUBO { BPM = 120f };
        Assert.Contains(overlay.Render(1f, ref ubo).ToArray(), b => b != 0);
    }

    [Fact]
    public void VSyncToggleReachesTheHud()
    {
        using var r = CreateDx12();
        r.ToggleHUD();
        Assert.True(r.VSyncEnabled);
        r.VSyncEnabled = !r.VSyncEnabled;
        Frame(r, 0.1f);
        Assert.False(((DX12HUD)Field(r, "hud")).VSyncEnabled);
    }

    [Fact]
    public void GpuAnalysisStaysOffWithoutItsShaderAndTheCpuAnswers()
    {
        using var r = CreateDx12();
        // The analysis compute shader's file name is blank, so no analysis pipeline is built.
        Assert.False(r.AnalysisActive);
        var caps = new HalCapabilities { Dx12Compute = true, WorkerThreads = 1 };
        var dispatcher = new ComputeDispatcher(caps, new IComputeBackend[]
        {
            new Dx12ComputeBackend((task, p) => { r.UpdateAnalysisData(p.Input, p.Input2, p.Input3, p.Params[1], p.Params[0]); return null; }, () => r.AnalysisActive),
            new CpuInlineBackend(),
        });
        var spectrum = Enumerable.Repeat(1f, 1024).ToArray();
        var result = dispatcher.Dispatch(ComputeTask.SpectrumProcess, new ComputePayload
        {
            Width = 1024, Height = 3, Input = spectrum, Input2 = spectrum, Input3 = spectrum, Params = new[] { 1f, 0.016f }, OutputKey = "k", Readback = false,
        });
        Assert.Equal(ComputeBackend.CpuInline, result.Backend);

        r.UpdateAnalysisData(spectrum, spectrum, spectrum, 0.016f);
        for (int i = 0; i < 3; i++) Frame(r, i * 0.1f);
        Assert.All(r.GpuBands, v => Assert.Equal(0f, v));
        Assert.Equal(0f, r.GpuFluxTotal);
    }

    [Fact]
    public void WithoutD3D12TheD3D11RendererTakesOver()
    {
        Environment.SetEnvironmentVariable("VORTICE_STUB_NO_D3D12", "1");
        try
        {
            Assert.Throws<InvalidOperationException>(() => new DX12Renderer(form.Handle, 320, 240));
            using var r = Create();
            Assert.IsType<DX11Renderer>(r);
            Assert.Equal("DX11", r.BackendName);
            Assert.Equal(ModeRegistry.All.Length + ModeRegistry.Custom.Count, r.ModeCount);
            for (int i = 0; i < 3; i++) { r.NextMode(); Frame(r, i * 0.1f); }
            Assert.Equal(3, r.CurrentModeIndex);
            r.PrevMode(); r.SetModeIndex(r.ModeCount);
            Assert.Equal(2, r.CurrentModeIndex);
            Assert.True(r.RenderLatencyMs >= 0f);
        }
        finally { Environment.SetEnvironmentVariable("VORTICE_STUB_NO_D3D12", null); }
    }
}
