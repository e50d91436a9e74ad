/*
 * Holds per-mode limits on named float parameters and uses them both to filter a proposed set of
 * values and to describe the allowed set as prompt text. The builder calls fill shared sets that
 * Validate and BuildSterilePrompt later read, and each returns the same instance so calls can
 * chain. Validate drops locked or unlisted keys, clamps the rest, then runs the guards over the
 * clamped result.
 */
namespace DXRenderer;

public class ProfileConstraints
{
    public string ModeName { get; }

    private readonly Dictionary<string, (float min, float max)> _bounds = new();
    private readonly HashSet<string> _lockedParams = new();
    private readonly List<Func<ContextSnapshot, string?>> _guards = new();
    private readonly HashSet<string> _relevantParams = new();

    public ProfileConstraints(string modeName) => ModeName = modeName;

    /// <summary>
    /// Bounding a key also marks it relevant, so a bounded key needs no separate Uses call.
    /// </summary>
    public ProfileConstraints Bound(string key, float min, float max)
    {
        _bounds[key] = (min, max);
        _relevantParams.Add(key);
        return this;
    }

    /// <summary>
    /// Locking does not add the key to the relevant set.
    /// </summary>
    public ProfileConstraints Lock(string key)
    {
        _lockedParams.Add(key);
        return this;
    }

    public ProfileConstraints Guard(Func<ContextSnapshot, string?> guard)
    {
        _guards.Add(guard);
        return this;
    }

    public ProfileConstraints Uses(params string[] keys)
    {
        foreach (var k in keys) _relevantParams.Add(k);
        return this;
    }

    /// <summary>Runs the guards on a snapshot and returns their objections.</summary>
    public List<string> CheckGuards(ContextSnapshot snapshot) => _guards.Select(g => g(snapshot)).Where(m => m != null).ToList()!;

    public bool IsLocked(string key) => _lockedParams.Contains(key);
    public bool IsRelevant(string key) => _relevantParams.Contains(key);

    /// <summary>
    /// When no bounds exist the outs are set to 0 and 1, but Validate ignores them in that case.
    /// </summary>
    public bool TryGetBounds(string key, out float min, out float max)
    {
        if (_bounds.TryGetValue(key, out var b)) { min = b.min; max = b.max; return true; }
        min = 0f; max = 1f; return false;
    }

    public ValidationResult Validate(Dictionary<string, float> aiValues)
    {
        var warnings = new List<string>();
        var sanitized = new Dictionary<string, float>();

        foreach (var (key, value) in aiValues)
        {
            // Locked is checked before relevance, so a key that is both locked and relevant is
            // reported as locked.
            if (IsLocked(key))
            {
                warnings.Add($"{key}: {value:F3} but locked — skipping.");
                continue;
            }
            if (!IsRelevant(key))
            {
                warnings.Add($"{key}: {value:F3} not supported in {ModeName}");
                continue;
            }

            var clamped = value;
            if (TryGetBounds(key, out var minV, out var maxV))
            {
                clamped = Math.Clamp(value, minV, maxV);
                // For example, with Bound("X", 0, 0.5) a value of 0.8 becomes 0.5 and gives the
                // warning "X: 0.800 -> 0.500 (limit: 0-0.5)".
                if (clamped != value)
                    warnings.Add($"{key}: {value:F3} -> {clamped:F3} (limit: {minV}-{maxV})");
            }
            else
            {
                // No bounds: apply the per-key default clamp
                clamped = DefaultClamp(key, value);
            }

            sanitized[key] = clamped;
        }

        // Guards see only the sanitized values, so they judge clamped numbers and never see
        // dropped keys.
        var contextSnapshot = ContextSnapshot.FromDict(sanitized);
        foreach (var guard in _guards)
        {
            var blocked = guard(contextSnapshot);
            if (blocked != null) warnings.Add($"[GUARD] {blocked}");
        }

        // Any warning, even a mere clamp, marks the result invalid, while Values still holds the
        // clamped set.
        return new ValidationResult
        {
            Values = sanitized,
            Warnings = warnings,
            IsValid = warnings.Count == 0
        };
    }

    /// <summary>
    /// Clamps here add no warning; for example, "ExpRegKick" at 0.1 quietly becomes 0.3, and any
    /// key not listed falls into 0 to 1.
    /// </summary>
    private static float DefaultClamp(string key, float value)
    {
        return key switch
        {
            "BDepth" => Math.Clamp(value, 0f, 1f),
            "ExpRegKick" => Math.Clamp(value, 0.3f, 2f),
            "ZTau" => Math.Clamp(value, 0f, 2f),
            "FFTAttenuationCeil" => Math.Clamp(value, 0.1f, 3.0f),
            "HPAttenuationCeil" => Math.Clamp(value, 0.1f, 3.0f),
            "ExpStretch" => Math.Clamp(value, 0.8f, 1.6f),
            "ExpThreshold" => Math.Clamp(value, 0.5f, 2f),
            _ => Math.Clamp(value, 0f, 1f)
        };
    }

    public string BuildSterilePrompt()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"USER SELECTED MODE: {ModeName}");
        sb.AppendLine("You may ONLY propose changes to the following parameters:");
        sb.AppendLine();

        // Relevant keys that are neither locked nor bounded get no line here; the section below
        // also lists locked keys that were never marked relevant.
        foreach (var key in _relevantParams)
        {
            if (IsLocked(key))
                sb.AppendLine($"  {key}: LOCKED (do not include)");
            else if (TryGetBounds(key, out var min, out var max))
                sb.AppendLine($"  {key}: must stay between {min:F3}-{max:F3}");
        }
        sb.AppendLine();

        if (_lockedParams.Count > 0)
        {
            sb.AppendLine("LOCKED PARAMETERS — you must NOT propose changes:");
            foreach (var key in _lockedParams)
                sb.AppendLine($"  {key}");
            sb.AppendLine();
        }

        sb.AppendLine("RESPOND WITH ONLY VALID JSON — no explanation, no markdown, no preamble.");
        sb.AppendLine("Unknown or locked keys will be silently ignored.");
        sb.AppendLine();

        return sb.ToString();
    }
}
