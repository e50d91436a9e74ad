/*
 * Turns each VisualFrame plus the current RenderGraph into a smoothed AudioUBO, keeping running
 * values between calls. The audio pass runs first: it eases levels toward the frame and passes
 * tempo, colors and section data through. The graph pass then eases the graph's values and folds
 * them into the struct already built. Each pass seeds its state from its first input, so nothing
 * ramps up from zero.
 */
namespace DXRenderer;

using static StageSimWASAPI.QuadBufferedVisuals;
using System;
using System.Numerics;

public class VisualSmoother
{
    private float _beatIntensity, _kickLevel, _transient;
    private bool _audioFirstSample = true;
    private float _env, _overall, _sub, _bass, _lMid, _mid, _hMid, _pres, _bril, _air;
    private float _brightness, _bloomIntensity, _beamIntensity, _dynamicLightIntensity;
    private float _ambientLightIntensity, _effectIntensity, _movementIntensity;
    private float _stereoBalance, _stereoWidth;
    private float _hue;
    private float _leftEnergy, _rightEnergy;
    private float _phase, _anticip, _clarity;
    /// <summary>
    /// Moves a fixed fraction of the gap per call, far smaller when rising because the rise angle
    /// is scaled by 0.3. With release 0.2, rising from 0 toward 1 gives about 0.0044, while falling
    /// from 1 toward 0 gives about 0.951. Speed therefore depends on how often Smooth runs.
    /// </summary>
    public static float SineDecay(float current, float target, float release)
    {
        if (target >= current)
        {
            float riseCoef = 1.0f - MathF.Cos(release * MathF.PI * 0.5f * 0.3f);
            return current + (target - current) * riseCoef;
        }
        float fallCoef = 1.0f - MathF.Cos(release * MathF.PI * 0.5f);
        return current + (target - current) * fallCoef;
    }

    /// <summary>
    /// Example: current 0.9, target 0.1 and decay 0.08 fold the gap -0.8 to +0.2, giving 0.916.
    /// Adding 1 before the modulo keeps results non-negative for hues in [0, 1).
    /// </summary>
    private static float DecayHue(float current, float target, float decay)
    {
        float diff = target - current;
        if (diff > 0.5f) diff -= 1.0f;
        else if (diff < -0.5f) diff += 1.0f;
        return (current + diff * decay + 1.0f) % 1.0f;
    }

    public AudioUBO Smooth(RenderGraph graph, VisualFrame f)
    {
        var audioUBO = SmoothAudio(f);
        // Must follow the audio pass, which builds the VisualModifiers, hue, MoveSpeed and section
        // fields that this pass reads and overwrites.
        SmoothGraph(ref audioUBO, graph);
        return audioUBO;
    }

    private AudioUBO SmoothAudio(VisualFrame f)
    {
        const float kickRelease = 0.2f;
        const float audioRelease = 0.12f;
        const float decayRelease = 0.08f;
        // The first call copies every value straight from the frame, so output starts at the live
        // level.
        if (_audioFirstSample) {
            _beatIntensity = f.BeatIntensity; _kickLevel = f.KickLevel; _transient = f.Transient;
            _env = f.Envelope; _overall = f.Overall;
            _sub = f.Band0; _bass = f.Band1; _lMid = f.Band2; _mid = f.Band3;
            _hMid = f.Band4; _pres = f.Band5; _bril = f.Band6; _air = f.Band7;
            _brightness = f.Brightness; _bloomIntensity = f.BloomIntensity;
            _beamIntensity = f.BeamIntensity; _dynamicLightIntensity = f.DynamicLightIntensity;
            _ambientLightIntensity = f.AmbientLightIntensity; _effectIntensity = f.EffectIntensity;
            _movementIntensity = f.MovementIntensity;
            _stereoBalance = f.StereoBalance; _stereoWidth = f.StereoWidth; _hue = f.BaseHue;
            _leftEnergy = f.LeftEnergy; _rightEnergy = f.RightEnergy;
            _phase = f.PhaseCorrelation; _anticip = f.BeatAnticipation; _clarity = f.SpectralClarity;
            _audioFirstSample = false;
        } else {
            // Beat, kick, transient and anticipation use release 0.2. Bands, envelope, phase and
            // clarity use 0.12, and lighting, stereo and hue values use 0.08.
            _beatIntensity    = SineDecay(_beatIntensity, f.BeatIntensity, kickRelease);
            _kickLevel        = SineDecay(_kickLevel, f.KickLevel, kickRelease);
            _transient        = SineDecay(_transient, f.Transient, kickRelease);
            _env              = SineDecay(_env, f.Envelope, audioRelease);
            _overall          = SineDecay(_overall, f.Overall, audioRelease);
            _sub              = SineDecay(_sub, f.Band0, audioRelease);
            _bass             = SineDecay(_bass, f.Band1, audioRelease);
            _lMid             = SineDecay(_lMid, f.Band2, audioRelease);
            _mid              = SineDecay(_mid, f.Band3, audioRelease);
            _hMid             = SineDecay(_hMid, f.Band4, audioRelease);
            _pres             = SineDecay(_pres, f.Band5, audioRelease);
            _bril             = SineDecay(_bril, f.Band6, audioRelease);
            _air              = SineDecay(_air, f.Band7, audioRelease);
            // A plain 15% blend per call, the same in both directions, unlike SineDecay.
            _leftEnergy += (f.LeftEnergy - _leftEnergy) * 0.15f;
            _rightEnergy += (f.RightEnergy - _rightEnergy) * 0.15f;
            _brightness       = SineDecay(_brightness, f.Brightness, decayRelease);
            _bloomIntensity   = SineDecay(_bloomIntensity, f.BloomIntensity, decayRelease);
            _beamIntensity    = SineDecay(_beamIntensity, f.BeamIntensity, decayRelease);
            _dynamicLightIntensity = SineDecay(_dynamicLightIntensity, f.DynamicLightIntensity, decayRelease);
            _ambientLightIntensity = SineDecay(_ambientLightIntensity, f.AmbientLightIntensity, decayRelease);
            _effectIntensity  = SineDecay(_effectIntensity, f.EffectIntensity, decayRelease);
            _movementIntensity = SineDecay(_movementIntensity, f.MovementIntensity, decayRelease);
            _stereoBalance    = SineDecay(_stereoBalance, f.StereoBalance, decayRelease);
            _stereoWidth      = SineDecay(_stereoWidth, f.StereoWidth, decayRelease);
            _hue              = DecayHue(_hue, f.BaseHue, decayRelease);
            _phase            = SineDecay(_phase, f.PhaseCorrelation, audioRelease);
            _anticip          = SineDecay(_anticip, f.BeatAnticipation, kickRelease);
            _clarity          = SineDecay(_clarity, f.SpectralClarity, audioRelease);
        }

        // BPM, confidence, the RGB channels, section hue values, phrase beat, color pulse and
        // section come from the frame unsmoothed.
        return new AudioUBO
        {
            Beat = _beatIntensity, Trans = _transient,
            Env = _env, Overall = _overall,
            Sub = _sub, Bass = _bass, LMid = _lMid, Mid = _mid,
            HMid = _hMid, Pres = _pres, Bril = _bril, Air = _air,
            StereoLR = new Vector2(_leftEnergy, _rightEnergy),
            Balance = _stereoBalance, Width = _stereoWidth, Phase = _phase,
            Anticip = _anticip, _pad0 = 0f, _pad1 = 0f,
            BPM = f.BPM, Conf = f.TempoConfidence, KickWeight = _kickLevel,
            MoveSpeed = _movementIntensity,
            ColorPrimary = new Vector4(f.ColorR, f.ColorG, f.ColorB, _hue),
            ColorSecondary = new Vector4(f.Color2R, f.Color2G, f.Color2B, f.SectionHueCenter),
            ColorTertiary = new Vector4(f.Color3R, f.Color3G, f.Color3B, f.SectionHueRange),
            VisualModifiers = new Vector4(
                _brightness,
                _beamIntensity,
                _bloomIntensity,
                _ambientLightIntensity),
            SystemState = new Vector4(
                f.PhraseBeat,
                _effectIntensity,
                f.ColorPulse,
                f.Section),
        };
    }

    // Hue decay uses shortest wrap direction so recoloring does not swing backward through HSV.
    private void SmoothGraph(ref AudioUBO audioUBO, RenderGraph g)
    {
        // 0.06 is the smallest of the three, so fields using slowDecay move the least per call.
        const float quickDecay = 0.18f;
        const float gentleDecay = 0.12f;
        const float slowDecay = 0.06f;

        // Has its own first-sample flag, and the first call replaces the initial 1 values of
        // intensity, speed and zoom.
        if (_graphFirstSample) {
            _outputIntensity = g.Intensity; _pulse = g.Pulse; _accent = g.Accent;
            _colorShift = g.ColorShift; _speed = g.Speed; _zoom = g.Zoom; _feedback = g.Feedback;
            _graphFirstSample = false;
        } else {
            _outputIntensity = SineDecay(_outputIntensity, g.Intensity, slowDecay);
            _pulse           = SineDecay(_pulse, g.Pulse, quickDecay);
            _accent          = SineDecay(_accent, g.Accent, gentleDecay);
            _colorShift      = DecayHue(_colorShift, g.ColorShift, slowDecay);
            _speed           = SineDecay(_speed, g.Speed, slowDecay);
            _zoom            = SineDecay(_zoom, g.Zoom, slowDecay);
            _feedback        = SineDecay(_feedback, g.Feedback, slowDecay);
        }

        var rawBrightness = audioUBO.VisualModifiers.X;
        // Maps raw 0 to 0.05 and raw 1 to 0.7, then scales by intensity clamped to 0..4. For
        // example, raw 1 with intensity 1.5 gives 1.05.
        var brightness = 0.05f + rawBrightness * 0.65f;
        audioUBO.VisualModifiers = new Vector4(
            brightness * Math.Clamp(_outputIntensity, 0f, 4f),
            audioUBO.VisualModifiers.Y + _accent * 0.5f,
            audioUBO.VisualModifiers.Z + _pulse * 0.6f,
            audioUBO.VisualModifiers.W);

        // With both hues in [0, 1), the sum stays below 2, and the modulo brings it back into
        // range.
        audioUBO.ColorPrimary = new Vector4(
            audioUBO.ColorPrimary.X, audioUBO.ColorPrimary.Y, audioUBO.ColorPrimary.Z,
            (audioUBO.ColorPrimary.W + _colorShift) % 1f);

        audioUBO.MoveSpeed *= _speed;
        // Averages section with feedback: feedback 0.4 and section 2 give 0.2 + 1.0 = 1.2, which
        // is clamped to 1.
        audioUBO.SystemState = new Vector4(
            audioUBO.SystemState.X, audioUBO.SystemState.Y, audioUBO.SystemState.Z,
            Math.Clamp(_feedback * 0.5f + audioUBO.SystemState.W * 0.5f, 0f, 1f));
    }

    private float _pulse, _accent, _colorShift, _feedback;
    private float _outputIntensity = 1f, _speed = 1f, _zoom = 1f;
    private bool _graphFirstSample = true;
}
