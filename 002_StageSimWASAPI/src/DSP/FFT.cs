using System;

namespace StageSimWASAPI.DSP;

/// <summary>
/// Magnitude spectrum of a real block of Size samples (a power of two), unwindowed: the caller
/// windows. Magnitudes are scaled by 2/Size, so a full-scale sine on a bin reads 1 there.
/// </summary>
public sealed class FFT : IDspModule
{
    private readonly float[] _re, _im;

    public int Size { get; }

    public FFT(int size)
    {
        Size = size;
        _re = new float[size];
        _im = new float[size];
    }

    public void Prepare(double sampleRate, int maxBlockSize) { }

    /// <summary>Fills magnitudes[0..Size/2) from input[0..Size).</summary>
    public void Process(ReadOnlySpan<float> input, Span<float> magnitudes)
    {
        input.Slice(0, Size).CopyTo(_re);
        Array.Clear(_im, 0, Size);

        // Bit-reversal permutation, then in-place radix-2 butterflies.
        for (int i = 0, j = 0; i < Size - 1; i++)
        {
            if (i < j) { (_re[i], _re[j]) = (_re[j], _re[i]); }
            int k = Size >> 1;
            while (k <= j) { j -= k; k >>= 1; }
            j += k;
        }
        for (int len = 2; len <= Size; len <<= 1)
        {
            double angle = -2.0 * Math.PI / len;
            for (int k = 0; k < len / 2; k++)
            {
                float wRe = (float)Math.Cos(angle * k), wIm = (float)Math.Sin(angle * k);
                for (int i = k; i < Size; i += len)
                {
                    int v = i + len / 2;
                    float vRe = wRe * _re[v] - wIm * _im[v];
                    float vIm = wRe * _im[v] + wIm * _re[v];
                    _re[v] = _re[i] - vRe; _im[v] = _im[i] - vIm;
                    _re[i] += vRe; _im[i] += vIm;
                }
            }
        }

        int half = Math.Min(Size / 2, magnitudes.Length);
        for (int i = 0; i < half; i++)
            magnitudes[i] = MathF.Sqrt(_re[i] * _re[i] + _im[i] * _im[i]) * 2f / Size;
    }

    public void Reset() { }
}
