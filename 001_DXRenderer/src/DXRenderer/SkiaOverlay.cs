/*
 * Draws a small audio telemetry HUD (BPM, RMS, beat value) into an off-screen RGBA bitmap and
 * hands back its raw pixels. The bitmap, canvas and paint are created once in the constructor and
 * reused. Each Render clears the canvas, draws the text, flushes, and returns a span over the same
 * pixel memory.
 */
using System;
using SkiaSharp;

namespace DXRenderer;

public class SkiaOverlay : IDisposable
{
    private readonly int width;
    private readonly int height;
    private SKBitmap? frame;
    private SKCanvas? canvas;
    private SKPaint? paint;
    private float _currentLoopSeconds = 0f;
    private float frameTime = 0f;

    public SkiaOverlay(int width, int height)
    {
        this.width = width;
        this.height = height;
        Initialize();
    }

    public int Width => width;
    public int Height => height;

    private void Initialize()
    {
        // Rgba8888 uses four bytes per pixel, so at 1920x1080 the returned span is 8,294,400
        // bytes, with premultiplied alpha.
        frame = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        canvas = new SKCanvas(frame);
        paint = new SKPaint
        {
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Consolas", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
            TextSize = 16,
            Color = SKColors.White.WithAlpha(180)
        };
    }

    public ReadOnlySpan<byte> Render(float time, ref AudioUBO audio)
    {
        frameTime = time;
        _currentLoopSeconds = time;

        // A transparent clear removes the previous frame's text, so only the drawn glyphs cover
        // whatever sits under the overlay.
        canvas!.Clear(SKColors.Transparent);

        DrawTelemetry(ref audio);

        canvas.Flush();
        // The span points into the bitmap, so the next Render overwrites its contents and Dispose
        // invalidates it.
        return frame!.GetPixelSpan(); 
    }

    private void DrawTelemetry(ref AudioUBO a)
    {
        // BPM values of 1 or less show a placeholder. F0 rounds, so 127.6 is shown as "128 BPM".
        string bpmText = a.BPM > 1f ? $"{a.BPM:F0} BPM" : "BPM: --";
        canvas!.DrawText(bpmText, 12, 24, paint!);
        
        string rmsText = $"RMS: {a.Overall:F2}";
        canvas.DrawText(rmsText, 12, 44, paint!);

        string beatText = $"Beat: {a.SystemState.W:F2}";
        // Placed 120 pixels in from the right edge; for widths under 120 the x position is
        // negative.
        canvas.DrawText(beatText, width - 120, 24, paint!);
    }

    public void Dispose()
    {
        // Releases in reverse order of creation; the null checks cover fields that were never set.
        paint?.Dispose();
        canvas?.Dispose();
        frame?.Dispose();
    }
}
