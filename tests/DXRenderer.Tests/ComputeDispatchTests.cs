/*
 * ComputeDispatcher is tested over a ladder of backends built in the main window's order: DX12
 * compute, AVX, worker pool, then inline CPU. The tests check which rung takes a task under given
 * capabilities, when the dispatcher steps down from the GPU, and the numbers the CPU kernels
 * produce. The DX12 backend gets its dispatch and liveness from delegates, so each test fakes GPU
 * results and durations. Dispatchers are built per test, so budget state and Stats start empty
 * each time.
 */
using DXRenderer.Hal;
using DXRenderer.Hal.Backends;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>The compute dispatch job, set up as the main window sets it up on start.</summary>
public class ComputeDispatchTests
{
    /// <summary>
    /// The input repeats 0..9 down the 1024 bins. Params carries the gain and a 0.016 value.
    /// </summary>
    private static ComputePayload Spectrum(float gain = 1f) => new ComputePayload
    {
        Width = 1024, Height = 3,
        Input = Enumerable.Range(0, 1024).Select(i => (float)(i % 10)).ToArray(),
        Params = new[] { gain, 0.016f }, OutputKey = "key", Readback = false,
    };

    /// <summary>
    /// The DX12 backend gets the test's gpu and alive delegates. These are null when a test needs
    /// no GPU.
    /// </summary>
    private static ComputeDispatcher Dispatcher(HalCapabilities caps, Func<ComputeTask, ComputePayload, ComputeResult> gpu = null, Func<bool> alive = null)
        => new ComputeDispatcher(caps, new IComputeBackend[]
        {
            new Dx12ComputeBackend(gpu, alive), new CpuAvxBackend(), new CpuPoolBackend(caps.WorkerThreads), new CpuInlineBackend(),
        });

    /// <summary>
    /// A fake GPU result with empty output. ms lets a test simulate a dispatch that blows the
    /// budget.
    /// </summary>
    private static ComputeResult GpuResult(ComputeTask task, ComputePayload p, double ms) => new ComputeResult
    {
        Output = Array.Empty<float>(), Backend = ComputeBackend.Dx12Compute, DurationMs = ms, Task = task, Resident = true,
    };

    [Fact]
    public void SpectrumProcessRunsOnTheFirstCpuRungAndComputesTheLogSpectrum()
    {
        var caps = HalCapabilities.Probe(false);
        var result = Dispatcher(caps).Dispatch(ComputeTask.SpectrumProcess, Spectrum(gain: 1f));

        // Compares against the probed machine's first rung, so the test holds whatever CPU
        // features the host has.
        Assert.Equal(caps.Ladder().First(), result.Backend);
        Assert.Equal(1024, result.Output.Length);
        Assert.Equal(1f, result.Output[9], 4);   // log10(9 * 1 + 1)
        // log10(0 × 1 + 1) = 0 for the zero bins.
        Assert.Equal(0f, result.Output[0], 4);
    }

    [Fact]
    public void LadderGoesFromGpuThroughThePoolToInline()
    {
        var caps = new HalCapabilities { Dx12Compute = true, CpuSimd = true, Avx2 = true, WorkerThreads = 4 };
        Assert.Equal(new[] { ComputeBackend.Dx12Compute, ComputeBackend.CpuAvx, ComputeBackend.CpuPool, ComputeBackend.CpuInline }, caps.Ladder().ToArray());

        var noSimd = new HalCapabilities { CpuSimd = true, Avx2 = false, Avx512 = true, WorkerThreads = 1 };
        // Avx512 without Avx2 gives no AVX rung, and a single worker thread gives no pool rung, so
        // only inline is left.
        Assert.Equal(new[] { ComputeBackend.CpuInline }, noSimd.Ladder().ToArray());
    }

    [Fact]
    public void EachCpuRungGivesTheSameSpectrum()
    {
        var p = Spectrum(gain: 2f);
        var avx = new CpuAvxBackend().Run(ComputeTask.SpectrumProcess, p).Output;
        // Three workers cannot split the 1024 values evenly. The pool must still match inline to
        // five places.
        var pool = new CpuPoolBackend(3).Run(ComputeTask.SpectrumProcess, p).Output;
        var inline = new CpuInlineBackend().Run(ComputeTask.SpectrumProcess, p).Output;
        for (int i = 0; i < p.Input.Length; i++)
        {
            Assert.Equal(inline[i], avx[i], 5);
            Assert.Equal(inline[i], pool[i], 5);
        }
    }

    [Fact]
    public void GpuTakesTheTaskOnlyWhileItsAnalysisIsAlive()
    {
        bool alive = false;
        int gpuCalls = 0;
        var caps = new HalCapabilities { Dx12Compute = true, WorkerThreads = 1 };
        var d = Dispatcher(caps, (t, p) => { gpuCalls++; return GpuResult(t, p, 0); }, () => alive);

        // While alive reports false, the GPU is skipped without being called, which is why
        // gpuCalls ends at 1.
        Assert.Equal(ComputeBackend.CpuInline, d.Dispatch(ComputeTask.SpectrumProcess, Spectrum()).Backend);
        alive = true;
        var r = d.Dispatch(ComputeTask.SpectrumProcess, Spectrum());
        Assert.Equal(ComputeBackend.Dx12Compute, r.Backend);
        Assert.True(r.Resident);
        Assert.Equal(1, gpuCalls);
    }

    [Fact]
    public void BlownGpuBudgetFallsBackToCpuUntilTheNextFrame()
    {
        var caps = new HalCapabilities { Dx12Compute = true, WorkerThreads = 1 };
        var d = Dispatcher(caps, (t, p) => GpuResult(t, p, 9.0), () => true);

        // 9 ms is over budget. The dispatch still returns the GPU result but marks the budget
        // blown.
        Assert.Equal(ComputeBackend.Dx12Compute, d.Dispatch(ComputeTask.SpectrumProcess, Spectrum()).Backend);
        Assert.True(d.GpuBudgetBlown);
        Assert.Equal(ComputeBackend.CpuInline, d.Dispatch(ComputeTask.SpectrumProcess, Spectrum()).Backend);
        // BeginFrame clears the blown flag, so the GPU takes the next dispatch again.
        d.BeginFrame();
        Assert.False(d.GpuBudgetBlown);
        Assert.Equal(ComputeBackend.Dx12Compute, d.Dispatch(ComputeTask.SpectrumProcess, Spectrum()).Backend);
        // Stats holds one entry per dispatch, the CPU fallback included.
        Assert.Equal(3, d.Stats.Count);
    }

    [Fact]
    public void SmallReadbackPayloadSkipsTheGpu()
    {
        var caps = new HalCapabilities { Dx12Compute = true, WorkerThreads = 1 };
        var d = Dispatcher(caps, (t, p) => GpuResult(t, p, 0), () => true);
        // A 64 × 64 payload that needs readback goes to the CPU even with the GPU alive.
        var small = new ComputePayload { Width = 64, Height = 64, Input = new float[4096], Readback = true };
        Assert.Equal(ComputeBackend.CpuInline, d.Dispatch(ComputeTask.SpectrumProcess, small).Backend);
    }

    [Fact]
    public void TasksOnlyInlineCanRunFallThroughTheOtherRungs()
    {
        var caps = new HalCapabilities { Dx12Compute = true, CpuSimd = true, Avx2 = true, WorkerThreads = 4 };
        var d = Dispatcher(caps, (t, p) => GpuResult(t, p, 0), () => true);
        var input = new float[] { 1, 3, 0, 2 };
        // Input2 is the previous frame. Only rises over it count toward the flux.
        var r = d.Dispatch(ComputeTask.FluxCentroid, new ComputePayload { Width = 4, Height = 1, Input = input, Input2 = new float[] { 1, 1, 1, 1 } });

        Assert.Equal(ComputeBackend.CpuInline, r.Backend);
        Assert.Equal(3f, r.Output[0], 4);                    // rises only: (3-1) + (2-1)
        // The weighted sum 0·1 + 1·3 + 2·0 + 3·2 = 9 over the total 6 gives 1.5.
        Assert.Equal((3f + 6f) / 6f, r.Output[1], 4);        // sum(i * x) / sum(x)
    }

    [Fact]
    public void BandExtractAveragesEachBandAndNeedsSixteenParams()
    {
        var d = Dispatcher(new HalCapabilities { WorkerThreads = 1 });
        var input = Enumerable.Range(0, 16).Select(i => (float)i).ToArray();
        var bounds = new float[16];
        // Params holds eight lower edges and then eight upper edges, so band b covers bins [2b, 2b
        // + 2).
        for (int b = 0; b < 8; b++) { bounds[b] = b * 2; bounds[8 + b] = b * 2 + 2; }

        var r = d.Dispatch(ComputeTask.BandExtract, new ComputePayload { Width = 16, Height = 1, Input = input, Params = bounds });
        // Band 0 averages bins 0 and 1 to 0.5, and band 7 averages bins 14 and 15 to 14.5.
        Assert.Equal(0.5f, r.Output[0], 4);
        Assert.Equal(14.5f, r.Output[7], 4);

        // Only eight params, half of the sixteen needed, throw instead of being read short.
        Assert.Throws<ArgumentException>(() => d.Dispatch(ComputeTask.BandExtract, new ComputePayload { Width = 16, Height = 1, Input = input, Params = new float[8] }));
    }

    [Fact]
    public void TasksNoBackendImplementsThrow()
    {
        var d = Dispatcher(new HalCapabilities { WorkerThreads = 1 });
        var p = new ComputePayload { Width = 4, Height = 1, Input = new float[4] };
        // When no rung implements a task, the dispatcher throws instead of returning an empty
        // result.
        Assert.Throws<NotSupportedException>(() => d.Dispatch(ComputeTask.Fft, p));
        Assert.Throws<NotSupportedException>(() => d.Dispatch(ComputeTask.EnvelopeFollow, p));
    }

    [Fact]
    public void GpuDispatchThatGivesNothingThrows()
    {
        var caps = new HalCapabilities { Dx12Compute = true, WorkerThreads = 1 };
        // A GPU delegate that returns null makes the dispatch throw, not fall back to the CPU.
        var d = Dispatcher(caps, (t, p) => null, () => true);
        Assert.Throws<NotSupportedException>(() => d.Dispatch(ComputeTask.SpectrumProcess, Spectrum()));
    }
}
