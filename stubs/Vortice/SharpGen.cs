// Stand-in for the Direct3D bindings (SharpGen.Runtime base types, RawRect, Vortice.Mathematics) on
// a machine without a GPU: every object gets a non-zero handle, and results report success unless
// the stand-in setting refuses.
using System;
using System.Threading;

namespace SharpGen.Runtime
{
    public class CppObject : IDisposable
    {
        static long nextHandle;

        public CppObject() => NativePointer = new IntPtr(Interlocked.Increment(ref nextHandle) << 4);

        public IntPtr NativePointer { get; internal set; }

        /// <summary>The memory a resource owns; null for objects that hold no data.</summary>
        internal Vortice.NativeBlock Memory;

        internal T WithMemory<T>(long size) where T : CppObject { Memory = new Vortice.NativeBlock(size); return (T)this; }

        public void Dispose() { Memory?.Free(); Memory = null; NativePointer = IntPtr.Zero; }
    }

    public class ComObject : CppObject
    {
        /// <summary>State the object's interfaces share (what QueryInterface hands on).</summary>
        internal object Shared;

        public T QueryInterface<T>() where T : ComObject
        {
            var t = Create<T>();
            t.NativePointer = NativePointer;
            t.Shared = Shared;
            return t;
        }

        internal static T Create<T>() where T : ComObject => (T)Activator.CreateInstance(typeof(T));

        public T QueryInterfaceOrNull<T>() where T : ComObject => NativePointer == IntPtr.Zero ? null : QueryInterface<T>();
    }

    public readonly struct Result
    {
        public Result(int code) => Code = code;

        public int Code { get; }
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;

        public static Result Ok => new Result(0);
        public static Result Fail => new Result(unchecked((int)0x80004005));

        public void CheckError() { if (Failure) throw new InvalidOperationException($"HRESULT 0x{Code:X8}"); }

        public override string ToString() => $"0x{Code:X8}";
    }
}

namespace Vortice
{
    public struct RawRect
    {
        public int Left, Top, Right, Bottom;
        public RawRect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    /// <summary>Unmanaged memory standing in for what a GPU resource would hold.</summary>
    internal sealed class NativeBlock
    {
        public readonly IntPtr Ptr;
        public readonly long Size;

        public NativeBlock(long size)
        {
            Size = Math.Max(size, 1);
            Ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(new IntPtr(Size));
            unsafe { new Span<byte>((void*)Ptr, (int)Size).Clear(); }
        }

        public unsafe void Write<T>(T[] data) where T : unmanaged
        {
            if (data == null) return;
            var src = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data));
            src.Slice(0, (int)Math.Min(src.Length, Size)).CopyTo(new Span<byte>((void*)Ptr, (int)Size));
        }

        public void Free() => System.Runtime.InteropServices.Marshal.FreeHGlobal(Ptr);
    }

    /// <summary>The stand-in setting: VORTICE_STUB_NO_D3D12=1 plays a machine without Direct3D 12.</summary>
    internal static class StandIn
    {
        public static bool NoD3D12 => Environment.GetEnvironmentVariable("VORTICE_STUB_NO_D3D12") == "1";
    }
}

namespace Vortice.DCommon { internal static class Marker { } }
namespace Vortice.Mathematics
{
    public struct Color4
    {
        public float R, G, B, A;
        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public struct Viewport
    {
        public float X, Y, Width, Height;
        public Viewport(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
    }
}
