/*
 * Maps mode names to ProfileConstraints objects, which set the parameters a mode uses, the range
 * for each parameter and guard checks over a ContextSnapshot. Get is the only public entry point.
 * Its first call fills the static dictionary once, and every call then looks up the lowercased
 * mode name, returning null for anything not registered. Register builds a fresh
 * ProfileConstraints for each mode and passes it through a setup delegate, so no two modes share
 * an instance. Guards are plain functions that return null when a snapshot passes and a message
 * string when it fails; two guards are shared across several modes.
 */
using App.Text;

namespace DXRenderer;

/// <summary>
/// Registry that maps mode names to their ProfileConstraints.
/// Each mode gets its own bounds + guardrails.
///
/// Design principle:
/// - Isolation: each registered mode gets its own constraints instance — no shared state.
/// - Extensibility: new modes just register with their bounds/guards.
///   No changes needed anywhere else.
/// - Fallback: unknown modes get no constraints (null).
/// </summary>
public static class ModeConstraintRegistry
{
    /// <summary>
    /// Keyed by lowercased mode name. EnsureInitialized fills it once, and afterwards it is only
    /// read.
    /// </summary>
    private static readonly Dictionary<string, ProfileConstraints> _constraints = new();

    // ═══════════════════════════════════════════════════════════════
    // Registry API
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Get constraints for a mode, or null if not registered.
    /// Null = no external constraints (profile uses its own defaults).
    /// </summary>
    public static ProfileConstraints? Get(string modeName)
    {
        // The dictionary is filled lazily here rather than in a static constructor, so the first
        // Get call pays the cost of building every mode's constraints.
        EnsureInitialized();
        // Lowercasing the query matches the lowercasing in Register, so "Foo" and "foo" find the
        // same entry. A miss yields null, which callers treat as having no external constraints.
        return _constraints.TryGetValue(modeName.ToLowerInvariant(), out var c) ? c : null;
    }

    // ═══════════════════════════════════════════════════════════════
    // Initialization — register all known modes with their rules
    // ═══════════════════════════════════════════════════════════════

    private static bool _initialized = false;

    private static void EnsureInitialized()
    {
        // The flag is set before any registration runs, so a second call during or after setup
        // returns at once and never registers again.
        if (_initialized) return;
        _initialized = true;

        // ── Shared guardrails ──
        // Combined light output must not wash out the picture.
        Func<ContextSnapshot, string?> brightnessSumGuard = snapshot =>
        {
            // The sum test is strict. For example, 0.8 + 0.5 + 0.2 = 1.5 passes, while 0.8 + 0.5 +
            // 0.3 = 1.6 returns a message listing the three values and their total, each formatted
            // with the same format string.
            if (snapshot.Brightness + snapshot.Bloom + snapshot.Beam > 1.5f)
                return StringTable.StringResource698()
                    + snapshot.Brightness.ToString(StringTable.StringResource6())
                    + StringTable.StringResource699()
                    + snapshot.Bloom.ToString(StringTable.StringResource6())
                    + StringTable.StringResource700()
                    + snapshot.Beam.ToString(StringTable.StringResource6())
                    + StringTable.StringResource701()
                    + (snapshot.Brightness + snapshot.Bloom + snapshot.Beam).ToString(StringTable.StringResource6())
                    + StringTable.StringResource702();
            // Null means the snapshot passed this guard.
            return null;
        };

        // High intensity together with high speed is flagged.
        Func<ContextSnapshot, string?> intensitySpeedGuard = snapshot =>
        {
            // Both conditions must hold and both are strict. Intensity 1.9 with Speed 2.1 is
            // flagged, but Intensity 1.9 with Speed exactly 2 is not.
            if (snapshot.Intensity > 1.8f && snapshot.Speed > 2f)
                return StringTable.StringResource703()
                    + snapshot.Intensity.ToString(StringTable.StringResource6())
                    + StringTable.StringResource704()
                    + snapshot.Speed.ToString(StringTable.StringResource6())
                    + StringTable.StringResource705();
            return null;
        };

        // The Brightness and Bloom bounds top out at 0.85 and 0.5, which sum to 1.35, so the
        // brightness-sum guard still fires if Beam exceeds 0.15; ContextSnapshot.FromDict gives
        // Beam 0.2 when its key is absent. With Intensity at most 1.5 and Speed at most 2,
        // in-range values never trip the intensity-speed guard.
        Register(StringTable.StringResource71(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource21(),
                StringTable.StringResource34(), StringTable.StringResource38(), StringTable.StringResource31(),
                StringTable.StringResource25(), StringTable.StringResource24()
            })
            .Bound(StringTable.StringResource14(), 0.4f, 0.85f)
            .Bound(StringTable.StringResource20(), 0.1f, 0.5f)
            .Bound(StringTable.StringResource21(), 0.6f, 1f)
            .Bound(StringTable.StringResource31(), 0.5f, 1.5f)
            .Bound(StringTable.StringResource25(), 0.5f, 2f)
            .Guard(brightnessSumGuard)
            .Guard(intensitySpeedGuard));

        // This mode also bounds Beam, from 0 to 0.4. At the upper limits of Brightness, Bloom and
        // Beam the sum is 0.9 + 0.5 + 0.4 = 1.8, above the guard's 1.5, so the separate bounds
        // alone do not keep the sum in range.
        Register(StringTable.StringResource72(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource18(), StringTable.StringResource20(),
                StringTable.StringResource26(), StringTable.StringResource21(), StringTable.StringResource34(),
                StringTable.StringResource16(), StringTable.StringResource30(), StringTable.StringResource22(),
                StringTable.StringResource23(), StringTable.StringResource32(), StringTable.StringResource17(),
                StringTable.StringResource15(), StringTable.StringResource24(), StringTable.StringResource31(),
                StringTable.StringResource25(), StringTable.StringResource33(), StringTable.StringResource39(),
                StringTable.StringResource38()
            })
            .Bound(StringTable.StringResource14(), 0.5f, 0.9f)
            .Bound(StringTable.StringResource20(), 0.1f, 0.5f)
            .Bound(StringTable.StringResource18(), 0f, 0.4f)
            .Bound(StringTable.StringResource21(), 0.6f, 1f)
            .Bound(StringTable.StringResource32(), 0.7f, 1.5f)
            .Bound(StringTable.StringResource31(), 0.6f, 1.5f)
            .Bound(StringTable.StringResource25(), 0.5f, 2f)
            .Guard(brightnessSumGuard)
            .Guard(intensitySpeedGuard));

        // Ambient is bounded here, from 0.3 to 0.7, but neither guard tests it.
        Register(StringTable.StringResource73(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource26(),
                StringTable.StringResource21(), StringTable.StringResource34(), StringTable.StringResource16(),
                StringTable.StringResource30(), StringTable.StringResource22(), StringTable.StringResource23(),
                StringTable.StringResource17(), StringTable.StringResource15(), StringTable.StringResource24(),
                StringTable.StringResource31(), StringTable.StringResource25(), StringTable.StringResource33(),
                StringTable.StringResource39(), StringTable.StringResource38()
            })
            .Bound(StringTable.StringResource14(), 0.4f, 0.8f)
            .Bound(StringTable.StringResource20(), 0.2f, 0.6f)
            .Bound(StringTable.StringResource26(), 0.3f, 0.7f)
            .Bound(StringTable.StringResource21(), 0.5f, 0.9f)
            .Bound(StringTable.StringResource31(), 0.5f, 1.5f)
            .Bound(StringTable.StringResource25(), 0.4f, 2f)
            .Guard(brightnessSumGuard)
            .Guard(intensitySpeedGuard));

        // Only the brightness-sum guard is attached, so high intensity combined with high speed
        // goes unflagged for this mode.
        Register(StringTable.StringResource74(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource21(),
                StringTable.StringResource34(), StringTable.StringResource15(), StringTable.StringResource17(),
                StringTable.StringResource31(), StringTable.StringResource25(), StringTable.StringResource38()
            })
            .Bound(StringTable.StringResource14(), 0.3f, 0.8f)
            .Bound(StringTable.StringResource20(), 0.2f, 0.6f)
            .Bound(StringTable.StringResource21(), 0.5f, 1f)
            .Bound(StringTable.StringResource15(), 0.2f, 0.8f)
            .Bound(StringTable.StringResource31(), 0.4f, 1.5f)
            .Bound(StringTable.StringResource25(), 0.3f, 2f)
            .Guard(brightnessSumGuard));

        // Intensity up to 1.8 and Speed up to 2.5 are allowed, and without the intensity-speed
        // guard nothing flags their combination.
        Register(StringTable.StringResource75(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource21(),
                StringTable.StringResource34(), StringTable.StringResource15(), StringTable.StringResource24(),
                StringTable.StringResource31(), StringTable.StringResource25(), StringTable.StringResource38()
            })
            .Bound(StringTable.StringResource14(), 0.3f, 0.85f)
            .Bound(StringTable.StringResource20(), 0.3f, 0.7f)
            .Bound(StringTable.StringResource21(), 0.7f, 1f)
            .Bound(StringTable.StringResource24(), 0.2f, 0.9f)
            .Bound(StringTable.StringResource31(), 0.5f, 1.8f)
            .Bound(StringTable.StringResource25(), 0.5f, 2.5f)
            .Guard(brightnessSumGuard));

        // Same shape as the previous two modes, but the extra bound applies to a different key,
        // with a range of 0.3 to 2.5.
        Register(StringTable.StringResource76(), c => c
            .Uses(new[]
            {
                StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource21(),
                StringTable.StringResource34(), StringTable.StringResource17(), StringTable.StringResource15(),
                StringTable.StringResource31(), StringTable.StringResource25(), StringTable.StringResource38()
            })
            .Bound(StringTable.StringResource14(), 0.3f, 0.8f)
            .Bound(StringTable.StringResource20(), 0.2f, 0.6f)
            .Bound(StringTable.StringResource21(), 0.5f, 1f)
            .Bound(StringTable.StringResource17(), 0.3f, 2.5f)
            .Bound(StringTable.StringResource31(), 0.4f, 1.5f)
            .Bound(StringTable.StringResource25(), 0.3f, 2f)
            .Guard(brightnessSumGuard));

        // ── Window modes: all share the same bounds ──
        foreach (string mode in new[]
                 {
                     StringTable.StringResource77(), StringTable.StringResource78(), StringTable.StringResource79(),
                     StringTable.StringResource80(), StringTable.StringResource81(), StringTable.StringResource82(),
                     StringTable.StringResource83(), StringTable.StringResource84(), StringTable.StringResource85(),
                     StringTable.StringResource86(), StringTable.StringResource87(), StringTable.StringResource88(),
                     StringTable.StringResource89(), StringTable.StringResource90(), StringTable.StringResource91(),
                     StringTable.StringResource92()
                 })
        {
            // Each iteration calls Register afresh, so every window mode gets a separate
            // ProfileConstraints with identical settings. At the Intensity upper bound of 1.8, the
            // intensity-speed guard's strict > 1.8 test does not fire.
            Register(mode, c => c
                .Uses(new[]
                {
                    StringTable.StringResource14(), StringTable.StringResource20(), StringTable.StringResource21(),
                    StringTable.StringResource34(), StringTable.StringResource15(), StringTable.StringResource31(),
                    StringTable.StringResource25(), StringTable.StringResource38(), StringTable.StringResource24(),
                    StringTable.StringResource17()
                })
                .Bound(StringTable.StringResource14(), 0.2f, 0.9f)
                .Bound(StringTable.StringResource20(), 0.1f, 0.7f)
                .Bound(StringTable.StringResource21(), 0.4f, 1f)
                .Bound(StringTable.StringResource31(), 0.3f, 1.8f)
                .Bound(StringTable.StringResource25(), 0.2f, 2.5f)
                .Guard(brightnessSumGuard)
                .Guard(intensitySpeedGuard));
        }

        // ── Unknown modes (fallback) ──
        // Any mode that's not explicitly registered gets null constraints.
    }

    /// <summary>
    /// Register constraints for a mode (lowercase normalized).
    /// The setup function configures bounds and guards.
    /// </summary>
    private static void Register(string modeName,
        Func<ProfileConstraints, ProfileConstraints> setup)
    {
        // The instance is constructed with the name as passed, while the dictionary key below is
        // lowercased.
        var c = new ProfileConstraints(modeName);
        // The setup delegate's return value is discarded, so only changes made to c itself are
        // kept.
        setup(c);
        // Indexer assignment means a later registration of the same name, or of one differing only
        // in case, replaces the earlier one.
        _constraints[modeName.ToLowerInvariant()] = c;
    }
}
