namespace DXRenderer
{
    /// <summary>Named resources used by graph nodes and executors.</summary>
    
    public enum RenderGraphResource
    {
        /// <summary>
        /// Backbuffer is 0, so a default-initialised field of this type names the backbuffer.
        /// </summary>
        Backbuffer = 0,
        SceneColor = 1,
        SceneDepth = 2,
        ParticleColor = 3,
        BeamColor = 4,
        Bloom0 = 5,
        Bloom1 = 6,
        Composite = 7,
        Overlay = 8,
    }
}
