/*
 * Measures how alike two channels are over one block; the mono Process path just copies audio
 * through.
 */
using System;

namespace StageSimWASAPI.DSP;

public sealed class PhaseCorrelator : IDspModule
{
    private float _correlation;
    private double _sampleRate;

    public float Correlation => _correlation;

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        _sampleRate = sampleRate;
    }

    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        if (output.Length > 0)
        {
            input.CopyTo(output);
        }
    }

    /// <summary>
    /// Computes Σlr / √(Σl²·Σr²) over the shorter channel's length, without removing the mean.
    /// Identical channels give +1 and an inverted copy gives −1, while an all-zero channel on
    /// either side gives 0. The clamp absorbs rounding past ±1, and the result is per block, not
    /// smoothed.
    /// </summary>
    public float ProcessStereo(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        int len = Math.Min(left.Length, right.Length);
        if (len == 0) return 0.0f;

        float sumLR = 0.0f;
        float sumLL = 0.0f;
        float sumRR = 0.0f;

        for (int i = 0; i < len; i++)
        {
            float l = left[i];
            float r = right[i];
            sumLR += l * r;
            sumLL += l * l;
            sumRR += r * r;
        }

        if (sumLL > 0.0f && sumRR > 0.0f)
        {
            _correlation = Math.Clamp(sumLR / (MathF.Sqrt(sumLL * sumRR)), -1.0f, 1.0f);
        }
        else
        {
            _correlation = 0.0f;
        }

        return _correlation;
    }

    public void Reset()
    {
        _correlation = 0.0f;
    }
}
