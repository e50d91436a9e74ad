/*
 * Drives the generative settings panel through its private controls and checks that each change
 * lands in the settings object the renderer holds. The constructor initializes the app and scans
 * the modes. It then builds a renderer on a hidden form's handle, gives it to the shell and
 * presses S, which leaves the panel in the shell's generativeSettingsPanel field. F reads a panel
 * field by name, and Slide imitates a drag so Scroll handlers run.
 */
using System.Windows.Forms;
using Xunit;
using static DXRenderer.Tests.MainWindowShell;

namespace DXRenderer.Tests;

/// <summary>The generative settings panel as S opens it on the D3D12 stand-in.</summary>
public class GenerativeSettingsPanelTests : IDisposable
{
    readonly Form main = new Form { Width = 320, Height = 240 };
    readonly MainWindowShell shell = new MainWindowShell();
    readonly DX12Renderer renderer;
    readonly GenerativeSettingsPanel panel;
    readonly GenerativeSettings s;

    public GenerativeSettingsPanelTests()
    {
        App.Startup.Initialize();
        ModeBuilder.Scan();
        renderer = new DX12Renderer(main.Handle, 320, 240);
        shell.UseRenderer(renderer);
        // Pressing S is what creates the panel; the cast below throws if the key handler stored
        // nothing under that name.
        shell.Key(Keys.S);
        panel = (GenerativeSettingsPanel)shell["generativeSettingsPanel"]!;
        s = renderer.GenSettings;
    }

    public void Dispose()
    {
        panel.Dispose();
        renderer.Dispose();
        main.Dispose();
    }

    /// <summary>
    /// Reads a non-public instance field by reflection, so a misspelled name fails with a null
    /// reference rather than at compile time.
    /// </summary>
    T F<T>(string name) => Field<T>(panel, name);

    /// <summary>Moves a slider to a tick as a drag does: the value changes, then Scroll is raised.</summary>
    static void Slide(TrackBar track, int tick)
    {
        track.Value = tick;
        // Setting Value alone does not raise Scroll, so any handler hooked to Scroll runs only
        // because of this call, and it sees the new value.
        Raise(track, "OnScroll", EventArgs.Empty);
    }

    [Fact]
    public void SlidersAndTheTonemapperWriteTheSettings()
    {
        // Each row names a slider, the setting's value at tick 0, and its change per tick. At tick
        // 13, ExposureTrack gives -3 + 13 * 0.1 = -1.7 and HueTrack gives -1 + 13 * 0.02 = -0.74.
        var sliders = new (string Track, float Min, float Step, Func<float> Setting)[]
        {
            ("BrightnessTrack", 0, 0.05f, () => s.Brightness), ("SaturationTrack", 0, 0.05f, () => s.Saturation),
            ("TrailTrack", 0, 0.02f, () => s.TrailLength), ("IntensityTrack", 0, 0.05f, () => s.IntensityGain),
            ("BloomThreshTrack", 0, 0.02f, () => s.BloomThreshold), ("BloomIntTrack", 0, 0.05f, () => s.BloomIntensity),
            ("HueTrack", -1, 0.02f, () => s.HueShift), ("ContrastTrack", 0.5f, 0.02f, () => s.Contrast),
            ("ExposureTrack", -3, 0.1f, () => s.ExposureStops), ("ChromaTrack", 0, 0.02f, () => s.ChromaticAberration),
            ("VignetteTrack", 0, 0.02f, () => s.Vignette), ("GrainTrack", 0, 0.02f, () => s.FilmGrain),
            ("ScanlinesTrack", 0, 0.02f, () => s.Scanlines),
        };
        foreach (var (track, min, step, setting) in sliders)
        {
            Slide(F<TrackBar>(track), 13);
            Assert.Equal(min + 13 * step, setting(), 4);
        }
        F<ComboBox>("TonemapperCombo").SelectedIndex = 2;
        Assert.Equal(2, s.Tonemapper);
        // The tonemapper index is packed as a float into slot 9 of the GPU block.
        Assert.Equal(2f, s.PackForGPU()[9]);
    }

    [Fact]
    public void ChecksCombosAndGraphControlsWriteTheSettings()
    {
        foreach (var check in new[] { "VRSCheck", "DXRCheck", "MeshCheck", "AsyncCheck", "HalfResCheck", "DebugGridCheck", "DebugBlendCheck", "VerboseCheck" })
            F<CheckBox>(check).Checked = true;
        Assert.True(s.VRSEnabled && s.DXREnabled && s.MeshShaderEnabled && s.AsyncCompute && s.HalfResCompute);
        Assert.True(s.DebugGraphGrid && s.DebugBlendWeights && s.VerboseLogging);
        F<ComboBox>("VRSRateCombo").SelectedIndex = 4;
        Assert.Equal(4, s.VRSRate);

        F<CheckBox[]>("GraphChecks")[1].Checked = false;
        // Weight tick 50 gives 2.5 and decay tick 4 gives 0.2, so both scale at 0.05 per tick.
        Slide(F<TrackBar[]>("GraphWeightTracks")[2], 50);
        Slide(F<TrackBar[]>("GraphDecayTracks")[3], 4);
        Assert.False(s.GraphEnabled[1]);
        Assert.Equal(2.5f, s.GraphWeightMul[2]);
        Assert.Equal(0.2f, s.GraphDecay[3]);

        // What the renderer uploads each frame once its generative pipeline is built.
        Assert.Equal(63f - 2f, s.PackForGPU()[14]);          // graph 2 off
        // -1 marks no selected graph, the grid view adds 100 and the blend view adds 200, giving
        // 299.
        Assert.Equal(-1f + 100f + 200f, s.PackForGPU()[15]); // both debug views, no graph selected
    }

    [Fact]
    public void ResetPutsEverySettingAndControlBack()
    {
        // Every kind of control is moved off its default, so the reset has something to restore in
        // each.
        Slide(F<TrackBar>("BrightnessTrack"), 35);
        Slide(F<TrackBar>("ExposureTrack"), 0);
        F<ComboBox>("TonemapperCombo").SelectedIndex = 3;
        F<ComboBox>("VRSRateCombo").SelectedIndex = 0;
        F<CheckBox>("VRSCheck").Checked = true;
        F<CheckBox>("VerboseCheck").Checked = true;
        F<CheckBox[]>("GraphChecks")[5].Checked = false;
        Slide(F<TrackBar[]>("GraphWeightTracks")[0], 60);
        Slide(F<TrackBar[]>("GraphDecayTracks")[0], 2);

        // Single throws unless the panel holds exactly one Button, which is the reset button.
        All(panel).OfType<Button>().Single().PerformClick();

        var defaults = new GenerativeSettings();
        // Compares every public instance field with a freshly built GenerativeSettings, so a field
        // added later is covered without changing the test.
        foreach (var field in typeof(GenerativeSettings).GetFields().Where(f => !f.IsStatic))
            Assert.Equal(field.GetValue(defaults), field.GetValue(s));
        // Tick 20 at 0.05 per tick is 1.0, shown as "1" by the label that is the third control in
        // the slider's parent. Exposure tick 30 is -3 + 30 * 0.1 = 0.
        Assert.Equal(20, F<TrackBar>("BrightnessTrack").Value);
        Assert.Equal("1", F<TrackBar>("BrightnessTrack").Parent.Controls[2].Text);   // its value label
        Assert.Equal(30, F<TrackBar>("ExposureTrack").Value);
        Assert.Equal(0, F<ComboBox>("TonemapperCombo").SelectedIndex);
        Assert.Equal(2, F<ComboBox>("VRSRateCombo").SelectedIndex);
        Assert.False(F<CheckBox>("VRSCheck").Checked);
        Assert.True(F<CheckBox[]>("GraphChecks")[5].Checked);
        // Tick 20 at 0.05 per tick puts both the graph weight and the graph decay back at 1.0.
        Assert.Equal(20, F<TrackBar[]>("GraphWeightTracks")[0].Value);
        Assert.Equal(20, F<TrackBar[]>("GraphDecayTracks")[0].Value);
    }
}
