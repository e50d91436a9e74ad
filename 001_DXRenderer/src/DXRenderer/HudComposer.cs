/*
 * Builds a translucent heads-up display into a 32-bit ARGB bitmap from one audio-analysis frame
 * per call. Compose is the entry point: at most every 50 ms it rebuilds a cached list of text
 * lines with a parallel list of colours from the frame plus the mode, genre, validator and
 * generative state set through the public members. On every call it then clears the bitmap, draws
 * those lines, draws two eight-bar band rows from the same frame, and adds a percept panel when
 * Percept is set. The bitmap grows when the content needs more height and is never shrunk. Dispose
 * releases the font, graphics context and bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using App.Text;

namespace DXRenderer;

/// <summary>
/// Renders a text + audio-visualization HUD into a 32-bit ARGB bitmap ready for GPU upload.
/// Includes EQ/DSP band bars, an optional percept panel and genre display.
/// </summary>
public sealed class HudComposer : IDisposable
{
    /// <summary>
    /// Fixed pixel width of the bitmap, also used as the right edge of the bar layouts in the
    /// drawing methods below.
    /// </summary>
    public const int HudWidth = 480;
    /// <summary>
    /// Vertical step per text line, so text height grows linearly: 30 lines take 30 * 18 + 2 * 8 =
    /// 556 pixels.
    /// </summary>
    const int LineHeight = 18;
    const int Margin = 8;

    public bool Visible { get; set; } = true;
    /// <summary>
    /// Height in pixels of the area drawn by the last DrawLines call. It starts at 16 before any
    /// draw. The bitmap can be taller, because it never shrinks; rows below this height hold only
    /// the cleared background.
    /// </summary>
    public int ContentHeight => contentHeight;

    /// <summary>
    /// Cached text and colour per HUD line, filled together by BuildLinesFrame so index i of one
    /// matches index i of the other; Compose reuses them between rebuilds.
    /// </summary>
    string[] lines = Array.Empty<string>();
    Color[] colors = Array.Empty<Color>();

    string mode = StringTable.StringResource94();
    int modeIdx, totalModes;
    bool vsync = true;
    float fps;
    bool vr;
    int contentHeight;
    /// <summary>
    /// Seconds left until the next text rebuild; it starts at zero, so the first Compose call
    /// always rebuilds.
    /// </summary>
    float updateTimer;

    public string CurrentModeName { get => mode; set => mode = value; }
    public int CurrentModeIndex { get => modeIdx; set => modeIdx = value; }
    public int TotalModes { get => totalModes; set => totalModes = value; }
    public bool VSyncEnabled { get => vsync; set => vsync = value; }
    public float FPS { get => fps; set => fps = value; }
    public bool VRMode { get => vr; set => vr = value; }

    /// <summary>
    /// Names indexed by the frame's Section value; an index outside the array falls back to a
    /// separate resource string in BuildLinesFrame.
    /// </summary>
    private static readonly string[] sections = [
        StringTable.StringResource95(), StringTable.StringResource176(), StringTable.StringResource177(), StringTable.StringResource178(), StringTable.StringResource179(), StringTable.StringResource180(), StringTable.StringResource181(), StringTable.StringResource182(), StringTable.StringResource183(), StringTable.StringResource184(), StringTable.StringResource185()
    ];

    /// <summary>Optional percept vector drawn in the percept panel when set.</summary>
    public float[] Percept;
    string genre = StringTable.StringResource95();
    float genreConf;
    string backend = StringTable.StringResource439();

    /// <summary>Generative lines, appended at the end of the HUD text.</summary>
    string[] genLines = Array.Empty<string>();
    Color[] genColors = Array.Empty<Color>();

    /// <summary>Validator outcome line, appended before the generative lines.</summary>
    string valLine;
    Color valColor = Color.White;

    /// <summary>Called by validator when a consensus outcome is ready.</summary>
    public void SetValidatorLine(string line, bool ok)
    {
        // Stores the line and picks green for a passing outcome or amber otherwise; it shows up
        // only at the next text rebuild, since BuildLinesFrame reads these fields.
        valLine  = line;
        valColor = ok ? green : Color.FromArgb(255,200,80);
    }

    /// <summary>Replaces the generative lines and their colors.</summary>
    public void SetGenerativeLines(string[] lines, Color[] colors)
    {
        // Null arguments become empty arrays so the loop in BuildLinesFrame can read Length
        // without a check. The arrays themselves are kept by reference, so later changes by the
        // caller appear at the next rebuild.
        genLines  = lines  ?? System.Array.Empty<string>();
        genColors = colors ?? System.Array.Empty<Color>();
    }
    public string GenreName { get => genre; set => genre = value; }
    public float GenreConfidence { get => genreConf; set => genreConf = value; }
    public string BackendLabel { get => backend; set => backend = value; }

    /// <summary>
    /// Returns whatever bitmap is current; DrawLines disposes and replaces it when more height is
    /// needed, so a reference kept across Compose calls can point to a disposed bitmap.
    /// </summary>
    public Bitmap Bitmap => bmp;

    Bitmap bmp;
    Graphics g;
    readonly Font font;
    readonly Color green = Color.FromArgb(80, 255, 80);
    readonly Color red = Color.FromArgb(255, 80, 80);
    readonly Color white = Color.White;

    /// <summary>
    /// Twelve names indexed by the frame's KeyRoot and ChordRoot; a negative root leaves that part
    /// out of the genre line.
    /// </summary>
    static readonly string[] KeyNames = [
        StringTable.StringResource496(), StringTable.StringResource497(), StringTable.StringResource498(), StringTable.StringResource499(), StringTable.StringResource500(), StringTable.StringResource501(), StringTable.StringResource502(), StringTable.StringResource503(), StringTable.StringResource504(), StringTable.StringResource505(), StringTable.StringResource506(), StringTable.StringResource507()
    ];

    public HudComposer()
    {
        // Starts at 1024 pixels high, so most layouts fit without reallocation; DrawLines replaces
        // it only when the computed HUD height exceeds this.
        bmp = new Bitmap(HudWidth, 1024, PixelFormat.Format32bppArgb);
        g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        font = new Font(StringTable.StringResource104(), 11f, FontStyle.Regular);
        // Placeholder height until the first DrawLines call sets the real value.
        contentHeight = 16;
    }

    /// <summary>
    /// Rebuilds the cached text lines every 50ms and redraws the HUD on every call.
    /// </summary>
    public void Compose(StageSimWASAPI.QuadBufferedVisuals.VisualFrame frame, float dt)
    {
        // Rebuild text lines every 50ms
        updateTimer -= dt;
        // The length check forces a rebuild while no lines are cached. At 60 frames per second
        // with dt near 0.016, the timer goes 0.05, 0.034, 0.018, 0.002 and then -0.014, so the
        // text refreshes on every fourth call.
        if (updateTimer <= 0 || lines.Length == 0)
        {
            updateTimer = 0.05f; // 50ms = 20 updates per second
            // Between rebuilds the text shows values from an older frame, while DrawLines still
            // draws the bars from the current one.
            BuildLinesFrame(frame, out lines, out colors);
        }
        // Draw cached text lines + visualizer
        DrawLines(lines, colors, frame);
    }

    /// <summary>
    /// Turns one frame into display lines, adding exactly one colour for each line so both output
    /// arrays keep the same length. Colours mark thresholds, such as latency above 10 or 20 ms or
    /// loudness above -14 or -8 LUFS, in amber and red; blank lines are added as spacers between
    /// groups.
    /// </summary>
    void BuildLinesFrame(StageSimWASAPI.QuadBufferedVisuals.VisualFrame f,
        out string[] l, out Color[] c)
    {
        var tl = new List<string>();
        var tc = new List<Color>();

        // A negative or too large section index shows a fallback name instead of throwing on the
        // array lookup.
        string sectionName = f.Section >= 0 && f.Section < sections.Length ? sections[f.Section] : StringTable.StringResource105();
        bool isSilent = f.IsSilent != 0;
        // BeatDetected is a float flag, so anything above 0.5 counts as a beat; IsSilent is
        // treated as true for any non-zero value.
        bool beat = f.BeatDetected > 0.5f;
        int dominantBand = f.DominantBand;

        // Backend status header
        tl.Add($"{BackendLabel}{StringTable.StringResource46()}{(isSilent ? StringTable.StringResource108() : StringTable.StringResource107())}"); tc.Add(isSilent ? red : green);

        // Current mode
        tl.Add($"{StringTable.StringResource440()}{CurrentModeIndex + 1}{StringTable.StringResource359()}{TotalModes}{StringTable.StringResource441()}{CurrentModeName}"); tc.Add(Color.FromArgb(120, 200, 255));

        // Genre line with genre confidence and key estimate
        Color genreColor = GenreConfidence > 0.5f ? green : (GenreConfidence > 0.2f ? Color.FromArgb(255, 200, 80) : Color.FromArgb(120, 120, 120));
        // Key text is built only when KeyRoot is zero or more; the minor suffix is added when
        // KeyIsMinor is non-zero.
        string keyStr = f.KeyRoot >= 0 ? $"{StringTable.StringResource442()}{KeyNames[f.KeyRoot]}{(f.KeyIsMinor != 0 ? StringTable.StringResource443() : StringTable.StringResource94())}{StringTable.StringResource444()}{f.KeyConfidence.ToString(StringTable.StringResource6())}{StringTable.StringResource12()}" : StringTable.StringResource94();
        // Yields null when there is no chord root, and a null in string interpolation adds nothing
        // to the genre line.
        string chordStr = f.ChordRoot >= 0 ? $"{StringTable.StringResource445()}{KeyNames[f.ChordRoot]}{(f.ChordIsMinor != 0 ? StringTable.StringResource443() : StringTable.StringResource94())}{StringTable.StringResource444()}{f.ChordConfidence.ToString(StringTable.StringResource6())}{StringTable.StringResource12()}" : null;
        // Only positive per-stream values are listed, so for inputs 110, 0, 220 and 0 the list
        // holds two formatted entries; if none are positive, fractalInfo falls back to a resource
        // string.
        var streamAmps = new[]{f.Stream0F0, f.Stream1F0, f.Stream2F0, f.Stream3F0}
            .Where(v => v > 0f).Select(v => $"{v.ToString(StringTable.StringResource451())}{StringTable.StringResource101()}");
        string fractalInfo = streamAmps.Any() ? StringTable.StringResource446() + string.Join(' ', streamAmps) : StringTable.StringResource94();
        tl.Add($"{StringTable.StringResource447()}{GenreName}{StringTable.StringResource448()}{GenreConfidence.ToString(StringTable.StringResource6())}{StringTable.StringResource12()}{keyStr}{chordStr}{fractalInfo}"); tc.Add(genreColor);

        // VSync + render info
        tl.Add($"{StringTable.StringResource449()}{(VSyncEnabled ? StringTable.StringResource107() : StringTable.StringResource108())}{StringTable.StringResource450()}{FPS.ToString(StringTable.StringResource451())}{StringTable.StringResource452()}{(VRMode ? StringTable.StringResource107() : StringTable.StringResource108())}{StringTable.StringResource453()}"); tc.Add(VSyncEnabled ? Color.FromArgb(120,120,120) : Color.FromArgb(255,200,80));

        // Separator
        tl.Add(StringTable.StringResource109()); tc.Add(green);

        // Audio data
        tl.Add(StringTable.StringResource94()); tc.Add(white);
        // Every numeric field is formatted with a format string taken from StringTable, so the
        // shown precision is set there rather than here.
        tl.Add($"{StringTable.StringResource110()}{f.BeatIntensity.ToString(StringTable.StringResource111())}{StringTable.StringResource112()}{f.Transient.ToString(StringTable.StringResource111())}{StringTable.StringResource113()}{f.Envelope.ToString(StringTable.StringResource111())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource114()}{f.Band0.ToString(StringTable.StringResource111())}{StringTable.StringResource115()}{f.Band1.ToString(StringTable.StringResource111())}{StringTable.StringResource116()}{f.Band2.ToString(StringTable.StringResource111())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource117()}{f.Band3.ToString(StringTable.StringResource111())}{StringTable.StringResource118()}{f.Band4.ToString(StringTable.StringResource111())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource119()}{f.Band5.ToString(StringTable.StringResource111())}{StringTable.StringResource120()}{f.Band6.ToString(StringTable.StringResource111())}{StringTable.StringResource121()}{f.Band7.ToString(StringTable.StringResource111())}"); tc.Add(white);
        // The dominant band is printed as the raw integer from the frame.
        tl.Add($"{StringTable.StringResource122()}{f.Overall.ToString(StringTable.StringResource111())}{StringTable.StringResource123()}{(isSilent ? StringTable.StringResource125() : StringTable.StringResource124())}{StringTable.StringResource126()}{dominantBand}{StringTable.StringResource127()}{(beat ? StringTable.StringResource125() : StringTable.StringResource124())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource128()}{f.BPM.ToString(StringTable.StringResource129())}{StringTable.StringResource130()}{f.TempoConfidence.ToString(StringTable.StringResource6())}{StringTable.StringResource131()}{f.KickConfidence.ToString(StringTable.StringResource6())}"); tc.Add(white);

        // Stereo spatial fields
        tl.Add($"{StringTable.StringResource132()}{f.LeftEnergy.ToString(StringTable.StringResource133())}{StringTable.StringResource134()}{f.RightEnergy.ToString(StringTable.StringResource133())}"); tc.Add(Color.FromArgb(120,200,255));
        tl.Add($"{StringTable.StringResource135()}{f.StereoBalance.ToString(StringTable.StringResource6())}{StringTable.StringResource136()}{f.StereoWidth.ToString(StringTable.StringResource6())}{StringTable.StringResource137()}{f.PhaseCorrelation.ToString(StringTable.StringResource6())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource138()}{f.BeatAnticipation.ToString(StringTable.StringResource6())}{StringTable.StringResource139()}{f.SpectralClarity.ToString(StringTable.StringResource6())}{StringTable.StringResource140()}{f.MotionPersistence.ToString(StringTable.StringResource6())}"); tc.Add(Color.FromArgb(120,200,255));

        // Section & effect plan
        tl.Add(StringTable.StringResource94()); tc.Add(Color.FromArgb(120,120,120));
        // The phrase beat is printed as is, next to the resolved section name from above.
        tl.Add($"{StringTable.StringResource141()}{sectionName}{StringTable.StringResource142()}{f.PhraseBeat}{StringTable.StringResource143()}{f.EffectIntensity.ToString(StringTable.StringResource6())}"); tc.Add(Color.FromArgb(255,200,80));
        tl.Add($"{StringTable.StringResource144()}{f.MovementIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource145()}{f.BaseHue.ToString(StringTable.StringResource111())}{StringTable.StringResource146()}{f.ColorPulse.ToString(StringTable.StringResource6())}"); tc.Add(Color.FromArgb(120,200,255));
        // Color.FromArgb throws for components outside 0..255, so ColorR/G/B are clamped to 0..1
        // for this line colour.
        tl.Add($"{StringTable.StringResource147()}{f.ColorR.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.ColorG.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.ColorB.ToString(StringTable.StringResource6())}{StringTable.StringResource149()}{f.Color2R.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.Color2G.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.Color2B.ToString(StringTable.StringResource6())}{StringTable.StringResource12()}"); tc.Add(Color.FromArgb((int)(Math.Clamp(f.ColorR, 0f, 1f)*255), (int)(Math.Clamp(f.ColorG, 0f, 1f)*255), (int)(Math.Clamp(f.ColorB, 0f, 1f)*255)));
        tl.Add($"{StringTable.StringResource150()}{f.Brightness.ToString(StringTable.StringResource6())}{StringTable.StringResource151()}{f.BeamIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource152()}{f.BloomIntensity.ToString(StringTable.StringResource6())}"); tc.Add(white);
        tl.Add($"{StringTable.StringResource153()}{f.DynamicLightIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource154()}{f.AmbientLightIntensity.ToString(StringTable.StringResource6())}"); tc.Add(white);

        // Burst effects
        var bursts = new List<string>();
        // A burst entry is listed only while its trigger is above 0.5; a type outside 0 to 3 shows
        // a fallback name.
        if (f.TriggerEffectBurst > 0.5f)
        {
            string[] burstNames = { StringTable.StringResource155(), StringTable.StringResource156(), StringTable.StringResource157(), StringTable.StringResource158() };
            string burst = f.EffectBurstType >= 0 && f.EffectBurstType < 4 ? burstNames[f.EffectBurstType] : StringTable.StringResource105();
            bursts.Add($"{StringTable.StringResource159()}{burst}{StringTable.StringResource160()}{f.EffectBurstIntensity.ToString(StringTable.StringResource129())}{StringTable.StringResource12()}");
        }
        // Orange marks an active burst; with no bursts the line still appears, in grey, with a
        // fallback text.
        tl.Add($"{StringTable.StringResource161()}{(bursts.Count > 0 ? string.Join(StringTable.StringResource62(), bursts) : StringTable.StringResource11())}"); tc.Add(bursts.Count > 0 ? Color.FromArgb(255,140,60) : Color.FromArgb(120,120,120));
        tl.Add($"{StringTable.StringResource162()}{f.DynamicLightsActive}{StringTable.StringResource163()}{f.BeamsActive}{StringTable.StringResource164()}{f.AmbientActive}{StringTable.StringResource165()}{f.BloomActive}"); tc.Add(Color.FromArgb(120,120,120));

        // Pipeline latency
        tl.Add($"{StringTable.StringResource166()}{f.LatBufferDwellMs.ToString(StringTable.StringResource111())}{StringTable.StringResource167()}{f.LatDeinterleaveMs.ToString(StringTable.StringResource111())}{StringTable.StringResource168()}{f.LatFFTComputeMs.ToString(StringTable.StringResource111())}{StringTable.StringResource169()}{f.LatTripleDwellMs.ToString(StringTable.StringResource111())}"); tc.Add(Color.FromArgb(120,120,120));
        tl.Add($"{StringTable.StringResource170()}{f.LatBrainProcessMs.ToString(StringTable.StringResource111())}{StringTable.StringResource171()}{f.LatBrainUpdateMs.ToString(StringTable.StringResource111())}{StringTable.StringResource172()}{f.LatFrameBuildMs.ToString(StringTable.StringResource111())}{StringTable.StringResource173()}{f.LatRenderMs.ToString(StringTable.StringResource111())}"); tc.Add(Color.FromArgb(120,120,120));
        // Total pipeline latency picks the colour: 8 ms is green, 15 ms is amber and 25 ms is red.
        tl.Add($"{StringTable.StringResource174()}{f.LatTotalPipelineMs.ToString(StringTable.StringResource111())}{StringTable.StringResource175()}"); tc.Add(f.LatTotalPipelineMs > 20 ? red : f.LatTotalPipelineMs > 10 ? Color.FromArgb(255,200,80) : green);
        tl.Add(StringTable.StringResource94()); tc.Add(Color.FromArgb(120,120,120));
        tl.Add(StringTable.StringResource454()); tc.Add(Color.FromArgb(120,200,255));

        // DSP feature bank: LUFS loudness
        tl.Add($"{StringTable.StringResource455()}{f.MomentaryLUFS.ToString(StringTable.StringResource129())}{StringTable.StringResource456()}{f.ShortTermLUFS.ToString(StringTable.StringResource129())}{StringTable.StringResource457()}{f.IntegratedLUFS.ToString(StringTable.StringResource129())}"); tc.Add(f.IntegratedLUFS > -8 ? red : f.IntegratedLUFS > -14 ? Color.FromArgb(255,200,80) : green);

        // DSP feature bank: THD + phase
        tl.Add($"{StringTable.StringResource458()}{f.THDPercentage.ToString(StringTable.StringResource6())}{StringTable.StringResource459()}{f.PhaseCorrelationDSP.ToString(StringTable.StringResource6())}"); tc.Add(f.THDPercentage > 5 ? red : f.THDPercentage > 1 ? Color.FromArgb(255,200,80) : white);

        // DSP feature bank: peak + RMS
        tl.Add($"{StringTable.StringResource460()}{f.PeakDbL.ToString(StringTable.StringResource129())}{StringTable.StringResource461()}{f.PeakDbR.ToString(StringTable.StringResource129())}{StringTable.StringResource462()}{f.RmsDbL.ToString(StringTable.StringResource129())}{StringTable.StringResource461()}{f.RmsDbR.ToString(StringTable.StringResource129())}{StringTable.StringResource463()}"); tc.Add(white);

        // DSP feature bank: crest + state
        tl.Add($"{StringTable.StringResource464()}{f.CrestFactorDbL.ToString(StringTable.StringResource129())}{StringTable.StringResource461()}{f.CrestFactorDbR.ToString(StringTable.StringResource129())}{StringTable.StringResource465()}{(f.CrestFactorDbL < 6 ? StringTable.StringResource466() : StringTable.StringResource94())}"); tc.Add(f.CrestFactorDbL < 6 ? red : f.CrestFactorDbL < 10 ? Color.FromArgb(255,200,80) : green);

        // DSP spectral frame: 8 bands
        tl.Add($"{StringTable.StringResource467()}{f.DspBand0.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand1.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand2.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand3.ToString(StringTable.StringResource111())}"); tc.Add(Color.FromArgb(120,120,120));
        // Second half of the DSP bands; the same eight values are drawn as the lower bar row by
        // DrawBandFrames.
        tl.Add($"{StringTable.StringResource468()}{f.DspBand4.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand5.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand6.ToString(StringTable.StringResource111())}{StringTable.StringResource62()}{f.DspBand7.ToString(StringTable.StringResource111())}"); tc.Add(Color.FromArgb(120,120,120));

        // Validation section
        tl.Add(StringTable.StringResource94()); tc.Add(Color.FromArgb(120,120,120));
        // Lines added after this header vary in count: the validator line appears once
        // SetValidatorLine has been called, followed by any generative lines.
        tl.Add(StringTable.StringResource469()); tc.Add(Color.FromArgb(120,120,120));

        // Validator consensus outcome
        if (valLine != null) { tl.Add(valLine); tc.Add(valColor); }

        // Generative lines; a line without a colour of its own is white
        for (int i = 0; i < genLines.Length; i++) { tl.Add(genLines[i]); tc.Add(i < genColors.Length ? genColors[i] : white); }

        // Both outputs replace the cached arrays in Compose through the out parameters.
        l = tl.ToArray();
        c = tc.ToArray();
    }

    /// <summary>
    /// Sizes the bitmap, clears it and draws the text block, then the band rows, then the percept
    /// panel, stacking each section below the previous one.
    /// </summary>
    void DrawLines(string[] l, Color[] c, StageSimWASAPI.QuadBufferedVisuals.VisualFrame frame)
    {
        int textHeight = l.Length * LineHeight + Margin * 2;
        // The band area is a fixed 88 pixels and the percept panel 78. For example, 40 lines give
        // 40 * 18 + 16 = 736 pixels of text, 824 in all, or 902 with a percept panel.
        int hudHeight = textHeight + 88 + (Percept != null ? 78 : 0); // text + band frames + percept panel
        // Only growth is handled; a shorter HUD keeps the larger bitmap and just draws less of it.
        if (hudHeight > bmp.Height)
        {
            // Reallocate bitmap at the required height
            bmp.Dispose();
            // The graphics context is tied to the old bitmap, so it is replaced along with it and
            // the rendering hints are set again to match the constructor.
            g.Dispose();
            bmp = new Bitmap(HudWidth, hudHeight, PixelFormat.Format32bppArgb);
            g = Graphics.FromImage(bmp);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }

        contentHeight = hudHeight;
        // Clearing to alpha 140 black fills the whole bitmap with a translucent background behind
        // the text; it also erases everything drawn by the previous call.
        g.Clear(Color.FromArgb(140, 0, 0, 0));

        int y = Margin;
        for (int i = 0; i < l.Length; i++)
        {
            // An empty or null line draws nothing but still advances y, which keeps the spacer
            // lines from BuildLinesFrame.
            if (string.IsNullOrEmpty(l[i])) { y += LineHeight; continue; }
            // A brush is created for each drawn line because each line can have its own colour;
            // the using declaration disposes it when the loop iteration ends.
            using var brush = new SolidBrush(c[i]);
            g.DrawString(l[i], font, brush, Margin, y);
            y += LineHeight;
        }

        // The bands start directly below the text block, using the same textHeight that sized the
        // bitmap.
        DrawBandFrames(frame, textHeight, 88);
        if (Percept != null)
            DrawPerceptPanel(Percept, frame, textHeight + 88, 78);
    }

    /// <summary>
    /// Draws 24 columns from the percept vector: a filled bar from indices 96 to 119, a line
    /// through indices 120 to 143, and a tick below the baseline from indices 144 to 167. The
    /// vector therefore has to hold at least 168 values.
    /// </summary>
    void DrawPerceptPanel(float[] p, StageSimWASAPI.QuadBufferedVisuals.VisualFrame fv, int yOff, int panelH)
    {
        const int LogLeft  = 34;
        const int BarRight = HudWidth - 16;
        const int DLeft    = Margin + LogLeft;
        // Integer division gives (464 - 34) / 24 = 17 pixels per column, so bars are 14 pixels
        // wide and the last one starts at 42 + 23 * 17 + 1 = 434.
        const int Step     = (BarRight - LogLeft) / 24;
        int barW = Math.Max(2, Step - 3);
        int barH = panelH - 20;
        // With the panel height of 78 passed by DrawLines, barH is 58 and the baseline sits 58
        // pixels below the panel top, which leaves 20 pixels under it for the ticks.
        int midY = yOff + barH;

        // Each channel is clamped to 40..255, so a zero frame colour still draws a visible bar and
        // values above 1 stay valid for Color.FromArgb: 0 becomes 40 and 1.2 becomes 255.
        Color cMain = Color.FromArgb(200,
            (int)Math.Clamp(fv.ColorR * 255f, 40, 255),
            (int)Math.Clamp(fv.ColorG * 255f, 40, 255),
            (int)Math.Clamp(fv.ColorB * 255f, 40, 255));
        Color cPred = Color.FromArgb(255, 140, 60);

        using var main = new SolidBrush(cMain);
        using var pred = new Pen(cPred, 1.5f);
        using var lbl  = new SolidBrush(Color.FromArgb(120, 200, 255));
        using var dim  = new SolidBrush(Color.FromArgb(50,50,50));
        using var lblFont = new Font(StringTable.StringResource104(), 7.5f);
        using var gridPen = new Pen(Color.FromArgb(70,255,255,255), 1f);

        g.DrawString(StringTable.StringResource470(), lblFont, lbl, Margin, yOff + (barH - 10) / 2);

        // Baseline
        g.DrawLine(gridPen, DLeft, midY, HudWidth - Margin, midY);

        // Band bars + second-band line
        var ePts = new PointF[24];
        for (int i = 0; i < 24; i++)
        {
            int x = DLeft + i * Step + 1;
            // Values are halved before clamping, so 1.0 fills half of the 55-pixel track and 2.0
            // or more fills it all; the bar is at least one pixel tall.
            float eH = Math.Clamp(p[96 + i] / 2f, 0f, 1f);
            int eBH = Math.Max(1, (int)(eH * (barH - 3)));
            // The dim full-height rectangle is drawn first as the empty track, and the coloured
            // bar is painted over it.
            g.FillRectangle(dim, x, midY - (barH - 3), barW, barH - 3);
            g.FillRectangle(main, x, midY - eBH, barW, eBH);
            // The second series is scaled the same way but is only collected into points here;
            // they are joined into one line after the loop.
            float delta = Math.Clamp(p[120 + i] / 2f, 0f, 1f);
            ePts[i] = new PointF(x + barW / 2f, midY - delta * (barH - 3));
            // Intent tick
            float intent = Math.Clamp(p[144 + i], 0f, 1f);
            // Intent values of 0.02 or less draw no tick. Above that, alpha rises from 50 to 250
            // with intent, so 0.5 gives 150.
            if (intent > 0.02f)
            {
                // The tick spans from 3 to 13 pixels below the baseline, inside the 20-pixel gap
                // under the bars.
                using var it = new SolidBrush(Color.FromArgb((int)(50 + 200*intent), cPred));
                g.FillRectangle(it, x, midY + 3, barW, 10);
            }
        }
        // The line is drawn after all bars so it stays on top of them.
        g.DrawLines(pred, ePts);
        g.DrawString(StringTable.StringResource471(), lblFont, lbl, HudWidth - 38, yOff);
    }

    /// <summary>
    /// Splits the 88-pixel area into an upper row for the eight EQ bands, a lower row for the eight
    /// DSP bands, and a label strip under both.
    /// </summary>
    void DrawBandFrames(StageSimWASAPI.QuadBufferedVisuals.VisualFrame fv, int yOff, int panelH)
    {
        float[] EQ = { fv.Band0, fv.Band1, fv.Band2, fv.Band3, fv.Band4, fv.Band5, fv.Band6, fv.Band7 };
        float[] DSP = { fv.DspBand0, fv.DspBand1, fv.DspBand2, fv.DspBand3, fv.DspBand4, fv.DspBand5, fv.DspBand6, fv.DspBand7 };
        string[] bandLabels = [
            StringTable.StringResource472(), StringTable.StringResource473(), StringTable.StringResource474(), StringTable.StringResource475(), StringTable.StringResource476(), StringTable.StringResource477(), StringTable.StringResource478(), StringTable.StringResource479()
        ];

        const int LogLeft = 34;
        // (88 - 16) / 2 gives 36 pixels per row; the DSP row starts 40 pixels down and the labels
        // 78 pixels down, inside the 88.
        int halfH = (panelH - 16) / 2;
        // (480 - 16 - 34) / 8 = 53 pixels per band slot, of which 45 are bar and the rest a gap.
        int gridW = (HudWidth - 16 - LogLeft) / 8;
        int barW = gridW - 8;

        // The two rows are tinted with the frame's first and second colours, clamped the same way
        // as in the percept panel.
        Color c = Color.FromArgb(170,
            (int)Math.Clamp(fv.ColorR * 255f, 40, 255),
            (int)Math.Clamp(fv.ColorG * 255f, 40, 255),
            (int)Math.Clamp(fv.ColorB * 255f, 40, 255));
        Color c2 = Color.FromArgb(170,
            (int)Math.Clamp(fv.Color2R * 255f, 40, 255),
            (int)Math.Clamp(fv.Color2G * 255f, 40, 255),
            (int)Math.Clamp(fv.Color2B * 255f, 40, 255));
        using var brMain = new SolidBrush(c);
        using var brSec  = new SolidBrush(c2);
        using var lblBr  = new SolidBrush(Color.FromArgb(150,150,150));
        using var lblCool = new SolidBrush(Color.FromArgb(120,200,255));
        using var bkgBr  = new SolidBrush(Color.FromArgb(50,50,50));
        using var lblFont = new Font(StringTable.StringResource104(), 7.5f);
        using var gridPen = new Pen(Color.FromArgb(70,255,255,255), 1f);

        // Top frame: 8-band EQ (raw audio FFT bands)
        DrawCompactFrame(EQ, brMain, StringTable.StringResource480(), yOff, halfH, barW, gridW, LogLeft, bkgBr, lblCool, gridPen);

        // Bottom frame: 8-band DSP features (dB scale)
        int dspY = yOff + halfH + 4;
        // The dsp flag makes these values use the decibel mapping in DrawCompactFrame, while the
        // EQ row above uses its values as linear fractions.
        DrawCompactFrame(DSP, brSec, StringTable.StringResource383(), dspY, halfH, barW, gridW, LogLeft, bkgBr, lblCool, gridPen, dsp: true);

        // Separator band with labels
        int sepY = dspY + halfH + 2;
        // Labels are aligned to the slot origins shared by both rows, so each label sits under its
        // band in the upper and lower rows.
        for (int b = 0; b < 8; b++)
            g.DrawString(bandLabels[b], lblFont, lblBr, Margin + LogLeft + b * gridW, sepY);

    }

    /// <summary>Draw a row of labeled bars on a baseline grid; DSP values use a dB scale.</summary>
    void DrawCompactFrame(float[] vals, Brush fill, string label, int yOff, int halfH,
        int barW, int gridW, int leftOff, Brush bkg, Brush lbl, Pen gridPen, bool dsp = false)
    {
        // The baseline lies at the bottom of the row, so bars grow upward from it into the row's
        // height.
        int midY = yOff + halfH;
        using var font = new Font(StringTable.StringResource104(), 7.5f);
        g.DrawString(label, font, lbl, Margin, yOff + (halfH - 10) / 2);
        g.DrawLine(gridPen, Margin + leftOff, midY, HudWidth - Margin, midY);
        for (int b = 0; b < vals.Length; b++)
        {
            // DSP values map -60 dB to 0 and 0 dB to 1: 0.1 gives (-20 + 60) / 60, about 0.67.
            // Values at or below 1e-6 are raised to that floor before the logarithm, which keeps
            // it finite; the clamp then gives 0. Linear values are clamped to 0..1.
            float h = dsp
                ? Math.Clamp((20f * MathF.Log10(Math.Max(vals[b], 1e-6f)) + 60f) / 60f, 0f, 1f)
                : Math.Clamp(vals[b], 0f, 1f);
            // With 36-pixel rows the track is 33 pixels, so 0.67 draws a 22-pixel bar; a zero
            // value still draws one pixel.
            int bh = Math.Max(1, (int)(h * (halfH - 3)));
            // The 4-pixel inset puts the 45-pixel bar inside the 53-pixel slot.
            int x = Margin + leftOff + b * gridW + 4;
            g.FillRectangle(bkg, x, midY - (halfH - 3), barW, halfH - 3);
            g.FillRectangle(fill, x, midY - bh, barW, bh);
        }
    }

    /// <summary>Map float genre value to human-readable name.</summary>
    public static string GenreNameFromEnum(float genre)
    {
        // The cast truncates toward zero, so 3.7 selects entry 3 and -0.5 selects entry 0.
        int index = (int)genre;
        string[] names = [StringTable.StringResource95(), StringTable.StringResource481(), StringTable.StringResource482(), StringTable.StringResource483(), StringTable.StringResource484(), StringTable.StringResource485(), StringTable.StringResource486(), StringTable.StringResource487(), StringTable.StringResource488(), StringTable.StringResource489(), StringTable.StringResource490(), StringTable.StringResource491(), StringTable.StringResource492(), StringTable.StringResource493(), StringTable.StringResource494(), StringTable.StringResource495()];
        // Indexes below 0 or at 16 and above return the same name as entry 0.
        return (index >= 0 && index < names.Length) ? names[index] : StringTable.StringResource95();
    }

    public void Dispose()
    {
        // Releases the font, the graphics context and the current bitmap, which is the reallocated
        // one if DrawLines has replaced the original.
        font?.Dispose(); g?.Dispose(); bmp?.Dispose();
    }
}
