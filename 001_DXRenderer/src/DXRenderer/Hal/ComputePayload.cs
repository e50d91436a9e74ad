/*
 * Plain data carriers for compute work. ComputePayload holds grid dimensions, up to three float
 * input arrays, optional parameters and keys, and a readback flag. ComputeResult returns the
 * output with its backend, task, timing and size, and ComputeStats is an immutable record of one
 * run's timing and grid size.
 */
using System.Collections.Concurrent;

namespace DXRenderer.Hal;

public sealed class ComputePayload
{
    public int Width;
    public int Height;
    public required float[] Input;
    public float[]? Input2;
    public float[]? Input3;
    public float[]? Params;
    public string? ResidentKey;
    public string? OutputKey;
    public bool Readback = true;
}

public sealed class ComputeResult
{
    public required float[] Output;
    public required ComputeBackend Backend;
    public required double DurationMs;
    public required ComputeTask Task;
    public int Width;
    public int Height;
    public bool Resident;
}

public readonly struct ComputeStats
{
    public required ComputeTask Task { get; init; }
    public required ComputeBackend Backend { get; init; }
    public required double DurationMs { get; init; }
    public required int GridSize { get; init; }
    public required long Timestamp { get; init; }
}
