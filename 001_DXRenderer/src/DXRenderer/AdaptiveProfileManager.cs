using App.Text;

namespace DXRenderer;

/// <summary>
/// Manages all mode-specific adaptive profiles.
/// Single instance handles all modes — switches profile when the mode changes.
/// When switching: old profile's state is preserved, new profile loads.
/// </summary>
public class AdaptiveProfileManager
{
    /// <summary>
    /// Keys are the mode name exactly as passed, with no lowercasing. "A" and "a" get separate
    /// profiles but share the same registry constraints.
    /// </summary>
    private readonly Dictionary<string, AdaptiveShaderProfile> _profiles = new();
    private string _currentMode = StringTable.StringResource94();
    private string _currentGenre = StringTable.StringResource95();
    private int _currentSection;
    private float _visualBrightness = 0.5f;
    private AdaptiveShaderProfile? _active;

    // ═══════════════════════════════════════════════════════════════
    // Public API
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Get or create the profile for a given mode.
    /// Profiles are lazily created.
    /// </summary>
    public AdaptiveShaderProfile GetOrCreateProfile(string modeName)
    {
        if (!_profiles.TryGetValue(modeName, out var profile))
        {
            // Profiles are never removed, so state learned for a mode survives switching away from
            // it and back.
            profile = new AdaptiveShaderProfile(modeName);
            // Register external constraints for this mode.
            profile.Constraints = ModeConstraintRegistry.Get(modeName);
            _profiles[modeName] = profile;
        }
        return profile;
    }

    /// <summary>
    /// Set the current mode and context. Loads the appropriate profile.
    /// </summary>
    public void SetContext(string mode, string genre, int section, float currentTime)
    {
        // _active changes only here: on the first call and when the mode differs from the last one
        // seen. Repeat calls with the same mode keep the same profile.
        if (_active == null || mode != _currentMode)
        {
            _currentMode = mode;
            _active = GetOrCreateProfile(mode);
        }

        // Genre and section are cached even when the mode is unchanged, so GetCurrentParams uses
        // the latest values.
        _currentGenre = genre;
        _currentSection = section;

        // Every call without an active profile is a no-op.
        _active?.GetContext(genre, section, currentTime);
    }

    /// <summary>
    /// Update the active profile with current audio and visual state.
    /// Called every frame.
    /// </summary>
    public void Update(float audioEnergy, float visualBrightness, float dt)
    {
        _visualBrightness = visualBrightness;
        // Alignment is updated before Tick within the same frame.
        _active?.UpdateAlignment(audioEnergy, visualBrightness, dt);
        _active?.Tick(dt);
    }

    /// <summary>
    /// Provide AI feedback noting overall satisfaction with current rendering.
    /// </summary>
    public void ProvideAIFeedback(float satisfaction, float confidence)
    {
        _active?.ProvideAIFeedback(satisfaction, confidence);
    }

    /// <summary>
    /// Apply AI suggested parameters to the active profile.
    /// </summary>
    public void ApplyAISuggestion(AdaptiveShaderProfile.ContextParams aiParams, float weight)
    {
        _active?.ApplyAISuggestion(aiParams, weight);
    }

    /// <summary>
    /// Get current context parameters for the active mode, or null if no profile is active.
    /// </summary>
    public AdaptiveShaderProfile.ContextParams? GetCurrentParams()
    {
        // Use cached genre/section, visual brightness not needed beyond update
        return _active?.GetContext(_currentGenre, _currentSection, 0f);
    }

    /// <summary>
    /// Get debug string showing active profile state.
    /// </summary>
    public string GetDebugString()
    {
        if (_active == null)
            return StringTable.StringResource93();

        return _active.GetDebugString();
    }

    public AdaptiveShaderProfile? Current => _active;

    /// <summary>
    /// Counts every profile created so far, including inactive ones. It never decreases.
    /// </summary>
    public int ProfileCount => _profiles.Count;
}
