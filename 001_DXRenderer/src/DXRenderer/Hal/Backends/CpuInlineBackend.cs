using System.Diagnostics;
using System.Numerics.Tensors;

namespace DXRenderer.Hal.Backends;

/// <summary>
/// Inline fallback — always runnable (min floor on the capability ladder, so pipelines always make progress).
/// Runs 3 tasks: SpectrumProcess, BandExtract, FluxCentroid.
/// Derived backends (AVX, Pool) re-implement SpectrumProcess — this is the scalar reference floor.
/// </summary>
public class CpuInlineBackend : IComputeBackend
{
    public virtual ComputeBackend Kind => ComputeBackend.CpuInline;
    public virtual bool CanRun(ComputeTask task) => true;

    /// <summary>
    /// Timing covers only the task body, so DurationMs excludes the allocation of the result
    /// object.
    /// </summary>
    public ComputeResult Run(ComputeTask task, ComputePayload payload)
    {
        var sw = Stopwatch.StartNew();
        float[] output = task switch
        {
            ComputeTask.SpectrumProcess => SpectrumProcess(payload),
            ComputeTask.BandExtract => BandExtract(payload),
            ComputeTask.FluxCentroid => FluxCentroid(payload),
            _ => throw new NotSupportedException($"{task}: no backend available"),
        };
        return new ComputeResult
        {
            Output = output, Backend = Kind, DurationMs = sw.Elapsed.TotalMilliseconds,
            Task = task, Width = payload.Width, Height = payload.Height,
        };
    }

    /// <summary>SpectrumProcess: Input spectrum → Log10(x * Params[0] + 1), i.e. slope + log10.</summary>
    protected virtual float[] SpectrumProcess(ComputePayload p)
    {
        float slope = p.Params is { Length: > 0 } ? p.Params[0] : 1f;
        var r = new float[p.Input.Length];
        for (int i = 0; i < p.Input.Length; i++)
            r[i] = MathF.Log10(p.Input[i] * slope + 1f);
        return r;
    }

    /// <summary>BandExtract: Params[0..7] = low bin indices, Params[8..15] = high bin indices → average each band's energy.</summary>
    protected virtual float[] BandExtract(ComputePayload p)
    {
        if (p.Params is null || p.Params.Length < 16)
            throw new ArgumentException("BandExtract needs 16 params: lo[0..7], hi[8..15].");
        var r = new float[8];
        for (int b = 0; b < 8; b++)
        {
            // Indices are truncated from floats and clamped so each band stays inside Input and
            // spans at least one bin.
            int lo = Math.Clamp((int)p.Params[b], 0, p.Input.Length - 1);
            // E.g. lo 4, hi 2 on a 512-bin input clamps hi to 5, averaging bin 4 alone. An empty
            // Input makes the lo clamp range invalid and throws.
            int hi = Math.Clamp((int)p.Params[8 + b], lo + 1, p.Input.Length);
            float sum = 0;
            for (int i = lo; i < hi; i++) sum += p.Input[i];
            r[b] = sum / (hi - lo);
        }
        return r;
    }

    /// <summary>FluxCentroid: Input is the current spectrum, Input2 is the previous one.
    /// Output: (positive_flux, centroid) — summed positive change as an onset signal, and spectral centroid
    /// (weighted avg bin index, scaled by Params[0]).</summary>
    protected virtual float[] FluxCentroid(ComputePayload p)
    {
        // Without a previous spectrum every positive bin counts fully as flux; a shorter previous
        // one treats missing bins as 0.
        var prev = p.Input2 ?? new float[p.Input.Length];
        float slope = p.Params is { Length: > 0 } ? p.Params[0] : 1f;
        float flux = 0, sumW = 0, sum = 0;
        for (int i = 0; i < p.Input.Length; i++)
        {
            float cur = p.Input[i];
            float diff = cur - (i < prev.Length ? prev[i] : 0f);
            if (diff > 0) flux += diff;     // half-wave: only positive flux reads as an "onset"
            // Centroid scales bin index by slope; e.g. bins 0..2 with values 1,1,2 and slope 1
            // give (0+1+4)/4 = 1.25.
            sumW += i * slope * cur; sum += cur;
        }
        // Total energy at or below 0.001 reports a centroid of 0, avoiding a divide by near zero.
        return new[] { flux, sum > 1e-3f ? sumW / sum : 0f };
    }
}
