// Newer .NET APIs that the code calls and that neither .NET Framework 4.8 nor the Polyfill package
// has. Each stands under the name the call sites use, so no call site changes.

namespace System.Runtime.Intrinsics.X86
{
    // .NET Framework has no hardware intrinsics, so neither instruction set can be used from here.
    internal static class Avx2
    {
        public static bool IsSupported => false;
    }

    internal static class Avx512F
    {
        public static bool IsSupported => false;
    }
}

namespace System
{
    using System.Diagnostics;
    using System.Numerics.Tensors;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal static class NetFrameworkCompat
    {
        extension(Environment)
        {
            /// <summary>Milliseconds on the monotonic clock; it does not wrap as TickCount does.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(TensorPrimitives)
        {
            // The net462 build of System.Numerics.Tensors has Log and Log2 but no Log10.
            public static void Log10(ReadOnlySpan<float> x, Span<float> destination)
            {
                if (destination.Length < x.Length) throw new ArgumentException("Destination is too short.", nameof(destination));
                for (int i = 0; i < x.Length; i++) destination[i] = MathF.Log10(x[i]);
            }
        }

        extension(Array)
        {
            // .NET 6 added the one-argument form, which clears the whole array.
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(TextBox box)
        {
            // Neither .NET Framework's nor Mono's TextBox draws a placeholder, so the hint is dropped.
            public string PlaceholderText { get => string.Empty; set { } }
        }

        extension(MemoryMarshal)
        {
            // Only for element types without references, as the pointer-based span allows.
            public static unsafe ReadOnlySpan<T> CreateReadOnlySpan<T>(ref readonly T reference, int length)
                => new ReadOnlySpan<T>(Unsafe.AsPointer(ref Unsafe.AsRef(in reference)), length);
        }
    }
}
