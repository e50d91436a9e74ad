using DXRenderer.Hal.Backends;

namespace DXRenderer.Hal;

/// <summary>
/// Dispatches compute tasks down the capability ladder: DX12-compute (when live) → CpuAvxBackend → CpuPoolBackend → CpuInline.
/// Per-frame GPU budget guard: if the GPU path blows past 8 ms in one frame, we fall back to CPU for the rest.
/// </summary>
public sealed class ComputeDispatcher
{
    /// <summary>
    /// Keyed by each backend's Kind, so a later backend with the same Kind replaces an earlier one.
    /// </summary>
    private readonly Dictionary<ComputeBackend, IComputeBackend> _backends = new();
    private readonly HalCapabilities _caps;
    private readonly Queue<ComputeStats> _stats = new();
    /// <summary>
    /// Oldest entry is dropped once 256 stats are held, so Stats covers only the most recent
    /// dispatches.
    /// </summary>
    private const int StatsRing = 256;
    private double _frameGpuMs;
    private bool _gpuBudgetBlown;

    public ComputeDispatcher(HalCapabilities caps, IEnumerable<IComputeBackend> backends)
    {
        _caps = caps;
        foreach (var b in backends) _backends[b.Kind] = b;
    }

    public void BeginFrame()
    {
        // Must run once per frame; otherwise GPU time accumulates across frames and the blown flag
        // stays set for good.
        _frameGpuMs = 0;
        _gpuBudgetBlown = false;
    }

    public ComputeResult Dispatch(ComputeTask task, ComputePayload payload)
    {
        int cells = payload.Width * payload.Height;

        foreach (var kind in _caps.Ladder())
        {
            // GPU budget enforcement: only bypass the dispatch FLOOR when the task is ABOUT a GPU-resident
            // plane (payload.ResidentKey or .OutputKey set). Without that key there's nothing on the GPU
            // for us to act on, so the floor still applies and the GPU is skipped even though
            // _gpuBudgetBlown is false.
            if (kind == ComputeBackend.Dx12Compute)
            {
                // A payload that skips readback counts as GPU-resident too, so it may take the GPU
                // even when small.
                bool involvesGpuTexture = payload.ResidentKey != null || payload.OutputKey != null || !payload.Readback;
                // Below 128 x 128 = 16384 cells a non-resident payload skips the GPU; a blown
                // budget skips it for every payload.
                if ((cells < HalThresholds.GpuMinCells && !involvesGpuTexture) || _gpuBudgetBlown) continue;
            }
            if (!_backends.TryGetValue(kind, out var backend)) continue;
            if (!backend.CanRun(task)) continue;

            var result = backend.Run(task, payload);
            if (kind == ComputeBackend.Dx12Compute)
            {
                _frameGpuMs += result.DurationMs;
                // The check runs after the GPU call, so the dispatch that crosses 8 ms still
                // returns its result; only later dispatches this frame fall to CPU.
                if (_frameGpuMs > HalThresholds.GpuFrameBudgetMs) _gpuBudgetBlown = true;
            }
            Record(new ComputeStats
            {
                Task = task, Backend = result.Backend, DurationMs = result.DurationMs,
                GridSize = cells, Timestamp = Environment.TickCount64,
            });
            return result;
        }
        // Reached when no backend in the ladder is registered and accepts the task; returns an
        // empty output tagged Noop instead of throwing.
        return new ComputeResult { Output = Array.Empty<float>(), Backend = ComputeBackend.Noop, DurationMs = 0, Task = task, Width = payload.Width, Height = payload.Height };
    }

    private void Record(ComputeStats s)
    {
        if (_stats.Count >= StatsRing) _stats.Dequeue();
        _stats.Enqueue(s);
    }

    public IReadOnlyCollection<ComputeStats> Stats => _stats;
    public bool GpuBudgetBlown => _gpuBudgetBlown;
}
