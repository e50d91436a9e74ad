using StageSimWASAPI;

namespace DXRenderer;

/// <summary>What the main window drives a renderer with; both the D3D12 and the D3D11 renderer implement it.</summary>
public interface IRenderer : IDisposable
{
    string BackendName { get; }
    int ModeCount { get; }
    int CurrentModeIndex { get; }
    string CurrentMode { get; }
    string GetModeName(int index);
    void SetModeIndex(int index);
    void NextMode();
    void PrevMode();
    bool SupportsWorkGraphs { get; }
    float RenderLatencyMs { get; }
    void ToggleHUD();
    void ToggleSkiaOverlay();
    void DisableVR();
    void ResetGPU();
    void UpdateAudioData(ref AudioUBO ubo, float[] spectrum, float[] leftSpectrum = null, float[] rightSpectrum = null);
    void UpdateBrainExtData(ref BrainExtUBO brainExt);
    void UpdateHUD(QuadBufferedVisuals.VisualFrame frame);
    void Render(float time);
}
