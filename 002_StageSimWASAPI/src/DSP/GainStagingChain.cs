/*
 * Runs a mono block through a fixed series of processors: an input trim, eight gates whose
 * thresholds rise from -66 dB to -12 dB while their ranges shrink from -60 dB to -3 dB, two
 * compressors, a 20:1 compressor used as a limiter, then a makeup gain. Two scratch buffers swap
 * roles after each stage, so every stage reads the previous stage's output. Each stage's gain
 * reduction is measured by comparing RMS before and after it, and a smoothed peak of the final
 * output feeds OutputLevelDb. The public instance owns a second, mono-only chain for the left
 * channel, and Prepare, Reset and UpdateGains forward to it.
 */
using System;

namespace StageSimWASAPI.DSP;

public sealed class GainStagingChain : IDspModule
{
    private readonly Gate _gate1;
    private readonly Gate _gate2;
    private readonly Gate _gate3;
    private readonly Gate _gate4;
    private readonly Gate _gate5;
    private readonly Gate _gate6;
    private readonly Gate _gate7;
    private readonly Gate _gate8;

    private readonly Compressor _comp1;
    private readonly Compressor _comp2;
    /// <summary>
    /// Same Compressor type as the two stages before it; the constructor's -3 dB threshold, 20:1
    /// ratio and 0.5 ms attack make it act as the limiter.
    /// </summary>
    private readonly Compressor _limiter;
    // ProcessStereo runs the left channel through this chain of its own; null inside that chain.
    private readonly GainStagingChain? _leftChain;

    /// <summary>
    /// Linear factors that Process actually applies. Only the constructor and UpdateGains write
    /// them, so changing InputTrimDb or MakeupGainDb has no effect until UpdateGains runs.
    /// </summary>
    private float _signalGainLinear;
    private float _makeupGainLinear;

    /// <summary>
    /// Ping-pong scratch buffers. Prepare sizes them to maxBlockSize, and Process regrows them when
    /// a longer block arrives.
    /// </summary>
    private float[]? _tempA;
    private float[]? _tempB;

    private float _inputTrimDb;
    private float _makeupGainDb;
    /// <summary>
    /// Reduction measured on the last processed block for each stage, in dB; a positive value means
    /// the stage lowered the RMS level.
    /// </summary>
    private float _gate1ReductionDb;
    private float _gate2ReductionDb;
    private float _gate3ReductionDb;
    private float _gate4ReductionDb;
    private float _gate5ReductionDb;
    private float _gate6ReductionDb;
    private float _gate7ReductionDb;
    private float _gate8ReductionDb;
    private float _comp1ReductionDb;
    private float _comp2ReductionDb;
    private float _limiterReductionDb;
    private float _outputLevelDb;

    /// <summary>
    /// Setting either dB value only stores it; UpdateGains converts it to the linear factor that
    /// Process uses.
    /// </summary>
    public float InputTrimDb { get => _inputTrimDb; set => _inputTrimDb = value; }
    public float MakeupGainDb { get => _makeupGainDb; set => _makeupGainDb = value; }

    public float Gate1ReductionDb { get => _gate1ReductionDb; private set => _gate1ReductionDb = value; }
    public float Gate2ReductionDb { get => _gate2ReductionDb; private set => _gate2ReductionDb = value; }
    public float Gate3ReductionDb { get => _gate3ReductionDb; private set => _gate3ReductionDb = value; }
    public float Gate4ReductionDb { get => _gate4ReductionDb; private set => _gate4ReductionDb = value; }
    public float Gate5ReductionDb { get => _gate5ReductionDb; private set => _gate5ReductionDb = value; }
    public float Gate6ReductionDb { get => _gate6ReductionDb; private set => _gate6ReductionDb = value; }
    public float Gate7ReductionDb { get => _gate7ReductionDb; private set => _gate7ReductionDb = value; }
    public float Gate8ReductionDb { get => _gate8ReductionDb; private set => _gate8ReductionDb = value; }

    public float Comp1ReductionDb { get => _comp1ReductionDb; private set => _comp1ReductionDb = value; }
    public float Comp2ReductionDb { get => _comp2ReductionDb; private set => _comp2ReductionDb = value; }
    public float LimiterReductionDb { get => _limiterReductionDb; private set => _limiterReductionDb = value; }

    public float OutputLevelDb { get => _outputLevelDb; private set => _outputLevelDb = value; }

    /// <summary>
    /// The public constructor always builds the stereo form, which carries the left-channel chain.
    /// </summary>
    public GainStagingChain() : this(true) { }

    /// <summary>
    /// With stereo false no inner chain is created, which stops the nesting after one level.
    /// </summary>
    private GainStagingChain(bool stereo)
    {
        // Each later gate opens at a higher threshold, cuts less when closed and releases faster.
        _gate1 = new Gate(thresholdDb: -66.0f, openThresholdDb: 6.0f, attackMs: 1.0f, releaseMs: 250.0f, rangeDb: -60.0f);
        _gate2 = new Gate(thresholdDb: -57.0f, openThresholdDb: 5.0f, attackMs: 1.5f, releaseMs: 200.0f, rangeDb: -36.0f);
        _gate3 = new Gate(thresholdDb: -48.0f, openThresholdDb: 4.0f, attackMs: 2.0f, releaseMs: 150.0f, rangeDb: -24.0f);
        _gate4 = new Gate(thresholdDb: -39.0f, openThresholdDb: 4.0f, attackMs: 2.5f, releaseMs: 120.0f, rangeDb: -18.0f);
        _gate5 = new Gate(thresholdDb: -30.0f, openThresholdDb: 3.0f, attackMs: 3.0f, releaseMs: 100.0f, rangeDb: -12.0f);
        _gate6 = new Gate(thresholdDb: -24.0f, openThresholdDb: 3.0f, attackMs: 4.0f, releaseMs: 80.0f, rangeDb: -9.0f);
        _gate7 = new Gate(thresholdDb: -18.0f, openThresholdDb: 2.0f, attackMs: 5.0f, releaseMs: 60.0f, rangeDb: -6.0f);
        _gate8 = new Gate(thresholdDb: -12.0f, openThresholdDb: 2.0f, attackMs: 5.0f, releaseMs: 40.0f, rangeDb: -3.0f);

        _comp1 = new Compressor(thresholdDb: -24.0f, ratio: 2.5f, attackMs: 30.0f, releaseMs: 300.0f, makeupGainDb: 8.0f, kneeDb: 0.0f);
        _comp2 = new Compressor(thresholdDb: -12.0f, ratio: 3.0f, attackMs: 10.0f, releaseMs: 150.0f, makeupGainDb: 4.0f, kneeDb: 0.0f);
        _limiter = new Compressor(thresholdDb: -3.0f, ratio: 20.0f, attackMs: 0.5f, releaseMs: 50.0f, makeupGainDb: 2.0f, kneeDb: 0.0f);

        InputTrimDb = 0.0f;
        MakeupGainDb = 3.0f;

        _signalGainLinear = 1.0f;
        // Matches the default MakeupGainDb of 3 dB: 10^(3/20) ≈ 1.413, so output is lifted even
        // before UpdateGains is called, while the input trim starts at unity.
        _makeupGainLinear = MathF.Pow(10.0f, 3.0f / 20.0f);
        if (stereo) _leftChain = new GainStagingChain(false);
    }

    public void Prepare(double sampleRate, int maxBlockSize)
    {
        _gate1.Prepare(sampleRate, maxBlockSize);
        _gate2.Prepare(sampleRate, maxBlockSize);
        _gate3.Prepare(sampleRate, maxBlockSize);
        _gate4.Prepare(sampleRate, maxBlockSize);
        _gate5.Prepare(sampleRate, maxBlockSize);
        _gate6.Prepare(sampleRate, maxBlockSize);
        _gate7.Prepare(sampleRate, maxBlockSize);
        _gate8.Prepare(sampleRate, maxBlockSize);

        _comp1.Prepare(sampleRate, maxBlockSize);
        _comp2.Prepare(sampleRate, maxBlockSize);
        _limiter.Prepare(sampleRate, maxBlockSize);
        _leftChain?.Prepare(sampleRate, maxBlockSize);

        // Allocating here at maxBlockSize keeps Process from allocating on the audio path for
        // blocks up to that size.
        _tempA = new float[maxBlockSize];
        _tempB = new float[maxBlockSize];
    }

    /// <summary>
    /// Returns 20·log10(RMS before / RMS after), summing over before's length. The 1e-10 added to
    /// each RMS keeps silence finite, so two silent blocks give 0 dB. Example: an RMS of 0.5 in and
    /// 0.25 out gives 20·log10(2) ≈ 6.02 dB.
    /// </summary>
    private static float ComputeGainReduction(ReadOnlySpan<float> before, ReadOnlySpan<float> after)
    {
        float beforeRms = 0.0f;
        float afterRms = 0.0f;

        for (int i = 0; i < before.Length; i++)
        {
            beforeRms += before[i] * before[i];
            afterRms += after[i] * after[i];
        }

        beforeRms = MathF.Sqrt(beforeRms / before.Length) + 1e-10f;
        afterRms = MathF.Sqrt(afterRms / after.Length) + 1e-10f;

        return 20.0f * MathF.Log10(beforeRms / afterRms);
    }

    /// <summary>
    /// output must hold at least as many samples as input. An empty input returns at once, leaving
    /// output and every meter unchanged.
    /// </summary>
    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        int length = input.Length;
        if (length == 0) return;

        // A block longer than any seen so far, or a call before Prepare, reallocates both buffers,
        // so that call allocates.
        if (_tempA == null || _tempA.Length < length)
        {
            _tempA = new float[length];
            _tempB = new float[length];
        }

        Span<float> bufA = _tempA.AsSpan(0, length);
        Span<float> bufB = _tempB!.AsSpan(0, length);

        for (int i = 0; i < length; i++)
        {
            bufA[i] = input[i] * _signalGainLinear;
        }

        _gate1.Process(bufA, bufB);
        Gate1ReductionDb = ComputeGainReduction(bufA, bufB);
        // This swaps the span variables, not the data. bufA then holds this stage's output for the
        // next stage, and bufB is free to be overwritten. The same swap follows every stage up to
        // the second compressor.
        Span<float> swap = bufA; bufA = bufB; bufB = swap;

        _gate2.Process(bufA, bufB);
        Gate2ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate3.Process(bufA, bufB);
        Gate3ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate4.Process(bufA, bufB);
        Gate4ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate5.Process(bufA, bufB);
        Gate5ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate6.Process(bufA, bufB);
        Gate6ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate7.Process(bufA, bufB);
        Gate7ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _gate8.Process(bufA, bufB);
        Gate8ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _comp1.Process(bufA, bufB);
        Comp1ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        _comp2.Process(bufA, bufB);
        Comp2ReductionDb = ComputeGainReduction(bufA, bufB);
        swap = bufA; bufA = bufB; bufB = swap;

        // The limiter writes straight into output, so no swap follows. Makeup gain is then applied
        // in place and is not counted in LimiterReductionDb.
        _limiter.Process(bufA, output);
        LimiterReductionDb = ComputeGainReduction(bufA, output);

        for (int i = 0; i < length; i++)
        {
            output[i] *= _makeupGainLinear;
        }

        float peak = 0.0f;
        for (int i = 0; i < length; i++)
        {
            peak = MathF.Max(peak, MathF.Abs(output[i]));
        }

        // Per-block meter ballistics: a louder peak is approached at 30% of the gap and a quieter
        // one at 2%. Example: starting from 0, a block peaking at 1.0 gives 0.3 (about -10.5 dB),
        // and a following silent block takes it to 0.294.
        if (peak > _smoothPeak)
        {
            _smoothPeak += (peak - _smoothPeak) * 0.3f;
        }
        else
        {
            _smoothPeak += (peak - _smoothPeak) * 0.02f;
        }

        // The 1e-10 floor keeps log10 finite, so fully silent output settles toward -200 dB.
        OutputLevelDb = 20.0f * MathF.Log10(_smoothPeak + 1e-10f);
    }

    /// <summary>
    /// Smoothed peak carried between blocks; only Process and Reset change it.
    /// </summary>
    private float _smoothPeak;

    public void ProcessStereo(ReadOnlySpan<float> leftIn, ReadOnlySpan<float> rightIn, Span<float> leftOut, Span<float> rightOut)
    {
        // Each channel has its own gates, compressors and meter, so one channel's level never moves
        // the other's gain; the reported levels are the right channel's.
        _leftChain!.Process(leftIn, leftOut);
        Process(rightIn, rightOut);
    }

    /// <summary>
    /// Clears the state of every stage, the left chain and all meters. OutputLevelDb reads -60 dB
    /// afterwards, while the next block builds the smoothed peak up from 0.
    /// </summary>
    public void Reset()
    {
        _gate1.Reset();
        _gate2.Reset();
        _gate3.Reset();
        _gate4.Reset();
        _gate5.Reset();
        _gate6.Reset();
        _gate7.Reset();
        _gate8.Reset();
        _comp1.Reset();
        _comp2.Reset();
        _limiter.Reset();
        _leftChain?.Reset();

        _smoothPeak = 0.0f;
        Gate1ReductionDb = Gate2ReductionDb = Gate3ReductionDb = Gate4ReductionDb = 0.0f;
        Gate5ReductionDb = Gate6ReductionDb = Gate7ReductionDb = Gate8ReductionDb = 0.0f;
        Comp1ReductionDb = Comp2ReductionDb = LimiterReductionDb = 0.0f;
        OutputLevelDb = -60.0f;
    }

    /// <summary>
    /// Converts dB to linear with 10^(dB/20); for example, -6 dB gives ≈ 0.501. The left chain
    /// receives the linear values directly, so its own InputTrimDb and MakeupGainDb properties are
    /// not read.
    /// </summary>
    public void UpdateGains()
    {
        _signalGainLinear = MathF.Pow(10.0f, InputTrimDb / 20.0f);
        _makeupGainLinear = MathF.Pow(10.0f, MakeupGainDb / 20.0f);
        if (_leftChain != null) { _leftChain._signalGainLinear = _signalGainLinear; _leftChain._makeupGainLinear = _makeupGainLinear; }
    }
}
