using System.Diagnostics;

namespace DXRenderer;

/// <summary>
/// Times each frame itself and compares the pipeline's own figures (frame rate and render
/// latency) with what it measured. Off until toggled (K).
/// </summary>
public sealed class PipelineValidator
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    bool enabled;
    double frameStart = double.NaN, lastFrameStart = double.NaN;
    double measuredMs, measuredFps, reportedFps, reportedMs, pipelineMs, discrepancySum;
    int frames;

    /// <summary>Mean relative gap between reported and measured figures since the last Reset (0.15 = 15 %).</summary>
    public float DiscrepancyPercent => frames > 0 ? (float)(discrepancySum / frames) : 0f;

    public void Toggle() { enabled = !enabled; Reset(); }

    /// <summary>Starts over, e.g. after a mode switch.</summary>
    public void Reset()
    {
        frames = 0;
        discrepancySum = 0;
        frameStart = lastFrameStart = double.NaN;
    }

    public void BeginFrame()
    {
        if (!enabled) return;
        lastFrameStart = frameStart;
        frameStart = clock.Elapsed.TotalMilliseconds;
    }

    public void EndFrame(float fps, float latencyMs, float pipelineMs)
    {
        if (!enabled || double.IsNaN(frameStart)) return;
        measuredMs = clock.Elapsed.TotalMilliseconds - frameStart;
        reportedFps = fps;
        reportedMs = latencyMs;
        this.pipelineMs = pipelineMs;
        // The frame rate needs two frame starts; the first frame compares latency only.
        double gap = Math.Abs(latencyMs - measuredMs) / Math.Max(measuredMs, 0.001);
        if (!double.IsNaN(lastFrameStart))
        {
            measuredFps = 1000.0 / Math.Max(frameStart - lastFrameStart, 0.001);
            gap = Math.Max(gap, Math.Abs(fps - measuredFps) / measuredFps);
        }
        discrepancySum += gap;
        frames++;
    }

    /// <summary>Reported against measured figures; null while off (the HUD then shows no line).</summary>
    public string GetHudLine() => !enabled ? null
        : $"{reportedFps:F0}/{measuredFps:F0} fps  {reportedMs:F2}/{measuredMs:F2} ms  {pipelineMs:F1} ms  {DiscrepancyPercent:P0}";
}
