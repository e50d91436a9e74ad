using App.Text;
using StageSimWASAPI;
using Xunit;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace DXRenderer.Tests;

/// <summary>
/// LightingBrain on music played through the analyzer as the audio bridge feeds it (a 2048-sample
/// spectrum every 960-sample hop), then the director, the smoother and the rules under them.
/// </summary>
public class BrainTests
{
    public BrainTests() => App.Startup.Initialize();

    private const int Rate = 48000, Hop = 960;

    /// <summary>Plays a signal through the analyzer and the brain, one Update per hop.</summary>
    private sealed class Music
    {
        public readonly AudioAnalyzer Analyzer = new();
        public readonly LightingBrain Brain = new();
        private readonly float[] history = new float[2048], spectrum = new float[2048], bins = new float[1024], hop = new float[Hop];
        private readonly Random noise = new(7);
        private long n;

        public void Play(float seconds, Func<double, Random, float> signal, Action<LightingBrain> afterHop = null)
        {
            for (int h = 0; h < seconds * Rate / Hop; h++)
            {
                for (int i = 0; i < Hop; i++) hop[i] = signal(n++ / (double)Rate, noise);
                Array.Copy(history, Hop, history, 0, history.Length - Hop);
                Array.Copy(hop, 0, history, history.Length - Hop, Hop);
                FFTProvider.ComputeMagnitudeSpectrum(history, spectrum, spectrum.Length);
                Array.Copy(spectrum, bins, bins.Length);
                Analyzer.Process(bins, hop, n / (float)Rate);
                Brain.Update(Analyzer, Hop / (float)Rate);
                afterHop?.Invoke(Brain);
            }
        }
    }

    // Four-on-the-floor at 128 BPM: a 55 Hz kick, a 110 Hz bass and off-beat noise hats.
    private static Func<double, Random, float> Club(float level) => (t, r) =>
    {
        double beat = 60.0 / 128, tb = t % beat, off = (t + beat / 2) % beat;
        return level * (float)(0.9 * Math.Sin(2 * Math.PI * 55 * tb) * Math.Exp(-tb * 12) + 0.25 * Math.Sin(2 * Math.PI * 110 * t)
            + 0.3 * (r.NextDouble() * 2 - 1) * Math.Exp(-off * 60));
    };

    // A soft, steady chord with no onsets.
    private static Func<double, Random, float> Pad(float level) => (t, r) =>
        level * (float)(Math.Sin(2 * Math.PI * 440 * t) + Math.Sin(2 * Math.PI * 554.4 * t) + 0.8 * Math.Sin(2 * Math.PI * 659.3 * t) + 0.5 * Math.Sin(2 * Math.PI * 1760 * t)) / 3.3f;

    private static Func<double, Random, float> Silence => (t, r) => 0f;

    [Fact]
    public void GenreFollowsTheMusicItIsGiven()
    {
        var music = new Music();
        music.Play(20f, Club(0.8f));
        var club = music.Brain.CurrentGenre;
        Assert.Contains(club, new[] { LightingBrain.Genre.House, LightingBrain.Genre.Techno, LightingBrain.Genre.Trance });
        Assert.True(music.Brain.GenreConfidence > 0.3f, music.Brain.GenreConfidence.ToString());
        Assert.Equal(HudComposer.GenreNameFromEnum((float)club), music.Brain.GetGenreName());

        music.Play(25f, Pad(0.3f));
        Assert.Equal(LightingBrain.Genre.Ambient, music.Brain.CurrentGenre);
    }

    [Fact]
    public void SectionFollowsTheSongThroughBuildDropBreakAndSilence()
    {
        var music = new Music();
        var seen = new List<int>();
        Action<LightingBrain> note = b => { if (seen.Count == 0 || seen[seen.Count - 1] != b.CurrentSection) seen.Add(b.CurrentSection); };
        music.Play(8f, Pad(0.05f), note);
        music.Play(10f, (t, r) => Club((float)(0.1 + 0.4 * Math.Min(1, (t - 8) / 10)))(t, r), note);
        music.Play(10f, Club(1f), note);
        music.Play(10f, Pad(0.05f), note);
        music.Play(3f, Silence, note);
        music.Play(2f, Pad(0.05f), note);

        Assert.Equal(new[] { 0, 1, 2, 3, 10, 0 }, seen);
        Assert.Equal(StringTable.StringResource95(), music.Brain.GetSectionName());
    }

    [Fact]
    public void VisionFeedbackOfADeadPictureResetsTheGpuOnceAndAFarOffOneAsksForAnotherMode()
    {
        var music = new Music();
        music.Play(5f, Club(0.8f));
        int resets = 0, changes = 0;
        music.Play(30f, Club(0.8f), b => { b.UpdateVisionFeedback(0f, 0.5f, 0.5f, 0f); resets += b.ShouldResetGPU ? 1 : 0; changes += b.ShouldChangeMode ? 1 : 0; });
        Assert.Equal(1, resets);
        Assert.True(changes >= 3, changes.ToString());

        // Without the vision model's reports the brain never asks for a reset.
        music.Play(70f, Club(0.8f), b => resets += b.ShouldResetGPU ? 1 : 0);
        Assert.Equal(1, resets);
    }

    private static VisualFrame Frame(float overall = 0.8f, float beat = 0.9f, float kick = 0.7f, float brightness = 0.3f) => new VisualFrame
    {
        Overall = overall, BeatIntensity = beat, KickLevel = kick, BPM = 128f, Transient = 0.4f, Section = 2, SectionConfidence = 0.8f,
        SpectralClarity = 0.5f, MotionPersistence = 0.6f, Brightness = brightness, MovementIntensity = 0.4f, BaseHue = 0.7f, BeamsActive = 4,
    };

    private static bool Neutral(RenderGraph g) => g.Intensity == 1f && g.Speed == 1f && g.Zoom == 1f && g.Pulse == 0f && g.Accent == 0f && g.ColorShift == 0f && g.Feedback == 0f;

    // Two nodes: the first moves on at once (its only check is the Always entry), the second holds.
    private static VisualBehaviorGraph TwoNodes() => new(new Dictionary<string, VisualGraphNode>
    {
        [StringTable.DefaultNodeName()] = new() { Name = "calm", Checks = { [StringTable.AlwaysCondition()] = "beams" }, Actions = { new FullscreenPassNode() } },
        ["beams"] = new() { Name = "beams", Checks = { ["overall > 0.5"] = StringTable.DefaultNodeName(), [StringTable.AlwaysCondition()] = "beams" },
            Actions = { new FullscreenPassNode(), new BeamPassNode { BlendWeight = 0.8f }, new ParticlePassNode { BlendWeight = 1f, VortexStrength = 3f } } },
    });

    [Fact]
    public void EachDirectorModeDoesWhatItNamesAndDCyclesThem()
    {
        var auto = new VisualDirectorBot();
        RenderGraph composed = null;
        for (int i = 0; i < 300; i++) composed = auto.Compose(Frame(), 1 / 60f);
        Assert.False(Neutral(composed));
        Assert.True(composed.Pulse > 0f && composed.Accent > 0f, "the beat and kick reach the graph");
        // The picture (brightness 0.3) is darker than the music (0.8), so the profile raised the intensity.
        Assert.True(auto.AdaptiveProfiles.GetCurrentParams().Intensity > 1.1f);

        var observe = new VisualDirectorBot { Mode = VisualDirectorBot.DirectorMode.Observe, Graph = TwoNodes() };
        for (int i = 0; i < 300; i++) Assert.True(Neutral(observe.Compose(Frame(), 1 / 60f)));
        Assert.Equal("beams", observe.CurrentGraphNode);
        Assert.Equal(1f, observe.AdaptiveProfiles.GetCurrentParams().Intensity);

        var off = new VisualDirectorBot { Mode = VisualDirectorBot.DirectorMode.Off, Graph = TwoNodes() };
        Assert.True(Neutral(off.Compose(Frame(), 1 / 60f)));
        Assert.Equal(StringTable.DefaultNodeName(), off.CurrentGraphNode);

        // The D key's cycle (Program's key handler).
        var labels = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            auto.Mode = auto.Mode switch
            {
                VisualDirectorBot.DirectorMode.Observe => VisualDirectorBot.DirectorMode.Off,
                VisualDirectorBot.DirectorMode.Auto => VisualDirectorBot.DirectorMode.Observe,
                _ => VisualDirectorBot.DirectorMode.Auto
            };
            labels.Add(auto.ModeLabel);
        }
        Assert.Equal(new[] { "Observe", "Off", "Auto" }, labels);
    }

    [Fact]
    public void ComposeMovesTheGraphToTheNodeWhoseConditionHoldsAndTakesItsPasses()
    {
        var director = new VisualDirectorBot { Mood = VisualDirectorBot.MoodPreset.Chill };
        var before = director.Compose(Frame(), 1 / 60f);   // the default graph: one node, one beam pass
        director.Graph = TwoNodes();
        var after = director.Compose(Frame(), 1 / 60f);

        Assert.Equal("beams", director.CurrentGraphNode);
        Assert.True(after.Accent > before.Accent * 2f, $"{before.Accent} {after.Accent}");
        Assert.True(after.Speed > before.Speed && after.Zoom > 1f, "the particle pass's vortex speeds up and zooms");
    }

    [Fact]
    public void SmootherTurnsAFrameAndAGraphIntoTheShadersAudioValues()
    {
        var smoother = new VisualSmoother();
        var graph = new RenderGraph { Intensity = 2f, Speed = 0.5f, ColorShift = 0.5f, Accent = 0.4f, Pulse = 0.5f, Feedback = 0.4f };
        var ubo = smoother.Smooth(graph, Frame(beat: 0f));

        Assert.Equal((0.05f + 0.3f * 0.65f) * 2f, ubo.VisualModifiers.X, 4);
        Assert.Equal(0.2f, ubo.VisualModifiers.Y, 4);        // beams 0 + accent / 2
        Assert.Equal(0.3f, ubo.VisualModifiers.Z, 4);        // bloom 0 + pulse * 0.6
        Assert.Equal(0.2f, ubo.MoveSpeed, 4);                // movement 0.4 at half speed
        Assert.Equal(0.2f, ubo.ColorPrimary.W, 4);           // hue 0.7 shifted by 0.5, wrapped
        Assert.Equal(1f, ubo.SystemState.W, 4);              // feedback and section 2, clamped
        Assert.Equal(128f, ubo.BPM);

        // Later frames move toward the new values instead of jumping.
        ubo = smoother.Smooth(new RenderGraph(), Frame(beat: 1f));
        Assert.InRange(ubo.Beat, 0.001f, 0.5f);
        Assert.InRange(ubo.VisualModifiers.X, (0.05f + 0.3f * 0.65f) * 1.01f, (0.05f + 0.3f * 0.65f) * 2f);
    }

    [Fact]
    public void ConditionsHoldOnlyInTheirThreeTokenFormAndTheGraphWaitsOutItsCooldown()
    {
        var state = new VisualEvalState { Overall = 0.9f };
        Assert.False(VisualConditionEvaluator.Eval("overall >", state));
        Assert.False(VisualConditionEvaluator.Eval("overall > 0.5 1", state));
        Assert.False(VisualConditionEvaluator.Eval("overall > high", state));
        // The operator names come from the string table, which is blank: no written condition holds.
        Assert.False(VisualConditionEvaluator.Eval("overall   >   0.5", state));

        var graph = new VisualBehaviorGraph(new Dictionary<string, VisualGraphNode>
        {
            [StringTable.DefaultNodeName()] = new() { Checks = { ["overall > 0.5"] = "x", [StringTable.AlwaysCondition()] = "a" } },
            ["a"] = new() { Checks = { [StringTable.AlwaysCondition()] = "b" } },
            ["b"] = new() { Checks = { [StringTable.AlwaysCondition()] = "b" } },
        });
        graph.Tick(state, VisualDirectorBot.MoodPreset.Energetic);
        Assert.Equal("a", graph.CurrentNodeName);
        graph.Tick(state, VisualDirectorBot.MoodPreset.Energetic);
        Assert.Equal("a", graph.CurrentNodeName);            // 2 s must pass between moves
    }

    [Fact]
    public void ProfilesClampSuggestionsToTheModesBoundsAndGuardsRefuseWashedOutOnes()
    {
        var profiles = new AdaptiveProfileManager();
        profiles.SetContext(StringTable.StringResource71(), string.Empty, 2, 0f);
        var wild = new AdaptiveShaderProfile.ContextParams { Intensity = 9f };
        profiles.ApplyAISuggestion(wild, 0.5f);
        Assert.Equal(2.5f, profiles.GetCurrentParams().Intensity);   // halfway to 9, bounded at 2.5

        var washedOut = new AdaptiveShaderProfile.ContextParams { Brightness = 0.9f, Bloom = 0.6f, Beam = 0.5f, Intensity = 1f };
        profiles.ApplyAISuggestion(washedOut, 5f);                       // weight is capped at 1
        Assert.Equal(0.5f, profiles.GetCurrentParams().Brightness);  // the light sum 2.0 > 1.5 is refused
        Assert.Equal(1, profiles.Current.Rejected);

        // A dissatisfied vision model makes the profile learn faster.
        var fast = new AdaptiveShaderProfile("m");
        var slow = new AdaptiveShaderProfile("m");
        fast.ProvideAIFeedback(0f, 1f);
        slow.ProvideAIFeedback(1f, 1f);
        foreach (var p in new[] { fast, slow }) { p.GetContext("", 0, 0f); p.UpdateAlignment(0.9f, 0.1f, 0.1f); p.Tick(0.1f); }
        Assert.True(fast.GetContext("", 0, 0f).Intensity > slow.GetContext("", 0, 0f).Intensity);

        // A mode the registry does not know gets no constraints.
        profiles.SetContext("no-such-mode", string.Empty, 0, 0f);
        profiles.ApplyAISuggestion(wild, 1f);
        Assert.Equal(9f, profiles.GetCurrentParams().Intensity);
    }

    [Fact]
    public void ConstraintsSkipLockedAndForeignKeysClampTheRestAndGuardStrictly()
    {
        var c = new ProfileConstraints("m").Uses("ExpStretch", "free").Bound("gain", 0.5f, 1f).Lock("gain");
        var r = c.Validate(new Dictionary<string, float> { ["gain"] = 3f, ["other"] = 1f, ["ExpStretch"] = 3f, ["free"] = 1.7f });
        Assert.False(r.IsValid);
        Assert.False(r.Values.ContainsKey("gain"));                    // locked wins over its bounds
        Assert.False(r.Values.ContainsKey("other"));
        Assert.Equal(1.6f, r.Values["ExpStretch"]);
        Assert.Equal(1f, r.Values["free"]);

        var mode = ModeConstraintRegistry.Get(StringTable.StringResource71());
        Assert.Null(ModeConstraintRegistry.Get("no-such-mode"));
        // With the blank table every parameter shares one key, so one value stands for all three lights.
        Assert.True(mode.Validate(new Dictionary<string, float> { [StringTable.StringResource14()] = 0.5f }).IsValid);   // sum 1.5
        Assert.False(mode.Validate(new Dictionary<string, float> { [StringTable.StringResource14()] = 0.51f }).IsValid);
    }
}
