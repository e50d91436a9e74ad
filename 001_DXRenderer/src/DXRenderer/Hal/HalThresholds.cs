// HAL/Hal.cs
// HAL-level threshold constants.
// See DESIGN_GPU_COMPUTE_ABSTRACTION.md Section 3.1.

namespace DXRenderer.Hal;

/// <summary>
/// Cost estimation thresholds used by backend selectors.
/// GPU_MIN_CELLS: below this, CPU inline dispatch is cheaper (avoids DX12 dispatch overhead).
/// GPU_FRAME_BUDGET_MS: soft per-frame budget for GPU compute; exceeding it triggers CPU fallback.
/// </summary>
public static class HalThresholds
{
    /// <summary>Minimum cell count for GPU dispatch to be selected over CPU inline.</summary>
    public const int GpuMinCells = 16_384;

    /// <summary>GPU compute frame budget in milliseconds. Exceeding triggers CPU fallback.</summary>
    public const double GpuFrameBudgetMs = 8.0;
}
