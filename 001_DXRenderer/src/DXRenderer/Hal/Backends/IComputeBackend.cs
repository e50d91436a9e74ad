// Unified interface for all compute execution backends.

namespace DXRenderer.Hal.Backends;

///<summary>
/// A compute execution backend (GPU or CPU).
/// Each implementation corresponds to one ComputeBackend enum value.
///</summary>
public interface IComputeBackend
{
    /// <summary>
    /// This must be the one ComputeBackend value the implementation stands for. Call Run for a task
    /// only after CanRun returned true for it.
    /// </summary>
    ComputeBackend Kind { get; }

    /// <summary>
    /// Returns true if this backend can execute the given task on the current hardware.
    /// </summary>
    bool CanRun(ComputeTask task);

    /// <summary>
    /// Execute the compute task with the given payload.
    /// Returns a ComputeResult whose Output reflects the semantic contract of the task.
    ///</summary>
    ComputeResult Run(ComputeTask task, ComputePayload payload);
}
