// Core enumerations for the compute HAL layer.

namespace DXRenderer.Hal;

///<summary>
///All compute task types dispatched through the HAL.
///Each value corresponds to a distinct shader dispatch or CPU loop site.
///</summary>
public enum ComputeTask
{
    ///<summary>
    /// Per-band CrossingSpectrum + RMS + log extrapolation.
    /// High parallelism, low temporal overlap.
    ///</summary>
    SpectrumProcess,

    ///<summary>
    /// 1D FFT butterfly passes (128-point or 256-point).
    /// Axis parallelism over signal length, but sequential butterfly stages.
    ///</summary>
    Fft,

    ///<summary>
    /// ISO_BASS (12 bins), MULTI_BASS (16 Gaussians), BED_AMBIENCE, HIT_DETECTION per chunk.
    ///</summary>
    BandExtract,

    ///<summary>
    /// Per-chunk spectral flux, peak flux, centroid, peak frequency.
    ///</summary>
    FluxCentroid,

    ///<summary>
    /// Low4Max, Low24Max, VisSmooth envelope followers.
    /// Sequential per-chunk dependency.
    ///</summary>
    EnvelopeFollow,
}

///<summary>
/// Hardware backend available for a given task.
/// Chosen at dispatch time down the capability ladder (HalCapabilities.Ladder).
///</summary>
public enum ComputeBackend
{
    ///<summary>
    /// DXIL compute shader dispatched via D3D12.
    ///</summary>
    Dx12Compute,

    ///<summary>
    /// CPU with AVX2 SIMD (on the ladder when vector hardware acceleration and AVX2 are both supported).
    ///</summary>
    CpuAvx,

    ///<summary>
    /// CPU thread pool via Parallel.For.
    ///</summary>
    CpuPool,

    ///<summary>
    /// CPU inline (single-threaded, no SIMD).
    ///</summary>
    CpuInline,

    ///<summary>
    /// No-op fallback. Device not capable of this task.
    ///</summary>
    Noop,
}
