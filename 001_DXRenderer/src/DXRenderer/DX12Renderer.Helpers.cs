/*
 * Holds static lookup data for the renderer and a builder that serializes pipeline-state fields
 * into a byte stream. PipelineStreamBuilder sends each record through WriteRecord. WriteRecord
 * pads the stream to 8 bytes, writes a uint type and optional zero padding, runs a body callback
 * such as WriteBlendState or WriteGeometryRef, then pads again. The reference writers emit the
 * address of a pinned array plus its length, so the three GCHandles must be pinned allocations
 * that stay alive until the stream's bytes are consumed. SuffixMatcher tests a path's ending with
 * a case-insensitive ordinal comparison.
 */
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using AudioPipeline;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.Dxc;
using Vortice.DXGI;
using Vortice.Mathematics;
using DXGI = Vortice.DXGI.DXGI;

namespace DXRenderer;

public partial class DX12Renderer : IRenderer, IDisposable
{
    /// <summary>
    /// Resolved once at type initialization; it is the assembly that contains this class.
    /// </summary>
    private static readonly Assembly executingAssembly = Assembly.GetExecutingAssembly();
    /// <summary>
    /// Starts when the type is initialized, so its elapsed time counts from first use of
    /// DX12Renderer, not from any particular frame.
    /// </summary>
    private static readonly Stopwatch frameClock = Stopwatch.StartNew();
    /// <summary>
    /// Six values, the same length as every entry in palettesByName.
    /// </summary>
    private static readonly float[] defaultPalette = { 1f, 1f, 1f, 1f, 0f, 1f };
    /// <summary>
    /// The initializer uses the indexer, so two keys that resolve to the same string overwrite each
    /// other instead of throwing; lookups use the default case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, float[]> palettesByName = new()
    {
        [App.Text.StringTable.StringResource74()] = new[] { 1.4f, 1.0f, 1.0f, 0.8f, 0f, 1.05f },
        [App.Text.StringTable.jj()] = new[] { 1.3f, 1.0f, 1.0f, 0.8f, 0f, 1.0f },
        [App.Text.StringTable.jL()] = new[] { 1.4f, 1.1f, 1.0f, 0.8f, 0f, 1.1f },
        [App.Text.StringTable.StringResource79()] = new[] { 1.3f, 0.8f, 1.1f, 0.9f, 0f, 1.05f },
        [App.Text.StringTable.jO()] = new[] { 1.3f, 0.8f, 1.1f, 0.9f, 0f, 1.05f },
        [App.Text.StringTable.jH()] = new[] { 1.3f, 0.9f, 1.1f, 0.9f, 0f, 1.0f },
        [App.Text.StringTable.StringResource88()] = new[] { 1.0f, 1.4f, 0.8f, 1.5f, 0f, 0.9f },
        [App.Text.StringTable.StringResource251()] = new[] { 1.0f, 1.3f, 0.9f, 1.4f, 0f, 1.0f },
        [App.Text.StringTable.jN()] = new[] { 1.1f, 1.3f, 0.8f, 1.3f, 0f, 0.95f },
        [App.Text.StringTable.StringResource72()] = new[] { 0.8f, 0.5f, 0.6f, 0.4f, 0f, 1.0f },
        [App.Text.StringTable.StringResource92()] = new[] { 0.8f, 0.5f, 0.6f, 0.4f, 0f, 1.0f },
        [App.Text.StringTable.jg()] = new[] { 1.0f, 0.7f, 1.2f, 1.0f, 0f, 1.0f },
        [App.Text.StringTable.ji()] = new[] { 1.1f, 0.7f, 1.0f, 0.8f, 0f, 1.0f },
        [App.Text.StringTable.StringResource84()] = new[] { 1.2f, 0.7f, 1.2f, 0.9f, 0f, 0.95f },
    };

    private sealed class SuffixMatcher
    {
        public string suffix;

        internal bool Matches(string path)
        {
            // A null suffix concatenates as an empty string, so then only the table string's
            // ending is tested.
            return path.EndsWith(suffix + App.Text.StringTable.No(), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class PipelineStreamBuilder
    {
        public DX12Renderer Renderer;
        public GCHandle GeometryHandle;
        public byte[] GeometryBytes;
        public GCHandle IndexHandle;
        public byte[] IndexBytes;
        public GCHandle ConstantHandle;
        public byte[] ConstantBytes;
        public MemoryStream Stream;
        public BinaryWriter Writer;

        /// <summary>
        /// Example: with the stream at 12, four zero bytes bring it to 16. The type fills 16-19,
        /// and a pointer body gets the zero uint at 20-23 and starts at 24. After the body, padding
        /// moves the end to the next multiple of 8 for the following record.
        /// </summary>
        internal void WriteRecord(uint type, int size, Action writeBody, bool pointerBody = false)
        {
            while (Stream.Position % 8 != 0)
                Writer.Write((byte)0);
            Writer.Write(type);
            // A body that holds pointers gets a zero uint after the type, making the header 8 bytes
            // so the body starts 8-byte aligned; a body of 4-byte fields follows the type directly.
            if (pointerBody)
                Writer.Write(0u);
            writeBody();
            while (Stream.Position % 8 != 0)
                Writer.Write((byte)0);
        }

        internal void WriteRootSignature()
        {
            // Writes the native pointer as 8 bytes, so graphicsRootSignature must already be
            // created when this body runs.
            Writer.Write(Renderer.graphicsRootSignature.NativePointer.ToInt64());
        }

        internal void WriteGeometryRef()
        {
            // AddrOfPinnedObject throws InvalidOperationException unless the handle was allocated
            // as pinned; each reference is 16 bytes, address then length.
            Writer.Write(GeometryHandle.AddrOfPinnedObject().ToInt64());
            Writer.Write((ulong)GeometryBytes.Length);
        }

        internal void WriteIndexRef()
        {
            Writer.Write(IndexHandle.AddrOfPinnedObject().ToInt64());
            Writer.Write((ulong)IndexBytes.Length);
        }

        internal void WriteConstantRef()
        {
            Writer.Write(ConstantHandle.AddrOfPinnedObject().ToInt64());
            Writer.Write((ulong)ConstantBytes.Length);
        }

        internal void WriteBlendState()
        {
            // Size per call: two ints (8 bytes) plus eight target entries of 40 bytes, 328 bytes
            // in all.
            BlendDescription blend = BlendDescription.Opaque;
            Writer.Write(blend.AlphaToCoverageEnable ? 1 : 0);
            Writer.Write(blend.IndependentBlendEnable ? 1 : 0);
            for (int i = 0; i < 8; i++)
            {
                RenderTargetBlendDescription target = blend.RenderTarget[i];
                Writer.Write(target.BlendEnable ? 1 : 0);
                Writer.Write(target.LogicOpEnable ? 1 : 0);
                Writer.Write((int)target.SourceBlend);
                Writer.Write((int)target.DestinationBlend);
                Writer.Write((int)target.BlendOperation);
                Writer.Write((int)target.SourceBlendAlpha);
                Writer.Write((int)target.DestinationBlendAlpha);
                Writer.Write((int)target.BlendOperationAlpha);
                Writer.Write((int)target.LogicOp);
                // The write mask takes one byte and three zero bytes follow, keeping each target
                // entry at 40 bytes and the next entry 4-aligned.
                Writer.Write((byte)target.RenderTargetWriteMask);
                Writer.Write((byte)0);
                Writer.Write((byte)0);
                Writer.Write((byte)0);
            }
        }

        internal void WriteSampleMask()
        {
            // All 32 bits set, so every sample is enabled.
            Writer.Write(uint.MaxValue);
        }

        internal void WriteRasterizerState()
        {
            // Eleven 4-byte values, 44 bytes, in the order the fields are written below.
            RasterizerDescription rasterizer = RasterizerDescription.CullNone;
            Writer.Write((int)rasterizer.FillMode);
            Writer.Write((int)rasterizer.CullMode);
            Writer.Write(rasterizer.FrontCounterClockwise ? 1 : 0);
            Writer.Write(rasterizer.DepthBias);
            Writer.Write(rasterizer.DepthBiasClamp);
            Writer.Write(rasterizer.SlopeScaledDepthBias);
            Writer.Write(rasterizer.DepthClipEnable ? 1 : 0);
            Writer.Write(rasterizer.MultisampleEnable ? 1 : 0);
            Writer.Write(rasterizer.AntialiasedLineEnable ? 1 : 0);
            Writer.Write(rasterizer.ForcedSampleCount);
            Writer.Write((int)rasterizer.ConservativeRaster);
        }

        internal void WriteDepthStencilState()
        {
            // Only three fields are set. DepthFunc, the stencil masks and both face ops take
            // whatever values the struct holds for unset fields.
            DepthStencilDescription depth = new DepthStencilDescription
            {
                DepthEnable = false,
                DepthWriteMask = DepthWriteMask.All,
                StencilEnable = false
            };
            Writer.Write(depth.DepthEnable ? 1 : 0);
            Writer.Write((int)depth.DepthWriteMask);
            Writer.Write((int)depth.DepthFunc);
            Writer.Write(depth.StencilEnable ? 1 : 0);
            Writer.Write(depth.StencilReadMask);
            Writer.Write(depth.StencilWriteMask);
            // The two stencil masks are single bytes, so two zero bytes keep the following face
            // ints 4-aligned.
            Writer.Write((byte)0);
            Writer.Write((byte)0);
            Writer.Write((int)depth.FrontFace.StencilFailOp);
            Writer.Write((int)depth.FrontFace.StencilDepthFailOp);
            Writer.Write((int)depth.FrontFace.StencilPassOp);
            Writer.Write((int)depth.FrontFace.StencilFunc);
            Writer.Write((int)depth.BackFace.StencilFailOp);
            Writer.Write((int)depth.BackFace.StencilDepthFailOp);
            Writer.Write((int)depth.BackFace.StencilPassOp);
            Writer.Write((int)depth.BackFace.StencilFunc);
        }

        internal void WriteTopology()
        {
            // A fixed value written directly, not read from a description struct.
            Writer.Write(5);
        }

        internal void WriteRenderTargetFormats()
        {
            // A count of 1, then 10 in the first of eight format slots; the loop fills the other
            // seven with zeros, 36 bytes total.
            Writer.Write(1);
            Writer.Write(10);
            for (int i = 1; i < 8; i++)
                Writer.Write(0);
        }

        internal void WriteSampleDescription()
        {
            // Count 1, quality 0.
            Writer.Write(1);
            Writer.Write(0);
        }
    }
}
