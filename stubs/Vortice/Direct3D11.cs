// Stand-in for the Direct3D 11 bindings on a machine without a GPU: buffers and textures own memory
// of their described size (Map points into it, UpdateSubresource writes it); states, shaders and
// views are handles; draws and clears record nothing.
using System;
using System.Runtime.CompilerServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11
{
    /// <summary>
    /// Resources get memory at creation, sized from their description, and the context's Map and
    /// UpdateSubresource both reach that block; every other create call returns a new empty object,
    /// and the context's state setters keep nothing.
    /// </summary>
    [Flags] public enum BindFlags { VertexBuffer = 1, ConstantBuffer = 4, ShaderResource = 8 }
    public enum Blend { Zero = 1, One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum BlendOperation { Add = 1 }
    [Flags] public enum ColorWriteEnable : byte { All = 15 }
    [Flags] public enum CpuAccessFlags { Write = 0x10000 }
    public enum CullMode { None = 1 }
    [Flags] public enum DeviceCreationFlags { None = 0, Debug = 2 }
    public enum FillMode { Solid = 3 }
    public enum Filter { MinMagLinearMipPoint = 0x14, MinMagMipLinear = 0x15 }
    [Flags] public enum MapFlags { None = 0 }
    public enum MapMode { WriteDiscard = 4 }
    public enum ResourceUsage { Default = 0, Dynamic = 2 }
    public enum TextureAddressMode { Wrap = 1, Clamp = 3 }

    public struct BufferDescription
    {
        public uint ByteWidth;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct RenderTargetBlendDescription
    {
        public bool BlendEnable;
        public Blend SourceBlend, DestinationBlend, SourceBlendAlpha, DestinationBlendAlpha;
        public BlendOperation BlendOperation, BlendOperationAlpha;
        public ColorWriteEnable RenderTargetWriteMask;
    }

    public struct BlendDescription
    {
        public RenderTargetBlendDescription[] RenderTarget;
        public BlendDescription() => RenderTarget = new RenderTargetBlendDescription[8];
    }

    public struct RasterizerDescription
    {
        public CullMode CullMode;
        public FillMode FillMode;
        public RasterizerDescription(CullMode cullMode, FillMode fillMode) { CullMode = cullMode; FillMode = fillMode; }
    }

    public struct SamplerDescription
    {
        public Filter Filter;
        public TextureAddressMode AddressU, AddressV, AddressW;
    }

    public struct InputElementDescription
    {
        public string SemanticName;
        public uint SemanticIndex, AlignedByteOffset, Slot;
        public Format Format;
        public InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset, uint slot)
        { SemanticName = semanticName; SemanticIndex = semanticIndex; Format = format; AlignedByteOffset = offset; Slot = slot; }
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch;
    }

    public class ID3D11DeviceChild : ComObject { }
    public class ID3D11Resource : ID3D11DeviceChild { internal uint RowPitch; }
    public class ID3D11Buffer : ID3D11Resource { }
    public class ID3D11Texture2D : ID3D11Resource { }
    public class ID3D11BlendState : ID3D11DeviceChild { }
    public class ID3D11InputLayout : ID3D11DeviceChild { }
    public class ID3D11PixelShader : ID3D11DeviceChild { }
    public class ID3D11VertexShader : ID3D11DeviceChild { }
    public class ID3D11RasterizerState : ID3D11DeviceChild { }
    public class ID3D11RenderTargetView : ID3D11DeviceChild { }
    public class ID3D11SamplerState : ID3D11DeviceChild { }
    public class ID3D11ShaderResourceView : ID3D11DeviceChild { }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[] featureLevels,
            out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            // The first requested level is granted unchecked, and adapter, driver type and flags
            // are ignored; real Direct3D 11 returns the first listed level the hardware supports.
            featureLevel = featureLevels is { Length: > 0 } ? featureLevels[0] : FeatureLevel.Level_11_0;
            immediateContext = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public class ID3D11Device : ComObject
    {
        /// <summary>
        /// Usage and flags are ignored and no description is checked: a constant buffer whose size
        /// is not a multiple of 16 is made here, though Direct3D 11 rejects it.
        /// </summary>
        public ID3D11Buffer CreateBuffer(BufferDescription description) => new ID3D11Buffer().WithMemory<ID3D11Buffer>(description.ByteWidth);

        public ID3D11Buffer CreateBuffer<T>(T[] data, BufferDescription description) where T : unmanaged
        {
            var b = CreateBuffer(description);
            b.Memory.Write(data);
            return b;
        }

        public unsafe ID3D11Buffer CreateBuffer<T>(T[] data, BindFlags bindFlags, ResourceUsage usage, CpuAccessFlags accessFlags) where T : unmanaged
            => CreateBuffer(data, new BufferDescription { ByteWidth = (uint)(sizeof(T) * data.Length), BindFlags = bindFlags, Usage = usage, CPUAccessFlags = accessFlags });

        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description)
        {
            // Mip levels are ignored: memory covers only the top level of each array slice, with
            // rows packed at width times texel size.
            uint pitch = description.Width * (uint)FormatSize.Of(description.Format);
            var t = new ID3D11Texture2D { RowPitch = pitch }.WithMemory<ID3D11Texture2D>((long)pitch * description.Height * Math.Max(description.ArraySize, 1u));
            return t;
        }

        public ID3D11Texture2D CreateTexture2D(ref Texture2DDescription description) => CreateTexture2D(description);
        public ID3D11BlendState CreateBlendState(BlendDescription description) => new ID3D11BlendState();
        public ID3D11InputLayout CreateInputLayout(InputElementDescription[] inputElements, byte[] shaderBytecode) => new ID3D11InputLayout();
        public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => new ID3D11PixelShader();
        public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => new ID3D11VertexShader();
        public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new ID3D11RasterizerState();
        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new ID3D11RenderTargetView();
        public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new ID3D11SamplerState();
        public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource) => new ID3D11ShaderResourceView();
    }

    public class ID3D11Device1 : ID3D11Device { }

    public class ID3D11DeviceContext : ComObject
    {
        /// <summary>
        /// Subresource and mode are ignored and the resource's CPU access is not checked;
        /// WriteDiscard keeps the old contents, which real Direct3D 11 leaves undefined.
        /// </summary>
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode)
            => new MappedSubresource { DataPointer = resource.Memory.Ptr, RowPitch = resource.RowPitch };
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags) => Map(resource, subresource, mode);
        public void Unmap(ID3D11Resource resource, uint subresource) { }

        /// <summary>
        /// Subresource and pitches are ignored; the data goes to the resource's memory as one
        /// packed block.
        /// </summary>
        public void UpdateSubresource<T>(T[] data, ID3D11Resource resource, uint subresource = 0, uint rowPitch = 0, uint depthPitch = 0) where T : unmanaged
            => resource.Memory.Write(data);
        public void UpdateSubresource<T>(ref T data, ID3D11Resource resource) where T : unmanaged
            => resource.Memory.Write(new[] { data });

        public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 color) { }
        public void Draw(uint vertexCount, uint startVertexLocation) { }
        public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation, uint startInstanceLocation) { }
        public void IASetInputLayout(ID3D11InputLayout inputLayout) { }
        public void IASetPrimitiveTopology(PrimitiveTopology topology) { }
        public void IASetVertexBuffer(uint slot, ID3D11Buffer buffer, uint stride, uint offset = 0) { }
        public void IASetVertexBuffers(uint startSlot, ID3D11Buffer[] vertexBuffers, uint[] strides, uint[] offsets) { }
        public void OMSetBlendState(ID3D11BlendState blendState) { }
        public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView) { }
        public void PSSetConstantBuffers(uint startSlot, ID3D11Buffer[] constantBuffers) { }
        public void PSSetSampler(uint slot, ID3D11SamplerState sampler) { }
        public void PSSetSamplers(uint startSlot, ID3D11SamplerState[] samplers) { }
        public void PSSetShader(ID3D11PixelShader pixelShader) { }
        public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView shaderResourceView) { }
        public void PSSetShaderResources(uint startSlot, ID3D11ShaderResourceView[] shaderResourceViews) { }
        public void RSSetState(ID3D11RasterizerState state) { }
        public void RSSetViewport(float x, float y, float width, float height) { }
        public void VSSetConstantBuffers(uint startSlot, ID3D11Buffer[] constantBuffers) { }
        public void VSSetShader(ID3D11VertexShader vertexShader) { }
    }

    public class ID3D11DeviceContext1 : ID3D11DeviceContext { }
}

namespace Vortice.Direct3D11.Debug
{
    public enum MessageCategory { }
    public enum MessageId { }
    public enum MessageSeverity { Error = 1 }

    public struct Message
    {
        public MessageCategory Category;
        public MessageSeverity Severity;
        public MessageId Id;
        public string Description;
    }

    /// <summary>Nothing reports messages here, so the queue stays empty.</summary>
    public class ID3D11InfoQueue : ComObject
    {
        public ulong NumStoredMessages => 0;
        public Message GetMessage(ulong messageIndex) => throw new ArgumentOutOfRangeException(nameof(messageIndex));
        public void ClearStoredMessages() { }
    }
}
