// Stand-in for the DXGI bindings on a machine without a GPU: one hardware adapter, and swap chains
// whose back buffers are plain memory; Present shows nothing and moves to the next buffer.
using System;
using SharpGen.Runtime;

namespace Vortice.DXGI
{
    /// <summary>
    /// Factories hand out one adapter and swap chains; each swap chain carries a SwapChainState,
    /// attached through Shared, that holds its description and current back-buffer index, which
    /// Present advances, CurrentBackBufferIndex reads and GetBuffer uses to size its memory.
    /// </summary>
    public enum Format
    {
        Unknown = 0, R32G32B32A32_Float = 2, R32G32B32_Float = 6, R16G16B16A16_Float = 10, R32G32_Float = 16,
        R8G8B8A8_UNorm = 28, R32_Float = 41, R32_UInt = 42, B8G8R8A8_UNorm = 87,
    }

    internal static class FormatSize
    {
        public static int Of(Format f) => f switch
        {
            Format.R32G32B32A32_Float => 16, Format.R32G32B32_Float => 12,
            Format.R16G16B16A16_Float or Format.R32G32_Float => 8, Format.Unknown => 1, _ => 4,
        };
    }

    [Flags] public enum AdapterFlags { None = 0, Software = 2 }
    public enum GpuPreference { HighPerformance = 2 }
    [Flags] public enum PresentFlags { None = 0 }
    public enum Scaling { Stretch }
    public enum SwapEffect { FlipDiscard = 4 }
    [Flags] public enum Usage { RenderTargetOutput = 0x20 }
    [Flags] public enum WindowAssociationFlags { IgnoreAltEnter = 2 }

    public struct SampleDescription
    {
        public uint Count, Quality;
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
    }

    public struct SwapChainDescription1
    {
        public uint Width, Height, BufferCount;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage BufferUsage;
        public Scaling Scaling;
        public SwapEffect SwapEffect;
    }

    public struct AdapterDescription1
    {
        public AdapterFlags Flags;
    }

    public static class DXGI
    {
        /// <summary>
        /// The debug argument is ignored.
        /// </summary>
        public static T CreateDXGIFactory2<T>(bool debug) where T : ComObject => ComObject.Create<T>();
    }

    public class IDXGIObject : ComObject
    {
        public T GetParent<T>() where T : ComObject => Create<T>();
    }

    public class IDXGIAdapter : IDXGIObject { }

    public class IDXGIAdapter1 : IDXGIAdapter
    {
        /// <summary>
        /// Always None, so the adapter never reads as software, whereas real DXGI sets Software on
        /// the basic render driver.
        /// </summary>
        public AdapterDescription1 Description1 => new AdapterDescription1 { Flags = AdapterFlags.None };
    }

    public class IDXGIDevice : IDXGIObject
    {
        public IDXGIAdapter GetAdapter() => new IDXGIAdapter();
    }

    public class IDXGIFactory : IDXGIObject
    {
        public Result MakeWindowAssociation(IntPtr windowHandle, WindowAssociationFlags flags) => Result.Ok;
    }

    public class IDXGIFactory1 : IDXGIFactory
    {
        /// <summary>One adapter, index 0.</summary>
        public Result EnumAdapters1(uint adapter, out IDXGIAdapter1 adapterOut)
        {
            adapterOut = adapter == 0 ? new IDXGIAdapter1() : null;
            return adapter == 0 ? Result.Ok : new Result(unchecked((int)0x887A0002));
        }
    }

    public class IDXGIFactory2 : IDXGIFactory1
    {
        public IDXGISwapChain1 CreateSwapChainForHwnd(ComObject deviceOrCommandQueue, IntPtr hwnd, SwapChainDescription1 desc)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("no window handle", nameof(hwnd));
            return new IDXGISwapChain1 { Shared = new SwapChainState { Desc = desc } };
        }
    }

    public class IDXGIFactory4 : IDXGIFactory2 { }

    public class IDXGIFactory6 : IDXGIFactory4
    {
        public Result EnumAdapterByGpuPreference(uint adapter, GpuPreference gpuPreference, out IDXGIAdapter1 adapterOut) => EnumAdapters1(adapter, out adapterOut);
    }

    internal sealed class SwapChainState
    {
        public SwapChainDescription1 Desc;
        public uint BackBuffer;
    }

    public class IDXGISwapChain : IDXGIObject
    {
        internal SwapChainState State => (SwapChainState)Shared;

        /// <summary>A back buffer: memory the size of the chain's buffers.</summary>
        public T GetBuffer<T>(uint buffer) where T : ComObject
            => Create<T>().WithMemory<T>((long)State.Desc.Width * State.Desc.Height * FormatSize.Of(State.Desc.Format));

        public Result Present(uint syncInterval, PresentFlags flags)
        {
            State.BackBuffer = (State.BackBuffer + 1) % Math.Max(State.Desc.BufferCount, 1u);
            return Result.Ok;
        }
    }

    public class IDXGISwapChain1 : IDXGISwapChain { }

    public class IDXGISwapChain3 : IDXGISwapChain1
    {
        public uint CurrentBackBufferIndex => State.BackBuffer;
    }
}

namespace Vortice.DXGI.Debug { internal static class Marker { } }
