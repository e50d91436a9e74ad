using System;

namespace StageSimWASAPI.DSP;

/// <summary>A block processor: prepared once for a rate and block size, then fed blocks.</summary>
public interface IDspModule
{
    void Prepare(double sampleRate, int maxBlockSize);
    void Process(ReadOnlySpan<float> input, Span<float> output);
    void Reset();
}
