/*
 * Holds mutable settings for six graphs plus global color, post-processing and feature toggles,
 * and flattens them into float arrays. Reset writes back the same values the field initializers
 * give. PackForGPU and PackGraphWeightsForGPU each return a fresh 16-float block. The per-graph
 * loops assume exactly six entries, so if an array field is replaced by a shorter one, Reset and
 * both pack methods throw IndexOutOfRangeException.
 */
namespace DXRenderer;

/// <summary>
/// Settings for the generative graph system.
/// Shared between UI and GPU.
/// </summary>
public class GenerativeSettings
{
    // Graph control
    public bool[] GraphEnabled = { true, true, true, true, true, true };
    public float[] GraphWeightMul = { 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
    
    // Color
    public float Brightness = 1.0f;
    public float Saturation = 1.0f;
    
    // Trails
    public float TrailLength = 0.5f;
    public float IntensityGain = 1.0f;
    
    // Bloom
    public float BloomThreshold = 0.3f;
    public float BloomIntensity = 1.0f;
    
    // Persistence (hold long exposures)
    public float[] GraphDecay = { 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
    
    // D3D12 Ultimate features
    public bool VRSEnabled = false;
    public int VRSRate = 2; // 0=1x1, 1=2x1, 2=1x2, 3=2x2, 4=4x4
    public bool DXREnabled = false;
    public bool MeshShaderEnabled = false;
    public bool WorkGraphOptEnabled = false;
    public bool AsyncCompute = false;
    public bool HalfResCompute = false;
    public int ThreadGroupX = 8;
    public int ThreadGroupY = 8;
    public bool DebugGraphGrid = false;
    public bool DebugBlendWeights = false;
    public bool VerboseLogging = false;
    public float HueShift = 0.0f;
    public float Contrast = 1.0f;
    public float ExposureStops = 0.0f;
    public int Tonemapper = 0; // 0=ACES,1=Reinhard,2=Filmic,3=None
    public float ChromaticAberration = 0.0f;
    public float Vignette = 0.3f;
    public float FilmGrain = 0.0f;
    public float Scanlines = 0.0f;
    /// <summary>
    /// -1 means no graph is selected; PackForGPU adds it into slot 15.
    /// </summary>
    public int SelectedGraph = -1;
    
    // Graph names for UI
    public static readonly string[] GraphNames = { App.Text.StringTable.dh(), App.Text.StringTable.dI(), App.Text.StringTable.di(), App.Text.StringTable.dJ(), App.Text.StringTable.dj(), App.Text.StringTable.dK() };
    public static readonly string[] GraphDescriptions = { App.Text.StringTable.dk(), App.Text.StringTable.dL(), App.Text.StringTable.dl(), App.Text.StringTable.dM(), App.Text.StringTable.dm(), App.Text.StringTable.dN() };
    
    /// <summary>
    /// Five names, one per VRSRate value 0 through 4.
    /// </summary>
    public static readonly string[] VRSRateNames = { App.Text.StringTable.dn(), App.Text.StringTable.dO(), App.Text.StringTable.@do(), App.Text.StringTable.dP(), App.Text.StringTable.dp() };
    /// <summary>
    /// Four names, indexed by Tonemapper 0 through 3.
    /// </summary>
    public static readonly string[] TonemapperNames = { App.Text.StringTable.dQ(), App.Text.StringTable.dq(), App.Text.StringTable.dR(), App.Text.StringTable.dr() };
    
    public void Reset()
    {
        // Writes into the existing arrays rather than replacing them, so code holding these array
        // references sees the reset values.
        for (int i = 0; i < 6; i++) { GraphEnabled[i] = true; GraphWeightMul[i] = 1.0f; GraphDecay[i] = 1.0f; }
        Brightness = 1.0f;
        Saturation = 1.0f;
        TrailLength = 0.5f;
        IntensityGain = 1.0f;
        BloomThreshold = 0.3f;
        BloomIntensity = 1.0f;
        VRSEnabled = false;
        VRSRate = 2;
        DXREnabled = false;
        MeshShaderEnabled = false;
        WorkGraphOptEnabled = false;
        AsyncCompute = false;
        HalfResCompute = false;
        DebugGraphGrid = false;
        DebugBlendWeights = false;
        VerboseLogging = false;
        HueShift = 0.0f;
        Contrast = 1.0f;
        ExposureStops = 0.0f;
        Tonemapper = 0;
        ChromaticAberration = 0.0f;
        Vignette = 0.3f;
        FilmGrain = 0.0f;
        Scanlines = 0.0f;
        SelectedGraph = -1;
        ThreadGroupX = 8;
        ThreadGroupY = 8;
    }
    
    public float[] PackForGPU()
    {
        // Slots 0-13 are scalar settings, 14 is the enabled-graph bitmask and 15 the selection
        // plus debug flags.
        float[] data = new float[16];
        data[0] = Brightness;
        data[1] = Saturation;
        data[2] = TrailLength;
        data[3] = IntensityGain;
        data[4] = BloomThreshold;
        data[5] = BloomIntensity;
        data[6] = HueShift;
        data[7] = Contrast;
        data[8] = ExposureStops;
        // The int converts to float exactly, so the value can be compared as a whole number on the
        // other side.
        data[9] = Tonemapper;
        data[10] = ChromaticAberration;
        data[11] = Vignette;
        data[12] = FilmGrain;
        data[13] = Scanlines;
        
        float enabledBits = 0;
        // Example: graphs 0 and 2 enabled give 1 + 4 = 5; all six give 63.
        for (int i = 0; i < 6; i++) if (GraphEnabled[i]) enabledBits += 1 << i;
        data[14] = enabledBits;
        // Example: SelectedGraph -1 with only the grid flag gives 99; graph 3 with both flags
        // gives 303.
        data[15] = SelectedGraph + (DebugGraphGrid ? 100f : 0f) + (DebugBlendWeights ? 200f : 0f);
        return data;
    }
    
    public float[] PackGraphWeightsForGPU()
    {
        // Weights fill slots 0-5 and decay values 6-11; slots 12-15 stay zero.
        float[] data = new float[16];
        for (int i = 0; i < 6; i++) { data[i] = GraphWeightMul[i]; data[6 + i] = GraphDecay[i]; }
        return data;
    }
}
