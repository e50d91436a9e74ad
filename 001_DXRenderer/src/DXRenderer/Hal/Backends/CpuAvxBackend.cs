using System.Numerics.Tensors;

namespace DXRenderer.Hal.Backends;

/// <summary>
/// AVX-accelerated CPU path: a SIMD pipeline built on <see cref="TensorPrimitives"/>.
/// The SIMD path is: Multiply (slope × Input, vectorized)
///              → Add (+1, vectorized) → Log10 (vectorized) into a fresh output buffer.
/// </summary>
public sealed class CpuAvxBackend : CpuInlineBackend
{
    public override ComputeBackend Kind => ComputeBackend.CpuAvx;
    /// <summary>
    /// Only SpectrumProcess is overridden; other tasks fall down the ladder to the inline backend.
    /// </summary>
    public override bool CanRun(ComputeTask task) => task == ComputeTask.SpectrumProcess;

    protected override float[] SpectrumProcess(ComputePayload p)
    {
        // Missing or empty Params means a slope of 1, matching the inline path.
        float slope = (p.Params is { Length: > 0 }) ? p.Params[0] : 1f;
        var output = new float[p.Input.Length];

        // Multiply produces Input * slope → output.
        TensorPrimitives.Multiply(p.Input, slope, output);
        // Add(+1) then Log10 in-place via the same output buffer.
        TensorPrimitives.Add(output, 1f, output);
        // Computes log10(x * slope + 1); with slope 1, an input of 9 gives 1. Inputs making x *
        // slope + 1 negative give NaN.
        TensorPrimitives.Log10(output, output);
        return output;
    }
}
