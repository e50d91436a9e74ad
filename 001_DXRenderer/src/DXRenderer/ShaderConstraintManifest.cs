/*
 * Keeps three case-sensitive sets of allowed metric keys, frame modes and moods, and builds one
 * long instruction prompt that lists those names along with API IDs, flow actions, a JSON output
 * schema, shader profile context and shader branch notes. The sets and the prompt text are
 * separate literals: the prompt retypes the same names by hand, so adding or renaming a key, mode
 * or mood means editing both the set and the matching prompt line. BuildConstraintPrompt keeps no
 * state and puts the sections together in a fixed order on every call.
 */
using System.Text;

namespace DXRenderer;

public static class ShaderConstraintManifest
{
    /// <summary>
    /// Uses the default string comparer, so lookups are exact and case-sensitive: "Smear" matches
    /// but "smear" does not. The set has both "vortex_strength" and "VortexStrength", but the
    /// prompt offers only the snake_case form.
    /// </summary>
    public static readonly HashSet<string> ValidKeys = new()
    {
        "vortex_strength", "VortexStrength",
        "density_scale", "ring_count", "ring_decay",
        "midi_pressure", "ribbon_fade", "ribbon_width", "ribbon_intensity",
        "hue_speed", "screen_glow", "iteration_count", "zoom_factor",
        "chrom_aberration", "wp_move", "wp_rotate", "grid_line_width",
        "heat_boost", "mouse_force", "Smear", "Glow", "Aura", "Highlight",
        "FeedbackMix", "hue_shift", "intensity_mult", "blur_blend",
        "wp_soft_clip", "mc_permute_rate", "mc_bias_mult", "screen_blend",
        "tunnel_depth"
    };

    /// <summary>
    /// Holds the same nineteen names the prompt lists under VALID FRAMES.
    /// </summary>
    public static readonly HashSet<string> ValidModes = new()
    {
        "superparticles", "mandelbrot", "bubbles", "pianoroll", "matrix", "tympan",
        "plasma", "julia", "spectrogram", "columns", "orb", "terrain", "winamp",
        "tokamak", "cymatics", "trail", "puddle", "midi_trail", "wm_gallery"
    };

    /// <summary>
    /// Moods are uppercase, and since matching is case-sensitive, "chill" does not count as
    /// "CHILL".
    /// </summary>
    public static readonly HashSet<string> ValidMoods = new() { "CHILL", "BUILD", "CHAOS", "RELEASE" };

    /// <summary>
    /// Each section ends with an empty AppendLine, so a blank line separates section headers in the
    /// output.
    /// </summary>
    public static string BuildConstraintPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== NEURAL DIRECTOR SHADER CONSTRAINT CONTRACT ===");
        sb.AppendLine("You are a Generative Technical Visual Director. Output MUST be valid JSON.");
        sb.AppendLine("Do NOT hallucinate tags, parameters, or metric keys. Adhere strictly to the valid dictionaries below.");
        sb.AppendLine();

        sb.AppendLine("--- VALID METRIC KEYS (MetricQuery / CheckMetric) ---");
        // A check is a key with an optional comparison, for example "ring_count>=4", or a bare key
        // such as "Glow".
        sb.AppendLine("Format: key<=val, key>=val, key==val, or just key");
        sb.AppendLine("  vortex_strength, density_scale, ring_count, ring_decay, midi_pressure");
        sb.AppendLine("  ribbon_fade, ribbon_width, ribbon_intensity, hue_speed, screen_glow");
        sb.AppendLine("  iteration_count, zoom_factor, chrom_aberration, wp_move, wp_rotate");
        sb.AppendLine("  grid_line_width, heat_boost, mouse_force, Smear, Glow, Aura, Highlight");
        sb.AppendLine("  FeedbackMix, hue_shift, intensity_mult, blur_blend, wp_soft_clip");
        sb.AppendLine("  mc_permute_rate, mc_bias_mult, screen_blend, tunnel_depth");
        sb.AppendLine();

        sb.AppendLine("--- VALID API FUNCTION IDS (api:ID) ---");
        sb.AppendLine("  api:vortex_strength:FLOAT");
        sb.AppendLine("  api:density_scale:FLOAT");
        sb.AppendLine("  api:ring_count:INT");
        sb.AppendLine("  api:ring_decay:FLOAT");
        sb.AppendLine("  api:midi_pressure:FLOAT");
        // One ID can set several values at once: each name:type pair is separated by a comma.
        sb.AppendLine("  api:ribbon_fade:FLOAT,ribbon_width:FLOAT,ribbon_intensity:FLOAT");
        sb.AppendLine("  api:hue_speed:FLOAT");
        sb.AppendLine("  api:screen_glow:FLOAT");
        sb.AppendLine("  api:iteration_count:FLOAT,zoom_factor:FLOAT");
        sb.AppendLine("  api:chrom_aberration:FLOAT");
        sb.AppendLine("  api:wp_move:FLOAT,wp_rotate:FLOAT");
        sb.AppendLine("  api:grid_line_width:FLOAT");
        sb.AppendLine("  api:heat_boost:FLOAT");
        sb.AppendLine("  api:mouse_force:FLOAT");
        sb.AppendLine("  api:Smear:FLOAT,Glow:FLOAT,Aura:FLOAT,Highlight:FLOAT,FeedbackMix:FLOAT");
        sb.AppendLine("  api:hue_shift:FLOAT,intensity_mult:FLOAT,blur_blend:FLOAT");
        sb.AppendLine("  api:wp_soft_clip:FLOAT,mc_permute_rate:FLOAT,mc_bias_mult:FLOAT");
        sb.AppendLine("  api:screen_blend:FLOAT,tunnel_depth:FLOAT");
        sb.AppendLine();

        sb.AppendLine("--- VALID FRAMES (frame:ID) ---");
        sb.AppendLine("  superparticles, mandelbrot, bubbles, pianoroll, matrix, tympan,");
        sb.AppendLine("  plasma, julia, spectrogram, columns, orb, terrain, winamp, tokamak,");
        sb.AppendLine("  cymatics, trail, puddle, midi_trail, wm_gallery");
        sb.AppendLine();

        sb.AppendLine("--- VALID MOODS (mood:NAME) ---");
        sb.AppendLine("  CHILL, BUILD, CHAOS, RELEASE");
        sb.AppendLine();

        sb.AppendLine("--- VALID FLOW ACTIONS ---");
        // The flow actions exist only as prompt text; no set here holds them.
        sb.AppendLine("  end_life, loop, crossfade_prev, crossfade_next, mood:CHILL, mood:CHAOS");
        sb.AppendLine();

        sb.AppendLine("--- OUTPUT SCHEMA (JSON ONLY) ---");
        // Raw string literal whose closing quotes sit at column zero, so no indentation is removed
        // and the JSON keeps its two-space nesting. Node entries follow VisualGraphNode (Name,
        // Checks, Actions), except that UseLlm is not listed. Each "$type" value names one of the
        // four RenderPassNode subclasses.
        sb.AppendLine("""
{
  "Name": "string",
  "EdgeChance": 0.0,
  "VelocityScaleOverrides": [1.0],
  "Nodes": [
    {
      "Name": "string",
      "Checks": { "metric_key": "condition_string" },
      "Actions": [
        { "$type": "FullscreenPassNode", "Name": "string", "ShaderName": "ocean" },
        { "$type": "ParticlePassNode", "Name": "string", "ParticleCount": 65536, "VortexStrength": 1.0, "ParticleSize": 1.0, "Turbulence": 0.5 },
        { "$type": "BeamPassNode", "Name": "string", "BeamCount": 32, "BeamThickness": 0.02, "PulseSpeed": 1.0 },
        { "$type": "PostProcessPassNode", "Name": "string", "Kernel": "gaussian_blur" }
      ]
    }
  ]
}
""");
        sb.AppendLine();

        // Append, not AppendLine, so any line break before the next header has to come from the
        // profile text itself.
        sb.Append(MasterShaderProfiles.BuildProfileContext());

        // These branch formulas are descriptive text only; nothing in this class parses or checks
        // them.
        sb.AppendLine("--- ACTIONABLE CLASSIFIED HLSL SHADER BRANCHES (Jotunn Audio Physics) ---");
        sb.AppendLine("1. SurrealDark:");
        sb.AppendLine("   - VmasPrimitiveFusion: energy = p_neg * p_pos, fusion = tanh(fuse_weight * energy), branch = sign(p_pos - p_neg), fs = sqrt(max(fusion, epsilon))");
        sb.AppendLine("   - ImpossibleFoldSymmetry: maze_density = qs, fold_count = roundEven(FOLDS * fold_mod * qs), fold_radius = accel_mag * (1 + FOLDS * 0.5)");
        sb.AppendLine("   - HolomorphicOpponentLaplacian: omega = (loreL + I*loreR) - I * accel_mag");
        sb.AppendLine("2. SurrealLight:");
        sb.AppendLine("   - WyrdPhaseInterference: accel_mag * I, intensity = (0.08 + 0.22 * best_mid) * (1.2 + 0.2 * sin(u_time))");
        sb.AppendLine("   - MirroredProjectiveAxes: omega = z * conj(z) + domain_c * I, iterations = 3 + int(round(MIRROR_STEPS))");
        sb.AppendLine("3. RealDark:");
        sb.AppendLine("   - LaplacianFluidRender: disp_l = (lil - 0.5) * (DISPERSION * 2.0), disp_r = (lir - 0.5) * (DISPERSION * 2.0)");
        sb.AppendLine("   - PropellantIgnition: impulse = heights * accel_mag, damping = 1.0 / (1.0 + age * age * pressure)");
        sb.AppendLine("   - NonUniformAlpha: global_intensity = water_height + impulse, alpha = clamp(global_intensity * color, 0.0, 1.0)");
        sb.AppendLine("4. RealLight:");
        sb.AppendLine("   - AdaptivePolynomialEQ: weight = 0.1 + magnitude softener, particle_fuse = magnitude^3, color = weight * color");

        return sb.ToString();
    }
}
