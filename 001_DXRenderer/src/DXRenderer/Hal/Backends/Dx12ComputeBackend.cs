namespace DXRenderer.Hal.Backends;

/// <summary>
/// GPU-side compute: payloads flow into an injected DX12 dispatch function. Only SpectrumProcess runs here,
/// and only while a dispatch function is present and the optional liveness check reports the device alive.
/// </summary>
public sealed class Dx12ComputeBackend : IComputeBackend
{
    private readonly Func<ComputeTask, ComputePayload, ComputeResult>? _dispatch;
    private readonly Func<bool>? _alive;

    public Dx12ComputeBackend(Func<ComputeTask, ComputePayload, ComputeResult>? dispatch = null, Func<bool>? alive = null)
    {
        _dispatch = dispatch;
        _alive = alive;
    }

    public ComputeBackend Kind => ComputeBackend.Dx12Compute;
    /// <summary>
    /// Liveness is polled on every CanRun; with no liveness check the device is assumed alive.
    /// </summary>
    public bool CanRun(ComputeTask task) => _dispatch is not null && (_alive?.Invoke() ?? true) && task == ComputeTask.SpectrumProcess;

    public ComputeResult Run(ComputeTask task, ComputePayload payload)
    {
        // Throws when no dispatch function was given; the dispatcher only calls Run after CanRun,
        // which rules this out.
        return _dispatch?.Invoke(task, payload) ?? throw new NotSupportedException("DX12 dispatch unavailable: " + task);
    }
}
