/*
 * Render passes described as plain data: an abstract base carries the name, color and depth
 * targets, input resources and blend settings. Four subclasses add their own parameters, whose
 * defaults match the example values in the shader constraint prompt schema.
 */
namespace DXRenderer;

public abstract class RenderPassNode
{
    public string Name { get; set; } = "Node";
    public RenderGraphResource? ColorTarget { get; set; }
    public RenderGraphResource? DepthTarget { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add inputs to this list instead of replacing it.
    /// </summary>
    public List<RenderGraphResource> Inputs { get; } = [];
    public BlendMode Blend { get; set; }
    public float BlendWeight { get; set; } = 1f;
}

public class FullscreenPassNode : RenderPassNode
{
    public string ShaderName { get; set; } = "ocean";
}

public class ParticlePassNode : RenderPassNode
{
    public int ParticleCount { get; set; } = 65536;
    public float VortexStrength { get; set; } = 1.0f;
    public float ParticleSize { get; set; } = 1.0f;
    public float Turbulence { get; set; } = 0.5f;
}

public class BeamPassNode : RenderPassNode
{
    public int BeamCount { get; set; } = 32;
    public float BeamThickness { get; set; } = 0.02f;
    public float PulseSpeed { get; set; } = 1f;
}

public class PostProcessPassNode : RenderPassNode
{
    public string Kernel { get; set; } = "gaussian_blur";
}
