/*
 * Lets the user tune a renderer's GenerativeSettings object live from a floating tool window. The
 * constructor builds each section of labelled sliders, checkboxes and combos into one scrolling
 * column, and each control's handler writes its value straight into that shared settings object. A
 * 100 ms timer then calls SyncControls, which copies the settings back into the controls. That
 * way, changes made elsewhere, such as the reset button, show up in the panel. The settings object
 * is the single source of truth, and the controls only mirror it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Text;

namespace DXRenderer;

public class GenerativeSettingsPanel : Form
{
    /// <summary>
    /// Used only to read the SupportsVRS, SupportsDXR and SupportsMeshShaders flags when building
    /// the hardware labels. The settings themselves come from S.
    /// </summary>
    private readonly DX12Renderer Renderer;
    /// <summary>
    /// The renderer's own settings instance, taken once in the constructor. Every handler mutates
    /// it in place, so the renderer sees edits on its next read without any apply step.
    /// </summary>
    private readonly GenerativeSettings S;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread alongside the control events and needs no
    /// locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer RefreshTimer;
    private readonly FlowLayoutPanel ScrollPanel;

    // Controls
    private TrackBar BrightnessTrack, SaturationTrack, TrailTrack, IntensityTrack, BloomThreshTrack, BloomIntTrack;
    /// <summary>
    /// Every slider maps its float range onto integer TrackBar ticks (see AddSlider). SyncControls
    /// repeats each range as hard-coded clamp bounds, so the two places must change together.
    /// </summary>
    private TrackBar HueTrack, ContrastTrack, ExposureTrack;
    private TrackBar ChromaTrack, VignetteTrack, GrainTrack, ScanlinesTrack;
    private ComboBox TonemapperCombo, VRSRateCombo;
    private CheckBox VRSCheck, DXRCheck, MeshCheck, AsyncCheck, HalfResCheck;
    private CheckBox DebugGridCheck, DebugBlendCheck, VerboseCheck;
    /// <summary>
    /// The six per-graph rows are kept in parallel arrays indexed by graph number. This lets
    /// SyncControls update each row's checkbox, sliders and value labels by index.
    /// </summary>
    private CheckBox[] GraphChecks = new CheckBox[6];
    private TrackBar[] GraphWeightTracks = new TrackBar[6];
    private TrackBar[] GraphDecayTracks = new TrackBar[6];
    private Label[] GraphWeightLabels = new Label[6];
    private Label[] GraphDecayLabels = new Label[6];

    /// <summary>
    /// Set while SyncControls is running so that a nested call returns at once. The control
    /// handlers do not consult it.
    /// </summary>
    private bool Updating = false;

    public GenerativeSettingsPanel(DX12Renderer renderer)
    {
        Renderer = renderer;
        S = renderer.GenSettings;

        Text = StringTable.GenerativePanel_Title();
        Width = 520; Height = 780;
        StartPosition = FormStartPosition.Manual;
        // Pins the window's left edge 540 px in from the right of the primary screen's working
        // area. That is the 520 px width plus a 20 px gap.
        Location = new Point(Screen.PrimaryScreen!.WorkingArea.Width - 540, 50);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        TopMost = true;
        MinimizeBox = false;
        MaximizeBox = false;

        ScrollPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8),
        };

        // Sections are added to the column in this call order, which is their top-to-bottom order
        // on screen. Every control field is assigned here, before the timer starts.
        BuildVisualSection();
        BuildPostSection();
        BuildHardwareSection();
        BuildGraphSection();
        BuildDebugSection();
        BuildStatsSection();

        // Added only after all sections are built, so the form lays out the full column at once.
        Controls.Add(ScrollPanel);

        // Polls every 100 ms so that settings changed outside this window are reflected within
        // about a tenth of a second.
        RefreshTimer = new System.Windows.Forms.Timer { Interval = 100 };
        RefreshTimer.Tick += OnRefresh;
        RefreshTimer.Start();
    }

    #region UI Helpers

    private void AddHeader(string text)
    {
        var lbl = new Label
        {
            Text = text,
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 200, 255),
            Width = 480,
            Margin = new Padding(0, 12, 0, 4),
        };
        ScrollPanel.Controls.Add(lbl);
    }

    /// <summary>
    /// Converts the float range into integer ticks, with tick count (max - min) / step. For
    /// example, brightness 0..2 at step 0.05 gives Maximum 40. An initial 1.0 gives Value 20, and
    /// TickFrequency is 40 / 5 = 8. The casts truncate toward zero. The initial value must fall
    /// inside min..max, because TrackBar rejects a Value outside Minimum..Maximum.
    /// </summary>
    private TrackBar AddSlider(string label, float min, float max, float value, float step, Action<float> onChange)
    {
        var row = new FlowLayoutPanel { Width = 480, Height = 45, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        var lbl = new Label { Text = label, Width = 120, TextAlign = ContentAlignment.MiddleLeft };
        var track = new TrackBar
        {
            Minimum = 0, Maximum = (int)((max - min) / step),
            Value = (int)((value - min) / step),
            Width = 250, TickFrequency = (int)((max - min) / step / 5)
        };
        var valLbl = new Label { Text = value.ToString(StringTable.StringResource6()), Width = 50, TextAlign = ContentAlignment.MiddleLeft };
        // Scroll fires only on user interaction, not when code sets Value. This handler is
        // therefore the only path that writes back into the settings. It rebuilds the float as min
        // + ticks * step, so tick 20 on the brightness slider gives 1.0.
        track.Scroll += (_, _) =>
        {
            float v = min + track.Value * step;
            valLbl.Text = v.ToString(StringTable.StringResource6());
            onChange(v);
        };
        // SyncControls moves the slider without Scroll (after Reset, or a hotkey); its value shows too.
        track.ValueChanged += (_, _) => valLbl.Text = (min + track.Value * step).ToString(StringTable.StringResource6());
        row.Controls.AddRange([lbl, track, valLbl]);
        ScrollPanel.Controls.Add(row);
        return track;
    }

    /// <summary>
    /// The handler fires for both user clicks and programmatic Checked changes. SyncControls
    /// compares before assigning, so it writes back only when the value actually differs.
    /// </summary>
    private CheckBox AddCheck(string label, bool value, Action<bool> onChange)
    {
        var cb = new CheckBox { Text = label, Checked = value, Width = 480, Margin = new Padding(0, 2, 0, 2) };
        cb.CheckedChanged += (_, _) => onChange(cb.Checked);
        ScrollPanel.Controls.Add(cb);
        return cb;
    }

    /// <summary>
    /// The selected index must be a valid position in items, since setting SelectedIndex out of
    /// range throws. The stored setting is the index itself, not the item text.
    /// </summary>
    private ComboBox AddCombo(string label, string[] items, int selected, Action<int> onChange)
    {
        var row = new FlowLayoutPanel { Width = 480, Height = 30, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        var lbl = new Label { Text = label, Width = 120, TextAlign = ContentAlignment.MiddleLeft };
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
        combo.Items.AddRange(items);
        combo.SelectedIndex = selected;
        combo.SelectedIndexChanged += (_, _) => onChange(combo.SelectedIndex);
        row.Controls.AddRange([lbl, combo]);
        ScrollPanel.Controls.Add(row);
        return combo;
    }

    #endregion

    #region Sections

    private void BuildVisualSection()
    {
        AddHeader(StringTable.SectionHeader_VisualEffects());
        BrightnessTrack   = AddSlider(StringTable.Control_Brightness(),        0, 2,   S.Brightness,          0.05f, v => S.Brightness = v);
        SaturationTrack   = AddSlider(StringTable.Control_Saturation(),        0, 2,   S.Saturation,          0.05f, v => S.Saturation = v);
        TrailTrack        = AddSlider(StringTable.Control_TrailLength(),       0, 1,   S.TrailLength,         0.02f, v => S.TrailLength = v);
        IntensityTrack    = AddSlider(StringTable.Control_Intensity(),         0, 3,   S.IntensityGain,       0.05f, v => S.IntensityGain = v);
        BloomThreshTrack  = AddSlider(StringTable.Control_BloomThreshold(),    0, 1,   S.BloomThreshold,      0.02f, v => S.BloomThreshold = v);
        BloomIntTrack     = AddSlider(StringTable.Control_BloomIntensity(),    0, 2,   S.BloomIntensity,      0.05f, v => S.BloomIntensity = v);
    }

    private void BuildPostSection()
    {
        AddHeader(StringTable.SectionHeader_PostProcessing());
        HueTrack          = AddSlider(StringTable.Control_HueShift(),          -1, 1,  S.HueShift,           0.02f, v => S.HueShift = v);
        ContrastTrack     = AddSlider(StringTable.Control_Contrast(),          0.5f, 2, S.Contrast,          0.02f, v => S.Contrast = v);
        ExposureTrack     = AddSlider(StringTable.Control_Exposure(),         -3, 3,   S.ExposureStops,     0.1f,  v => S.ExposureStops = v);
        TonemapperCombo   = AddCombo(StringTable.Control_Tonemapper(), GenerativeSettings.TonemapperNames, S.Tonemapper, v => S.Tonemapper = v);

        AddHeader(StringTable.SectionHeader_Effects());
        ChromaTrack       = AddSlider(StringTable.Control_ChromaticAberration(), 0, 1,  S.ChromaticAberration, 0.02f, v => S.ChromaticAberration = v);
        VignetteTrack     = AddSlider(StringTable.Control_Vignette(),             0, 1,  S.Vignette,            0.02f, v => S.Vignette = v);
        GrainTrack        = AddSlider(StringTable.Control_FilmGrain(),            0, 1,  S.FilmGrain,           0.02f, v => S.FilmGrain = v);
        ScanlinesTrack    = AddSlider(StringTable.Control_Scanlines(),            0, 1,  S.Scanlines,           0.02f, v => S.Scanlines = v);
    }

    private void BuildHardwareSection()
    {
        AddHeader(StringTable.SectionHeader_HardwareFeatures());
        // Each hardware label appends a supported or not-supported marker from the renderer's
        // capability flag. The checkbox stays enabled either way and only records the request in
        // the settings.
        VRSCheck          = AddCheck(StringTable.Control_VRSCheck()     + (Renderer.SupportsVRS ? StringTable.Control_SupportedMarker() : StringTable.Control_NotSupportedMarker()) + StringTable.Control_InfoShading(),                S.VRSEnabled, v => S.VRSEnabled = v);
        VRSRateCombo      = AddCombo(                StringTable.Control_VRSRateControl(),                                                 GenerativeSettings.VRSRateNames,  S.VRSRate,          v => S.VRSRate = v);
        DXRCheck          = AddCheck(StringTable.Control_DXRCheck()      + (Renderer.SupportsDXR ? StringTable.Control_SupportedMarker() : StringTable.Control_NotSupportedMarker()) + StringTable.Control_InfoShading(),               S.DXREnabled, v => S.DXREnabled = v);
        MeshCheck         = AddCheck(StringTable.Control_MeshCheck()     + (Renderer.SupportsMeshShaders ? StringTable.Control_SupportedMarker() : StringTable.Control_NotSupportedMarker()) + StringTable.Control_InfoShading(), S.MeshShaderEnabled, v => S.MeshShaderEnabled = v);
        AsyncCheck        = AddCheck(                StringTable.Control_Async_Compute(),                                                  S.AsyncCompute,       v => S.AsyncCompute = v);
        HalfResCheck      = AddCheck(                StringTable.Control_Half_Resolution(),                                                S.HalfResCompute,     v => S.HalfResCompute = v);
    }

    private void BuildGraphSection()
    {
        AddHeader(StringTable.SectionHeader_EffectGraphs());
        // Builds six identical bordered blocks. Each block has an enable checkbox with the graph's
        // number and name, a weight slider and a decay slider. GraphNames and GraphDescriptions
        // must hold at least six entries.
        for (int i = 0; i < 6; i++)
        {
            // A for-loop variable is shared by every closure created in the loop. Without this
            // copy, each handler would see i after the loop ends (6) and index past the arrays.
            int gi = i; // capture
            var panel = new FlowLayoutPanel { Width = 480, Height = 70, FlowDirection = FlowDirection.TopDown, WrapContents = false, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 0, 2) };

            // Row 1: enable + name
            var row1 = new FlowLayoutPanel { Width = 470, Height = 25, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            var check = new CheckBox { Text = $"{i + 1}{StringTable.DesignerSeparator()}{GenerativeSettings.GraphNames[i]}", Checked = S.GraphEnabled[i], Width = 160 };
            check.CheckedChanged += (_, _) => S.GraphEnabled[gi] = check.Checked;
            GraphChecks[i] = check;
            var desc = new Label { Text = GenerativeSettings.GraphDescriptions[i], ForeColor = Color.Gray, Width = 300, TextAlign = ContentAlignment.MiddleLeft };
            row1.Controls.AddRange([check, desc]);

            // Row 2: weight slider (0-3.0)
            var row2 = new FlowLayoutPanel { Width = 470, Height = 22, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            var wLbl = new Label { Text = StringTable.LbsWeightLabel(), Width = 50, TextAlign = ContentAlignment.MiddleLeft };
            // Weight uses a fixed scale of 20 ticks per unit over 0..60 ticks, so the range is 0.0
            // to 3.0. A multiplier of 1.0 sits at tick 20, and 1.25 at tick 25.
            var wTrack = new TrackBar { Minimum = 0, Maximum = 60, Value = (int)(S.GraphWeightMul[i] * 20), Width = 250, TickFrequency = 10 };
            var wVal = new Label { Text = S.GraphWeightMul[i].ToString(StringTable.StringResource6()), Width = 40, TextAlign = ContentAlignment.MiddleLeft };
            wTrack.Scroll += (_, _) => { S.GraphWeightMul[gi] = wTrack.Value / 20f; wVal.Text = S.GraphWeightMul[gi].ToString(StringTable.StringResource6()); };
            GraphWeightTracks[i] = wTrack;
            GraphWeightLabels[i] = wVal;
            row2.Controls.AddRange([wLbl, wTrack, wVal]);

            // Row 3: decay slider (0.1-2.0s)
            var row3 = new FlowLayoutPanel { Width = 470, Height = 22, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            var dLbl = new Label { Text = StringTable.LbsDecayLabel(), Width = 50, TextAlign = ContentAlignment.MiddleLeft };
            // Decay uses the same 20-ticks-per-unit scale, but with Minimum 2. The lowest value it
            // can produce is 2 / 20 = 0.1, and Maximum 40 gives 2.0.
            var dTrack = new TrackBar { Minimum = 2, Maximum = 40, Value = (int)(S.GraphDecay[i] * 20), Width = 250, TickFrequency = 10 };
            var dVal = new Label { Text = S.GraphDecay[i].ToString(StringTable.StringResource6()), Width = 40, TextAlign = ContentAlignment.MiddleLeft };
            dTrack.Scroll += (_, _) => { S.GraphDecay[gi] = dTrack.Value / 20f; dVal.Text = S.GraphDecay[gi].ToString(StringTable.StringResource6()); };
            GraphDecayTracks[i] = dTrack;
            GraphDecayLabels[i] = dVal;
            row3.Controls.AddRange([dLbl, dTrack, dVal]);

            panel.Controls.AddRange([row1, row2, row3]);
            ScrollPanel.Controls.Add(panel);
        }
    }

    private void BuildDebugSection()
    {
        AddHeader(StringTable.SectionHeader_Debug());
        DebugGridCheck   = AddCheck(StringTable.Control_GraphGridCheck(),   S.DebugGraphGrid,   v => S.DebugGraphGrid = v);
        DebugBlendCheck  = AddCheck(StringTable.Control_BlendWeightCheck(), S.DebugBlendWeights, v => S.DebugBlendWeights = v);
        VerboseCheck     = AddCheck(StringTable.Control_VerboseLogging(),   S.VerboseLogging,    v => S.VerboseLogging = v);
    }

    private void BuildStatsSection()
    {
        AddHeader(StringTable.SectionHeader_Graph_Analytics());
        // Shows fixed placeholder text in a dark box. Nothing in this class changes the label
        // after construction.
        var statsLabel = new Label
        {
            Text = StringTable.AnalyticsPlaceholder(),
            Width = 480, Height = 200,
            ForeColor = Color.LightGray,
            BackColor = Color.FromArgb(30, 30, 30),
            Padding = new Padding(8),
        };
        ScrollPanel.Controls.Add(statsLabel);

        var resetBtn = new Button
        {
            Text = StringTable.Button_ResetAllSettings(),
            Width = 200, Height = 30,
            Margin = new Padding(0, 8, 0, 0),
            BackColor = Color.FromArgb(60, 30, 30), ForeColor = Color.White,
        };
        // Calls SyncControls right after the reset so the controls jump to the defaults at once,
        // instead of waiting up to 100 ms for the next tick.
        resetBtn.Click += (_, _) => { S.Reset(); SyncControls(); };
        ScrollPanel.Controls.Add(resetBtn);
    }

    #endregion

    #region Refresh & Sync

    private void OnRefresh(object? sender, EventArgs e) { SyncControls(); }

    /// <summary>
    /// Pushes every setting back into its control; ticks are computed as (value - min) / step and
    /// clamped to the slider's tick range. For example, HueShift 0 gives (0 + 1) / 0.02 = 50, and
    /// contrast 2.0 gives (2 - 0.5) / 0.02 = 75. Setting a slider's Value here does not raise
    /// Scroll, so the sliders never echo back into the settings. The null checks skip any control
    /// that has not been built.
    /// </summary>
    private void SyncControls()
    {
        if (Updating) return;
        Updating = true;

        if (BrightnessTrack != null)     BrightnessTrack.Value     = Clamp((int)(S.Brightness          / 0.05f), 0, 40);
        if (SaturationTrack != null)     SaturationTrack.Value     = Clamp((int)(S.Saturation           / 0.05f), 0, 40);
        if (TrailTrack != null)          TrailTrack.Value          = Clamp((int)(S.TrailLength          / 0.02f), 0, 50);
        if (IntensityTrack != null)      IntensityTrack.Value      = Clamp((int)(S.IntensityGain        / 0.05f), 0, 60);
        if (BloomThreshTrack != null)    BloomThreshTrack.Value    = Clamp((int)(S.BloomThreshold       / 0.02f), 0, 50);
        if (BloomIntTrack != null)       BloomIntTrack.Value       = Clamp((int)(S.BloomIntensity       / 0.05f), 0, 40);
        if (HueTrack != null)            HueTrack.Value            = Clamp((int)((S.HueShift + 1)       / 0.02f), 0, 100);
        if (ContrastTrack != null)       ContrastTrack.Value       = Clamp((int)((S.Contrast - 0.5f)    / 0.02f), 0, 75);
        if (ExposureTrack != null)       ExposureTrack.Value       = Clamp((int)((S.ExposureStops + 3)  / 0.1f), 0, 60);
        // Combos and checkboxes are assigned only when they differ. Assigning raises
        // SelectedIndexChanged or CheckedChanged, and those handlers write the same value back
        // into S.
        if (TonemapperCombo != null && TonemapperCombo.SelectedIndex != S.Tonemapper) TonemapperCombo.SelectedIndex = S.Tonemapper;
        if (ChromaTrack != null)         ChromaTrack.Value         = Clamp((int)(S.ChromaticAberration  / 0.02f), 0, 50);
        if (VignetteTrack != null)       VignetteTrack.Value       = Clamp((int)(S.Vignette             / 0.02f), 0, 50);
        if (GrainTrack != null)          GrainTrack.Value          = Clamp((int)(S.FilmGrain            / 0.02f), 0, 50);
        if (ScanlinesTrack != null)      ScanlinesTrack.Value      = Clamp((int)(S.Scanlines            / 0.02f), 0, 50);
        if (VRSCheck != null && VRSCheck.Checked != S.VRSEnabled) VRSCheck.Checked = S.VRSEnabled;
        if (VRSRateCombo != null && VRSRateCombo.SelectedIndex != S.VRSRate) VRSRateCombo.SelectedIndex = S.VRSRate;
        if (DXRCheck != null && DXRCheck.Checked != S.DXREnabled) DXRCheck.Checked = S.DXREnabled;
        if (MeshCheck != null && MeshCheck.Checked != S.MeshShaderEnabled) MeshCheck.Checked = S.MeshShaderEnabled;
        if (AsyncCheck != null && AsyncCheck.Checked != S.AsyncCompute) AsyncCheck.Checked = S.AsyncCompute;
        if (HalfResCheck != null && HalfResCheck.Checked != S.HalfResCompute) HalfResCheck.Checked = S.HalfResCompute;
        if (DebugGridCheck != null && DebugGridCheck.Checked != S.DebugGraphGrid) DebugGridCheck.Checked = S.DebugGraphGrid;
        if (DebugBlendCheck != null && DebugBlendCheck.Checked != S.DebugBlendWeights) DebugBlendCheck.Checked = S.DebugBlendWeights;
        if (VerboseCheck != null && VerboseCheck.Checked != S.VerboseLogging) VerboseCheck.Checked = S.VerboseLogging;

        for (int i = 0; i < 6; i++)
        {
            if (GraphChecks[i] != null && GraphChecks[i].Checked != S.GraphEnabled[i])
                GraphChecks[i].Checked = S.GraphEnabled[i];
            if (GraphWeightTracks[i] != null)
            {
                // Uses the same 20-ticks-per-unit scale as the constructor, clamped to 0..60. The
                // label is rewritten from the raw setting, so it can show a value between ticks,
                // or beyond the slider's range, that the slider itself cannot.
                int v = Clamp((int)(S.GraphWeightMul[i] * 20), 0, 60);
                if (GraphWeightTracks[i].Value != v) GraphWeightTracks[i].Value = v;
                GraphWeightLabels[i].Text = S.GraphWeightMul[i].ToString(StringTable.StringResource6());
            }
            if (GraphDecayTracks[i] != null)
            {
                // The lower bound is 2 rather than 0, matching the decay slider's Minimum. A
                // stored decay below 0.1 therefore parks the slider at its lowest position.
                int v = Clamp((int)(S.GraphDecay[i] * 20), 2, 40);
                if (GraphDecayTracks[i].Value != v) GraphDecayTracks[i].Value = v;
                GraphDecayLabels[i].Text = S.GraphDecay[i].ToString(StringTable.StringResource6());
            }
        }

        Updating = false;
    }

    /// <summary>
    /// Bounds v to min..max. This keeps out-of-range settings from throwing when assigned to
    /// TrackBar.Value.
    /// </summary>
    private static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops and releases the timer on close so no further Tick runs SyncControls against the
        // form's closed controls.
        RefreshTimer?.Stop(); RefreshTimer?.Dispose();
        base.OnFormClosed(e);
    }

    #endregion
}
