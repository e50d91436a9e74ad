// HAL-level threshold constants.

namespace DXRenderer.Hal;

/// <summary>
/// Thresholds ComputeDispatcher applies to the GPU backend.
/// GpuMinCells: below this, a payload with no GPU texture skips to the CPU rungs (avoids DX12 dispatch overhead).
/// GpuFrameBudgetMs: soft per-frame budget for GPU compute; exceeding it triggers CPU fallback.
/// </summary>
public static class HalThresholds
{
    /// <summary>Minimum cell count for GPU dispatch to be selected over the CPU rungs.</summary>
    public const int GpuMinCells = 16_384;

    /// <summary>GPU compute frame budget in milliseconds. Exceeding triggers CPU fallback.</summary>
    public const double GpuFrameBudgetMs = 8.0;
}
