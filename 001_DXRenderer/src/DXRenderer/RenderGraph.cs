namespace DXRenderer;

/// <summary>
/// What the director asks of the picture for one frame. VisualSmoother multiplies brightness by
/// Intensity and movement by Speed, so the defaults leave the picture as the audio makes it.
/// </summary>
public class RenderGraph
{
    public float Intensity = 1f;
    public float Pulse;
    public float Accent;
    public float ColorShift;
    public float Speed = 1f;
    public float Zoom = 1f;
    public float Feedback;
}
