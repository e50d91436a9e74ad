/*
 * Per sample, the level in dB above the threshold becomes a target gain reduction, which is
 * smoothed into _reductionDb and applied together with the makeup gain. _reductionDb carries over
 * between blocks until Reset, and the constructor prepares for 48 kHz so Process works before any
 * Prepare call.
 */
using System;

namespace StageSimWASAPI.DSP;

/// <summary>
/// Feed-forward compressor: above thresholdDb the level rises only 1/ratio as fast, with a soft knee
/// kneeDb wide; the gain reduction moves at attackMs and releaseMs; makeupGainDb is added after.
/// </summary>
public sealed class Compressor : IDspModule
{
    private readonly float _thresholdDb, _ratio, _attackMs, _releaseMs, _makeupGainDb, _kneeDb;
    private float _attackCoeff, _releaseCoeff, _reductionDb;

    public Compressor(float thresholdDb, float ratio, float attackMs, float releaseMs, float makeupGainDb, float kneeDb)
    {
        _thresholdDb = thresholdDb;
        _ratio = ratio;
        _attackMs = attackMs;
        _releaseMs = releaseMs;
        _makeupGainDb = makeupGainDb;
        _kneeDb = kneeDb;
        Prepare(48000, 0);
    }

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        // Per-sample smoothing factor: 10 ms at 48000 Hz gives exp(-1/480), about 0.998.
        _attackCoeff = (float)Math.Exp(-1000.0 / (_attackMs * sampleRate));
        _releaseCoeff = (float)Math.Exp(-1000.0 / (_releaseMs * sampleRate));
    }

    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        float slope = 1f - 1f / _ratio;
        for (int i = 0; i < input.Length; i++)
        {
            // The 1e-10 keeps the log finite on silent samples.
            float over = 20f * MathF.Log10(Math.Abs(input[i]) + 1e-10f) - _thresholdDb;
            float target;
            // Inside the knee, a quadratic rises from 0 at -kneeDb/2 to slope*kneeDb/2 at
            // +kneeDb/2; ratio 4, knee 6 and over 0 give 0.5625 dB.
            if (2f * Math.Abs(over) <= _kneeDb)
                target = slope * (over + _kneeDb / 2f) * (over + _kneeDb / 2f) / (2f * _kneeDb);
            else
                target = over > 0f ? slope * over : 0f;

            // A larger target reduction is approached at the attack rate, a smaller one at the
            // release rate.
            float coeff = target > _reductionDb ? _attackCoeff : _releaseCoeff;
            _reductionDb = target + (_reductionDb - target) * coeff;
            output[i] = input[i] * MathF.Pow(10f, (_makeupGainDb - _reductionDb) / 20f);
        }
    }

    public void Reset() => _reductionDb = 0f;
}
