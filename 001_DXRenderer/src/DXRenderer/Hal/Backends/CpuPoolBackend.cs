/*
 * Computes log10(x × slope + 1) for each input value by running contiguous chunks in parallel, one
 * per worker, and accepts only SpectrumProcess tasks.
 */
using System.Threading.Tasks;

namespace DXRenderer.Hal.Backends;

/// <summary>
/// Parallel SpectrumProcess via Parallel.For: the input is split into one contiguous chunk per worker.
/// </summary>
public sealed class CpuPoolBackend : CpuInlineBackend
{
    private readonly int _workers;
    /// <summary>
    /// Clamping to at least one worker keeps the chunk division from dividing by zero.
    /// </summary>
    public CpuPoolBackend(int workers) => _workers = Math.Max(1, workers);

    public override ComputeBackend Kind => ComputeBackend.CpuPool;
    public override bool CanRun(ComputeTask task) => task == ComputeTask.SpectrumProcess;

    protected override float[] SpectrumProcess(ComputePayload p)
    {
        float slope = p.Params is { Length: > 0 } ? p.Params[0] : 1f;
        var output = new float[p.Input.Length];
        // Ceiling division: 10 values over 4 workers gives chunks of 3, and the last chunk is
        // clamped to 1 value.
        int chunkSize = (p.Input.Length + _workers - 1) / _workers;

        Parallel.For(0, _workers, w =>
        {
            int start = w * chunkSize, end = Math.Min(start + chunkSize, p.Input.Length);
            for (int i = start; i < end; i++)
                output[i] = MathF.Log10(p.Input[i] * slope + 1f);
        });
        return output;
    }
}
