/*
 * Holds a Hann window of fixed length, computed once in the constructor, and multiplies samples by
 * it either into a separate output or in place; THDMeter uses it to taper a block before its FFT.
 */
using System;

namespace StageSimWASAPI.DSP;

public sealed class HannWindow : IDspModule
{
    private readonly float[] _coefficients;
    private readonly int _size;
    private double _sampleRate;

    public int Size => _size;

    public HannWindow(int size)
    {
        _size = size;
        _coefficients = new float[size];
        CalculateCoefficients();
    }

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        _sampleRate = sampleRate;
    }

    /// <summary>
    /// Only the first min(input length, size) samples are written; any further output samples keep
    /// their old values.
    /// </summary>
    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        int len = Math.Min(input.Length, _size);
        for (int i = 0; i < len; i++)
        {
            output[i] = input[i] * _coefficients[i];
        }
    }

    public void ApplyInPlace(Span<float> buffer)
    {
        int len = Math.Min(buffer.Length, _size);
        for (int i = 0; i < len; i++)
        {
            buffer[i] *= _coefficients[i];
        }
    }

    public void Reset() { }

    /// <summary>
    /// Symmetric form 0.5 − 0.5·cos(2πi/(N−1)): both ends are 0. Example with N = 5: 0, 0.5, 1,
    /// 0.5, 0.
    /// </summary>
    private void CalculateCoefficients()
    {
        int N = _size;
        for (int i = 0; i < N; i++)
        {
            _coefficients[i] = 0.5f - 0.5f * MathF.Cos(2.0f * MathF.PI * i / (N - 1));
        }
    }
}
