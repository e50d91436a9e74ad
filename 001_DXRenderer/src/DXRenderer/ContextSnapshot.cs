using App.Text;

namespace DXRenderer;

/// <summary>
/// Flat snapshot of a context's shader parameters, used by guardrails.
/// </summary>
public class ContextSnapshot
{
    /// <summary>
    /// Field defaults come only from FromDict; a snapshot built with new has every field at 0.
    /// </summary>
    public float Brightness;
    public float Bloom;
    public float Beam;
    public float Ambient;
    public float Saturation;
    public float EffectIntensity;
    public float Intensity;
    public float Speed;
    public float Pulse;

    /// <summary>
    /// Build a snapshot from a parameter dictionary, falling back to defaults for missing keys.
    /// </summary>
    public static ContextSnapshot FromDict(Dictionary<string, float> d)
    {
        return new ContextSnapshot
        {
            Brightness = d.GetValueOrDefault(StringTable.StringResource14(), 0.5f),
            Bloom = d.GetValueOrDefault(StringTable.StringResource20(), 0.4f),
            Beam = d.GetValueOrDefault(StringTable.StringResource18(), 0.2f),
            Ambient = d.GetValueOrDefault(StringTable.StringResource26(), 0.4f),
            Saturation = d.GetValueOrDefault(StringTable.StringResource21(), 0.7f),
            EffectIntensity = d.GetValueOrDefault(StringTable.StringResource15(), 0.5f),
            Intensity = d.GetValueOrDefault(StringTable.StringResource31(), 1f),
            Speed = d.GetValueOrDefault(StringTable.StringResource25(), 1f),
            Pulse = d.GetValueOrDefault(StringTable.StringResource24(), 0.5f)
        };
    }
}
