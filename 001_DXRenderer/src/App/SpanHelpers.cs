/*
 * Reinterprets the storage of a value passed by reference as TElement values, either as a
 * read-only span or as a reference to one element.
 */
namespace App;

internal sealed class SpanHelpers
{
    internal static ReadOnlySpan<TElement> ViewAsSpan<TSource, TElement>(in TSource buffer, int length)
    {
        // Neither length nor index is checked against the size of TSource, so callers must keep
        // them within that storage.
        return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<TElement>(in System.Runtime.CompilerServices.Unsafe.As<TSource, TElement>(ref System.Runtime.CompilerServices.Unsafe.AsRef(in buffer)), length);
    }

    internal static ref TElement ElementRef<TSource, TElement>(ref TSource source, int index)
    {
        return ref System.Runtime.CompilerServices.Unsafe.Add<TElement>(ref System.Runtime.CompilerServices.Unsafe.As<TSource, TElement>(ref source), index);
    }
}
