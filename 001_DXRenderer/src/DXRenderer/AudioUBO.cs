using System.Numerics;
using System.Runtime.InteropServices;

namespace DXRenderer;

/// <summary>
/// The shader's audio constants, as VisualSmoother fills them. The 28 floats and one Vector2 take
/// 96 bytes (6 × 16), so each Vector4 starts on its own 16-byte register; 176 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AudioUBO
{
    public float Beat, Trans, Env, Overall;
    public float Sub, Bass, LMid, Mid;
    public float HMid, Pres, Bril, Air;
    public Vector2 StereoLR;
    public float Balance, Width;
    public float Phase, Anticip, _pad0, _pad1;
    public float BPM, Conf, KickWeight, MoveSpeed;
    public Vector4 ColorPrimary;
    public Vector4 ColorSecondary;
    public Vector4 ColorTertiary;
    public Vector4 VisualModifiers;
    public Vector4 SystemState;
}
