using System;

namespace StageSimWASAPI.DSP;

/// <summary>
/// Noise gate. It opens when the level rises openThresholdDb above thresholdDb and closes when it
/// falls below thresholdDb; closed, it attenuates by rangeDb. The gain moves at attackMs while
/// opening and releaseMs while closing.
/// </summary>
public sealed class Gate : IDspModule
{
    private readonly float _closeLevel, _openLevel, _closedGain, _attackMs, _releaseMs;
    private float _attackCoeff, _releaseCoeff, _envelope, _gain;
    private bool _open;

    public Gate(float thresholdDb, float openThresholdDb, float attackMs, float releaseMs, float rangeDb)
    {
        _closeLevel = MathF.Pow(10f, thresholdDb / 20f);
        _openLevel = MathF.Pow(10f, (thresholdDb + openThresholdDb) / 20f);
        _closedGain = MathF.Pow(10f, rangeDb / 20f);
        _attackMs = attackMs;
        _releaseMs = releaseMs;
        Prepare(48000, 0);
        Reset();
    }

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        _attackCoeff = (float)Math.Exp(-1000.0 / (_attackMs * sampleRate));
        _releaseCoeff = (float)Math.Exp(-1000.0 / (_releaseMs * sampleRate));
    }

    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int i = 0; i < input.Length; i++)
        {
            // Peak envelope: jumps up at once, falls at the release rate.
            float level = Math.Abs(input[i]);
            _envelope = level > _envelope ? level : _envelope * _releaseCoeff;
            if (!_open && _envelope > _openLevel) _open = true;
            else if (_open && _envelope < _closeLevel) _open = false;

            float target = _open ? 1f : _closedGain;
            float coeff = target > _gain ? _attackCoeff : _releaseCoeff;
            _gain = target + (_gain - target) * coeff;
            output[i] = input[i] * _gain;
        }
    }

    public void Reset()
    {
        _envelope = 0f;
        _open = false;
        _gain = _closedGain;
    }
}
