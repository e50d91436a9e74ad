namespace DXRenderer;

using static StageSimWASAPI.QuadBufferedVisuals;

/// <summary>
/// Composes each frame's RenderGraph: the behaviour graph picks a node from the audio state, and
/// the node's passes, the mood and the current mode's adaptive profile set the graph's values.
/// </summary>
public class VisualDirectorBot
{
    public enum DirectorMode { Auto, Observe, Off }
    public enum MoodPreset { Energetic, Chill, Build, Chaos, Release }

    public DirectorMode Mode { get; set; }
    public string ModeLabel => Mode.ToString();
    public MoodPreset Mood { get; set; }
    public string CurrentGraphNode => Graph.CurrentNodeName;
    public string CurrentModeName { get; set; } = string.Empty;
    public string CurrentGenre { get; set; } = string.Empty;
    public AdaptiveProfileManager AdaptiveProfiles { get; } = new();
    /// <summary>Its generated behaviour graphs replace the director's graph.</summary>
    public OllamaVisionFeedback? VisionFeedback { get; set; }

    internal VisualBehaviorGraph Graph { get; set; } = VisualBehaviorGraph.CreateDefault();
    private float _time, _hue, _observeTimer;

    /// <summary>
    /// Auto returns the composed graph and lets the profile learn from it; Observe composes and
    /// logs it but returns a neutral graph; Off returns a neutral graph at once.
    /// </summary>
    public RenderGraph Compose(VisualFrame f, float dt)
    {
        if (Mode == DirectorMode.Off)
            return new RenderGraph();

        _time += dt;
        if (VisionFeedback?.TakeGeneratedGraph() is { } generated)
            Graph = generated;
        var actions = Graph.Tick(new VisualEvalState
        {
            Overall = f.Overall, BeatIntensity = f.BeatIntensity, KickLevel = f.KickLevel, BPM = f.BPM,
            Section = f.Section, SectionConfidence = f.SectionConfidence, BeatAnticipation = f.BeatAnticipation,
            Transient = f.Transient, SpectralClarity = f.SpectralClarity, MotionPersistence = f.MotionPersistence,
            // The frame has no lasers; its effect bursts stand for them.
            PhraseBeat = f.PhraseBeat, BeamsActive = f.BeamsActive > 0, LasersActive = f.TriggerEffectBurst > 0.5f,
        }, Mood);
        AdaptiveProfiles.SetContext(CurrentModeName, CurrentGenre, f.Section, _time);
        var p = AdaptiveProfiles.GetCurrentParams() ?? new AdaptiveShaderProfile.ContextParams();

        // Beam passes weigh on the accents, particle passes (by their vortex) on speed and zoom.
        float beams = actions.OfType<BeamPassNode>().Sum(b => b.BlendWeight);
        float swirl = actions.OfType<ParticlePassNode>().Sum(n => n.BlendWeight * n.VortexStrength);
        var (gain, speed, pulse) = Mood switch
        {
            MoodPreset.Chill => (0.8f, 0.6f, 0.5f),
            MoodPreset.Build => (1f, 1f, 1f),
            MoodPreset.Chaos => (1.3f, 1.6f, 1.5f),
            MoodPreset.Release => (0.9f, 0.8f, 0.8f),
            _ => (1.1f, 1.2f, 1.2f),
        };
        _hue = (_hue + dt * 0.05f * p.Saturation * speed * (1f + f.Transient)) % 1f;
        var graph = new RenderGraph
        {
            Intensity = p.Intensity * (0.5f + p.Brightness) * gain,
            Pulse = 2f * p.Pulse * p.Bloom * f.BeatIntensity * pulse,
            Accent = beams * (p.Beam + p.EffectIntensity * f.KickLevel),
            ColorShift = _hue,
            Speed = p.Speed * speed * (1f + 0.1f * swirl),
            Zoom = 1f + 0.1f * swirl * f.Overall,
            Feedback = p.Ambient * f.MotionPersistence,
        };

        if (Mode == DirectorMode.Observe)
        {
            if ((_observeTimer += dt) >= 1f)
            {
                _observeTimer = 0f;
                DebugLogger.Info(string.Join(" ", ModeLabel, CurrentGraphNode, graph.Intensity.ToString("F2"), graph.Pulse.ToString("F2"),
                    graph.Accent.ToString("F2"), graph.ColorShift.ToString("F2"), graph.Speed.ToString("F2"), graph.Feedback.ToString("F2")));
            }
            return new RenderGraph();
        }

        // The picture's brightness is the frame's, scaled by the intensity the smoother applies.
        AdaptiveProfiles.Update(f.Overall, f.Brightness * graph.Intensity, dt);
        return graph;
    }
}
