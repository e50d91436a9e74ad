/*
 * Estimates the total harmonic distortion of one block while passing the audio through unchanged.
 * It zero-pads or trims the block to the FFT size, applies a Hann window and gets bin magnitudes
 * from the FFT. It then takes the strongest bin as the fundamental and compares the power at its
 * integer multiples against it.
 */
using System;

namespace StageSimWASAPI.DSP;

public sealed class THDMeter : IDspModule
{
    private readonly FFT _fft;
    private readonly HannWindow _window;
    private readonly float[] _fftInput;
    private readonly float[] _magnitudes;
    private double _sampleRate;
    private float _thdPercentage;

    public float THDPercentage
    {
        get => _thdPercentage;
        private set => _thdPercentage = value;
    }

    public THDMeter(int fftSize = 2048)
    {
        _fft = new FFT(fftSize);
        _window = new HannWindow(fftSize);
        _fftInput = new float[fftSize];
        // Half the FFT size: one entry per bin below half the sample rate.
        _magnitudes = new float[fftSize / 2];
    }

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        _sampleRate = sampleRate;
        _fft.Prepare(sampleRate, maxBlockSize);
        _window.Prepare(sampleRate, maxBlockSize);
    }

    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        if (output.Length > 0)
        {
            input.CopyTo(output);
        }

        // Only the first fftSize samples are analysed. A shorter block is zero-padded so samples
        // from the previous block don't leak into the spectrum.
        int len = Math.Min(input.Length, _fftInput.Length);
        input.Slice(0, len).CopyTo(_fftInput);
        if (len < _fftInput.Length)
        {
            Array.Clear(_fftInput, len, _fftInput.Length - len);
        }

        _window.ApplyInPlace(_fftInput);
        _fft.Process(_fftInput, _magnitudes);

        int fundamentalBin = FindFundamentalBin();
        if (fundamentalBin <= 0)
        {
            THDPercentage = 0.0f;
            return;
        }

        float fundamentalPower = _magnitudes[fundamentalBin] * _magnitudes[fundamentalBin];
        if (fundamentalPower < 1e-20f)
        {
            THDPercentage = 0.0f;
            return;
        }

        float harmonicSumSq = 0.0f;
        // Harmonic h lies at bin fundamentalBin·h. For example, a fundamental at bin 10 sums bins
        // 20, 30 … 1020 when there are 1024 magnitudes. The result is √(Σharmonic² /
        // fundamental²)·100.
        for (int h = 2; fundamentalBin * h < _magnitudes.Length; h++)
        {
            float hMag = _magnitudes[fundamentalBin * h];
            harmonicSumSq += hMag * hMag;
        }

        THDPercentage = MathF.Sqrt(harmonicSumSq / fundamentalPower) * 100.0f;
    }

    public void Reset()
    {
        THDPercentage = 0.0f;
        Array.Clear(_fftInput, 0, _fftInput.Length);
        Array.Clear(_magnitudes, 0, _magnitudes.Length);
    }

    /// <summary>
    /// Needs the sample rate set by Prepare. The 20 Hz lower limit rounds down to a bin: with 2048
    /// points at 48 kHz it is (int)0.85 = 0, so the search starts at bin 0. The upper limit works
    /// out to fftSize/2, and the method returns 0 when no bin exceeds 0.
    /// </summary>
    private int FindFundamentalBin()
    {
        float maxMag = 0.0f;
        int maxBin = 0;
        int minBin = (int)(20.0 * _fft.Size / _sampleRate);
        int maxBinRef = (int)(_sampleRate / 2.0 * _fft.Size / _sampleRate);

        for (int i = minBin; i < maxBinRef && i < _magnitudes.Length; i++)
        {
            if (_magnitudes[i] > maxMag)
            {
                maxMag = _magnitudes[i];
                maxBin = i;
            }
        }

        return maxBin;
    }
}
