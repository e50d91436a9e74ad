using System.Numerics;
using System.Runtime.Intrinsics.X86;

namespace DXRenderer.Hal;

/// <summary>
/// Boot-time capability snapshot: GPU compute backend (from DirectFrame), CPU SIMD tier, core/thread topology.
/// Probed once so we don't run per-frame CPUID probes.
/// </summary>
public sealed class HalCapabilities
{
    public bool Dx12Compute;
    public bool CpuSimd;
    public bool Avx2;
    public bool Avx512;
    public int SimdWidth;
    public int CoreCount;
    public int WorkerThreads;

    /// <summary>
    /// Called once at startup; the fields are public and never re-probed, so later changes to
    /// hardware or device state are not seen.
    /// </summary>
    public static HalCapabilities Probe(bool dx12ComputeLive)
    {
        return new HalCapabilities
        {
            Dx12Compute = dx12ComputeLive,
            CpuSimd = Vector.IsHardwareAccelerated,
            Avx2 = System.Runtime.Intrinsics.X86.Avx2.IsSupported,
            Avx512 = Avx512F.IsSupported,
            SimdWidth = Vector<float>.Count,
            CoreCount = Environment.ProcessorCount,
            WorkerThreads = Math.Max(1, Environment.ProcessorCount - 2),
        };
    }

    /// <summary>Ladder order: DX12 → AVX → parallel pool → inline.</summary>
    public IEnumerable<ComputeBackend> Ladder()
    {
        if (Dx12Compute) yield return ComputeBackend.Dx12Compute;
        // AVX rung needs both hardware vector acceleration and AVX2; AVX-512 alone does not enable
        // it.
        if (CpuSimd && Avx2) yield return ComputeBackend.CpuAvx;
        if (WorkerThreads > 1) yield return ComputeBackend.CpuPool;
        // Inline is always yielded last, so the ladder is never empty.
        yield return ComputeBackend.CpuInline;
    }
}
