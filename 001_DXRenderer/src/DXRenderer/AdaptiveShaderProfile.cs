using App.Text;

namespace DXRenderer;

/// <summary>
/// One mode's shader parameters, learned per song context (genre and section). Every frame the
/// gap between audio energy and picture brightness moves the intensity; the vision model's
/// suggestions blend in, and its satisfaction sets how fast learning goes. The mode's
/// ProfileConstraints clamp each value and may veto a whole change through their guards.
/// </summary>
public class AdaptiveShaderProfile
{
    /// <summary>The parameters of one context, with ContextSnapshot's fields and defaults.</summary>
    public class ContextParams : ContextSnapshot
    {
        public ContextParams()
        {
            Brightness = 0.5f; Bloom = 0.4f; Beam = 0.2f; Ambient = 0.4f; Saturation = 0.7f;
            EffectIntensity = 0.5f; Intensity = 1f; Speed = 1f; Pulse = 0.5f;
        }

        public ContextParams Clone() => (ContextParams)MemberwiseClone();
    }

    private const float LearnRate = 0.5f;
    private readonly string _modeName;
    private readonly Dictionary<(string genre, int section), ContextParams> _contexts = new();
    private (string genre, int section) _key;
    private ContextParams _current = new();
    private float _error;

    public ProfileConstraints? Constraints { get; set; }
    /// <summary>0..1, how closely the picture's brightness has followed the audio energy.</summary>
    public float Alignment { get; private set; } = 1f;
    /// <summary>0..1, the vision model's satisfaction, each report weighted by its confidence.</summary>
    public float Satisfaction { get; private set; } = 0.5f;
    /// <summary>Changes the guards refused.</summary>
    public int Rejected { get; private set; }

    public AdaptiveShaderProfile(string modeName) => _modeName = modeName;

    /// <summary>
    /// Makes the context current and returns a copy of its parameters. A context seen for the
    /// first time starts from the current one's values.
    /// </summary>
    public ContextParams GetContext(string genre, int section, float currentTime)
    {
        lock (_contexts)
        {
            _key = (genre, section);
            if (!_contexts.TryGetValue(_key, out var p))
                _contexts[_key] = p = _current.Clone();
            _current = p;
            return p.Clone();
        }
    }

    public void UpdateAlignment(float audioEnergy, float visualBrightness, float dt)
    {
        _error = audioEnergy - visualBrightness;
        Alignment += (1f - Math.Min(1f, Math.Abs(_error)) - Alignment) * Math.Min(1f, dt);
    }

    /// <summary>Moves the intensity against the last alignment error, faster when the vision model is unhappy.</summary>
    public void Tick(float dt)
    {
        lock (_contexts)
        {
            var next = _current.Clone();
            next.Intensity = Math.Clamp(next.Intensity + _error * LearnRate * (1.5f - Satisfaction) * dt, 0.25f, 4f);
            Commit(next);
        }
    }

    public void ProvideAIFeedback(float satisfaction, float confidence)
        => Satisfaction += (Math.Clamp(satisfaction, 0f, 1f) - Satisfaction) * Math.Clamp(confidence, 0f, 1f);

    /// <summary>Blends the suggestion into the current context by weight (0..1).</summary>
    public void ApplyAISuggestion(ContextParams aiParams, float weight)
    {
        float w = Math.Clamp(weight, 0f, 1f);
        // The vision feedback may call from its own thread, so changes are made under the lock.
        lock (_contexts)
        {
            var next = _current.Clone();
            next.Brightness += (aiParams.Brightness - next.Brightness) * w;
            next.Bloom += (aiParams.Bloom - next.Bloom) * w;
            next.Beam += (aiParams.Beam - next.Beam) * w;
            next.Ambient += (aiParams.Ambient - next.Ambient) * w;
            next.Saturation += (aiParams.Saturation - next.Saturation) * w;
            next.EffectIntensity += (aiParams.EffectIntensity - next.EffectIntensity) * w;
            next.Intensity += (aiParams.Intensity - next.Intensity) * w;
            next.Speed += (aiParams.Speed - next.Speed) * w;
            next.Pulse += (aiParams.Pulse - next.Pulse) * w;
            Commit(next);
        }
    }

    public string GetDebugString()
        => string.Join(" ", _modeName, _contexts.Count, _current.Intensity.ToString("F2"), _current.Brightness.ToString("F2"),
            _current.Speed.ToString("F2"), Alignment.ToString("F2"), Satisfaction.ToString("F2"), Rejected);

    // Each value goes through the constraints under the key ContextSnapshot.FromDict reads it by:
    // a locked or unsupported one keeps its current value. A guard's objection drops the change.
    private void Commit(ContextParams next)
    {
        if (Constraints != null)
        {
            next.Brightness = Bounded(StringTable.StringResource14(), next.Brightness, _current.Brightness);
            next.Bloom = Bounded(StringTable.StringResource20(), next.Bloom, _current.Bloom);
            next.Beam = Bounded(StringTable.StringResource18(), next.Beam, _current.Beam);
            next.Ambient = Bounded(StringTable.StringResource26(), next.Ambient, _current.Ambient);
            next.Saturation = Bounded(StringTable.StringResource21(), next.Saturation, _current.Saturation);
            next.EffectIntensity = Bounded(StringTable.StringResource15(), next.EffectIntensity, _current.EffectIntensity);
            next.Intensity = Bounded(StringTable.StringResource31(), next.Intensity, _current.Intensity);
            next.Speed = Bounded(StringTable.StringResource25(), next.Speed, _current.Speed);
            next.Pulse = Bounded(StringTable.StringResource24(), next.Pulse, _current.Pulse);
            if (Constraints.CheckGuards(next).Count > 0)
            {
                Rejected++;
                return;
            }
        }
        _contexts[_key] = _current = next;
    }

    private float Bounded(string key, float value, float current)
        => Constraints!.Validate(new Dictionary<string, float> { [key] = value }).Values.TryGetValue(key, out float v) ? v : current;
}
