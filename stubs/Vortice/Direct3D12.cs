// Stand-in for the Direct3D 12 bindings on a machine without a GPU: committed resources own memory
// of their described size (Map points into it, GPU addresses are its address); a fence completes the
// value a queue signals it with and sets the event waiting on it; draws, dispatches, copies and
// barriers record nothing. VORTICE_STUB_NO_D3D12=1 plays a machine without Direct3D 12.
using System;
using System.Collections.Generic;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D12
{
    /// <summary>
    /// Resources made by CreateCommittedResource get memory sized by ResourceDescription.ByteSize,
    /// which Map, SetData and GPUVirtualAddress all reach; a resource wrapped from a pointer holds
    /// none, so Map throws and its address reads 0. Fences keep a list of waiting events that
    /// Complete sets once CompletedValue reaches their value, and queues call it from Signal and
    /// devices from CreateFence.
    /// </summary>
    public enum Blend { Zero = 1, One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum BlendOperation { Add = 1 }
    [Flags] public enum ColorWriteEnable : byte { All = 15 }
    public enum CommandListType { Direct = 0, Compute = 2 }
    [Flags] public enum CommandQueueFlags { None = 0 }
    public enum ComparisonFunction { Never = 1, LessEqual = 4 }
    public enum ConservativeRasterizationMode { }
    public enum CullMode { None = 1 }
    public enum DepthWriteMask { All = 1 }
    [Flags] public enum DescriptorHeapFlags { None = 0, ShaderVisible = 1 }
    public enum DescriptorHeapType { ConstantBufferViewShaderResourceViewUnorderedAccessView, Sampler, RenderTarget, RenderTargetView = RenderTarget }
    [Flags] public enum DescriptorRangeFlags { None = 0, DataVolatile = 2 }
    public enum DescriptorRangeType { ShaderResourceView, UnorderedAccessView }
    public enum Feature { Options5 = 27, Options6 = 30, Options7 = 32, Options21 = 51 }
    [Flags] public enum FenceFlags { None = 0 }
    public enum FillMode { Solid = 3 }
    public enum Filter { MinMagLinearMipPoint = 0x14, MinMagMipLinear = 0x15 }
    public enum HeapType { Default = 1, Upload = 2, Readback = 3 }
    public enum InputClassification { PerVertexData }
    public enum LogicOperation { }
    [Flags] public enum MapFlags { None = 0 }
    public enum MeshShaderTier { NotSupported = 0 }
    [Flags] public enum PipelineStateFlags { None = 0 }
    public enum PrimitiveTopologyType { Triangle = 3 }
    public enum RaytracingTier { NotSupported = 0 }
    [Flags] public enum ResourceFlags { None = 0, AllowRenderTarget = 1, AllowUnorderedAccess = 4 }
    [Flags]
    public enum ResourceStates
    {
        Common = 0, Present = 0, RenderTarget = 4, UnorderedAccess = 8, NonPixelShaderResource = 0x40, PixelShaderResource = 0x80,
        CopyDest = 0x400, CopySource = 0x800, GenericRead = 0xAC3,
    }
    [Flags] public enum RootDescriptorFlags { None = 0 }
    public enum RootParameterType { DescriptorTable = 0, ConstantBufferView = 2 }
    [Flags] public enum RootSignatureFlags { None = 0, AllowInputAssemblerInputLayout = 1 }
    public enum ShaderComponentMapping { Default = 0x1688 }
    public enum ShaderResourceViewDimension { Buffer = 1 }
    public enum ShaderVisibility { All = 0, Pixel = 5 }
    public enum StaticBorderColor { OpaqueWhite = 2 }
    public enum StencilOperation { }
    public enum TextureAddressMode { Wrap = 1, Clamp = 3 }
    public enum UnorderedAccessViewDimension { Buffer = 1 }
    public enum VariableShadingRateTier { NotSupported }
    public enum WorkGraphsTier { NotSupported = 0 }

    /// <summary>Named by a using static directive; it has no members.</summary>
    public static class Direct3D12 { }

    public static class D3D12
    {
        /// <summary>
        /// The minimum feature level is ignored; only the no-Direct3D 12 switch decides.
        /// </summary>
        public static bool IsSupported(FeatureLevel minFeatureLevel) => !StandIn.NoD3D12;

        public static Result D3D12CreateDevice<T>(IDXGIAdapter adapter, FeatureLevel minFeatureLevel, out T device) where T : ComObject
        {
            device = StandIn.NoD3D12 ? null : ComObject.Create<T>();
            return device == null ? Result.Fail : Result.Ok;
        }

        public static Result D3D12GetDebugInterface<T>(out T debugInterface) where T : ComObject
        {
            debugInterface = ComObject.Create<T>();
            return Result.Ok;
        }
    }

    public struct ResourceDescription
    {
        public ulong Width;
        public uint Height;
        public ushort DepthOrArraySize;
        public Format Format;
        public ResourceFlags Flags;

        /// <summary>
        /// Sizes are packed tightly, with no row-pitch or placement alignment and no mip levels;
        /// for a buffer, Format.Unknown counts as one byte, so Buffer(256) gives 256 bytes.
        /// </summary>
        internal long ByteSize => (long)Width * Math.Max(Height, 1u) * Math.Max(DepthOrArraySize, (ushort)1) * FormatSize.Of(Format);

        public static ResourceDescription Buffer(ulong sizeInBytes, ResourceFlags flags = ResourceFlags.None, ulong alignment = 0)
            => new ResourceDescription { Width = sizeInBytes, Height = 1, DepthOrArraySize = 1, Format = Format.Unknown, Flags = flags };

        /// <summary>
        /// Mip levels, sample count and sample quality are dropped.
        /// </summary>
        public static ResourceDescription Texture2D(Format format, uint width, uint height, ushort arraySize = 1, ushort mipLevels = 0,
            uint sampleCount = 1, uint sampleQuality = 0, ResourceFlags flags = ResourceFlags.None)
            => new ResourceDescription { Width = width, Height = height, DepthOrArraySize = arraySize, Format = format, Flags = flags };
    }

    public struct ClearValue
    {
        public Format Format;
        public Color4 Color;
        public ClearValue(Format format, Color4 color) { Format = format; Color = color; }
    }

    public struct CommandQueueDescription
    {
        public CommandListType Type;
        public int Priority;
        public CommandQueueFlags Flags;
        public uint NodeMask;
        public CommandQueueDescription(CommandListType type, int priority, CommandQueueFlags flags = CommandQueueFlags.None, uint nodeMask = 0)
        { Type = type; Priority = priority; Flags = flags; NodeMask = nodeMask; }
    }

    public struct DescriptorHeapDescription
    {
        public DescriptorHeapType Type;
        public uint DescriptorCount, NodeMask;
        public DescriptorHeapFlags Flags;
        public DescriptorHeapDescription(DescriptorHeapType type, uint descriptorCount, DescriptorHeapFlags flags = DescriptorHeapFlags.None, uint nodeMask = 0)
        { Type = type; DescriptorCount = descriptorCount; Flags = flags; NodeMask = nodeMask; }
    }

    public struct CpuDescriptorHandle
    {
        public nuint Ptr;
        public static CpuDescriptorHandle operator +(CpuDescriptorHandle h, int offset) => new CpuDescriptorHandle { Ptr = (nuint)((long)h.Ptr + offset) };
    }

    public struct GpuDescriptorHandle
    {
        public ulong Ptr;
        public static GpuDescriptorHandle operator +(GpuDescriptorHandle h, int offset) => new GpuDescriptorHandle { Ptr = (ulong)((long)h.Ptr + offset) };
    }

    public struct FeatureDataD3D12Options5 { public RaytracingTier RaytracingTier; }
    public struct FeatureDataD3D12Options6 { public VariableShadingRateTier VariableShadingRateTier; }
    public struct FeatureDataD3D12Options7 { public MeshShaderTier MeshShaderTier; }
    public struct FeatureDataD3D12Options21 { public WorkGraphsTier WorkGraphsTier; }

    public struct DescriptorRange1
    {
        public DescriptorRangeType RangeType;
        public uint NumDescriptors, BaseShaderRegister, RegisterSpace, OffsetInDescriptorsFromTableStart;
        public DescriptorRangeFlags Flags;
        public DescriptorRange1(DescriptorRangeType rangeType, uint numDescriptors, uint baseShaderRegister, uint registerSpace, uint offsetInDescriptorsFromTableStart, DescriptorRangeFlags flags)
        { RangeType = rangeType; NumDescriptors = numDescriptors; BaseShaderRegister = baseShaderRegister; RegisterSpace = registerSpace; OffsetInDescriptorsFromTableStart = offsetInDescriptorsFromTableStart; Flags = flags; }
    }

    public struct RootDescriptor1
    {
        public uint ShaderRegister, RegisterSpace;
        public RootDescriptorFlags Flags;
        public RootDescriptor1(uint shaderRegister, uint registerSpace, RootDescriptorFlags flags) { ShaderRegister = shaderRegister; RegisterSpace = registerSpace; Flags = flags; }
    }

    public struct RootDescriptorTable1
    {
        public DescriptorRange1[] Ranges;
        public RootDescriptorTable1(params DescriptorRange1[] ranges) => Ranges = ranges;
    }

    public struct RootParameter1
    {
        public RootParameterType ParameterType;
        public RootDescriptor1 Descriptor;
        public RootDescriptorTable1 DescriptorTable;
        public ShaderVisibility ShaderVisibility;
        public RootParameter1(RootParameterType parameterType, RootDescriptor1 rootDescriptor, ShaderVisibility visibility)
        { ParameterType = parameterType; Descriptor = rootDescriptor; DescriptorTable = default; ShaderVisibility = visibility; }
        public RootParameter1(RootDescriptorTable1 descriptorTable, ShaderVisibility visibility)
        { ParameterType = RootParameterType.DescriptorTable; Descriptor = default; DescriptorTable = descriptorTable; ShaderVisibility = visibility; }
    }

    public struct StaticSamplerDescription
    {
        public uint ShaderRegister, RegisterSpace, MaxAnisotropy;
        public Filter Filter;
        public TextureAddressMode AddressU, AddressV, AddressW;
        public float MipLODBias, MinLOD, MaxLOD;
        public ComparisonFunction ComparisonFunction;
        public StaticBorderColor BorderColor;
        public ShaderVisibility ShaderVisibility;
        public StaticSamplerDescription(uint shaderRegister, Filter filter, TextureAddressMode addressU, TextureAddressMode addressV, TextureAddressMode addressW,
            float mipLODBias, uint maxAnisotropy, ComparisonFunction comparisonFunction, StaticBorderColor borderColor, float minLOD, float maxLOD,
            ShaderVisibility shaderVisibility, uint registerSpace)
        {
            ShaderRegister = shaderRegister; Filter = filter; AddressU = addressU; AddressV = addressV; AddressW = addressW; MipLODBias = mipLODBias;
            MaxAnisotropy = maxAnisotropy; ComparisonFunction = comparisonFunction; BorderColor = borderColor; MinLOD = minLOD; MaxLOD = maxLOD;
            ShaderVisibility = shaderVisibility; RegisterSpace = registerSpace;
        }
    }

    public struct RootSignatureDescription1
    {
        public RootSignatureFlags Flags;
        public RootParameter1[] Parameters;
        public StaticSamplerDescription[] StaticSamplers;
        public RootSignatureDescription1(RootSignatureFlags flags, RootParameter1[] parameters, StaticSamplerDescription[] samplers)
        { Flags = flags; Parameters = parameters; StaticSamplers = samplers; }
    }

    public struct SamplerDescription
    {
        public Filter Filter;
        public TextureAddressMode AddressU, AddressV, AddressW;
        public float MipLODBias, MinLOD, MaxLOD;
        public uint MaxAnisotropy;
        public ComparisonFunction ComparisonFunction;
        public SamplerDescription(Filter filter, TextureAddressMode addressU, TextureAddressMode addressV, TextureAddressMode addressW,
            float mipLODBias, uint maxAnisotropy, ComparisonFunction comparisonFunction, float minLOD, float maxLOD)
        {
            Filter = filter; AddressU = addressU; AddressV = addressV; AddressW = addressW; MipLODBias = mipLODBias;
            MaxAnisotropy = maxAnisotropy; ComparisonFunction = comparisonFunction; MinLOD = minLOD; MaxLOD = maxLOD;
        }
    }

    public struct InputElementDescription
    {
        public string SemanticName;
        public uint SemanticIndex, AlignedByteOffset, Slot, InstanceDataStepRate;
        public Format Format;
        public InputClassification Classification;
        public InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset, uint slot)
            : this(semanticName, semanticIndex, format, offset, slot, InputClassification.PerVertexData, 0) { }
        public InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset, uint slot, InputClassification slotClass, uint stepRate)
        { SemanticName = semanticName; SemanticIndex = semanticIndex; Format = format; AlignedByteOffset = offset; Slot = slot; Classification = slotClass; InstanceDataStepRate = stepRate; }
    }

    public struct InputLayoutDescription
    {
        public InputElementDescription[] Elements;
        public InputLayoutDescription(params InputElementDescription[] elements) => Elements = elements;
    }

    public struct RenderTargetBlendDescription
    {
        public bool BlendEnable, LogicOpEnable;
        public Blend SourceBlend, DestinationBlend, SourceBlendAlpha, DestinationBlendAlpha;
        public BlendOperation BlendOperation, BlendOperationAlpha;
        public LogicOperation LogicOp;
        public ColorWriteEnable RenderTargetWriteMask;
    }

    public struct BlendDescription
    {
        public bool AlphaToCoverageEnable, IndependentBlendEnable;
        public RenderTargetBlendDescription[] RenderTarget;
        public BlendDescription() => RenderTarget = new RenderTargetBlendDescription[8];

        public static BlendDescription Opaque
        {
            get
            {
                var d = new BlendDescription();
                for (int i = 0; i < d.RenderTarget.Length; i++)
                    d.RenderTarget[i] = new RenderTargetBlendDescription { SourceBlend = Blend.One, DestinationBlend = Blend.Zero, SourceBlendAlpha = Blend.One,
                        DestinationBlendAlpha = Blend.Zero, BlendOperation = BlendOperation.Add, BlendOperationAlpha = BlendOperation.Add, RenderTargetWriteMask = ColorWriteEnable.All };
                return d;
            }
        }
    }

    public struct RasterizerDescription
    {
        public FillMode FillMode;
        public CullMode CullMode;
        public bool FrontCounterClockwise, DepthClipEnable, MultisampleEnable, AntialiasedLineEnable;
        public int DepthBias;
        public float DepthBiasClamp, SlopeScaledDepthBias;
        public uint ForcedSampleCount;
        public ConservativeRasterizationMode ConservativeRaster;

        public static RasterizerDescription CullNone => new RasterizerDescription { FillMode = FillMode.Solid, CullMode = CullMode.None, DepthClipEnable = true };
    }

    public struct DepthStencilOperationDescription
    {
        public StencilOperation StencilFailOp, StencilDepthFailOp, StencilPassOp;
        public ComparisonFunction StencilFunc;
    }

    public struct DepthStencilDescription
    {
        public bool DepthEnable, StencilEnable;
        public DepthWriteMask DepthWriteMask;
        public ComparisonFunction DepthFunc;
        public byte StencilReadMask, StencilWriteMask;
        public DepthStencilOperationDescription FrontFace, BackFace;
    }

    public struct CachedPipelineState { }

    public struct GraphicsPipelineStateDescription
    {
        public ID3D12RootSignature RootSignature;
        public ReadOnlyMemory<byte> VertexShader, PixelShader;
        public BlendDescription BlendState;
        public uint SampleMask, NodeMask;
        public RasterizerDescription RasterizerState;
        public DepthStencilDescription DepthStencilState;
        public InputLayoutDescription InputLayout;
        public PrimitiveTopologyType PrimitiveTopologyType;
        public Format[] RenderTargetFormats;
        public SampleDescription SampleDescription;
        public CachedPipelineState CachedPSO;
        public PipelineStateFlags Flags;
    }

    public struct ComputePipelineStateDescription
    {
        public ID3D12RootSignature RootSignature;
        public ReadOnlyMemory<byte> ComputeShader;
    }

    public struct PipelineStateStreamDescription
    {
        public nuint SizeInBytes;
        public IntPtr SubObjectStream;
    }

    public struct BufferShaderResourceView { public uint NumElements, StructureByteStride; }
    public struct BufferUnorderedAccessView { public uint NumElements, StructureByteStride; }

    public struct ShaderResourceViewDescription
    {
        public Format Format;
        public ShaderResourceViewDimension ViewDimension;
        public ShaderComponentMapping Shader4ComponentMapping;
        public BufferShaderResourceView Buffer;
    }

    public struct UnorderedAccessViewDescription
    {
        public Format Format;
        public UnorderedAccessViewDimension ViewDimension;
        public BufferUnorderedAccessView Buffer;
    }

    public struct RenderTargetViewDescription { }

    public struct IndexBufferView { public ulong BufferLocation; public uint SizeInBytes; public Format Format; }
    public struct VertexBufferView { public ulong BufferLocation; public uint SizeInBytes, StrideInBytes; }

    public struct SubresourceFootPrint { public Format Format; public uint Width, Height, Depth, RowPitch; }
    public struct PlacedSubresourceFootPrint { public ulong Offset; public SubresourceFootPrint Footprint; }
    public struct Box { }

    public struct TextureCopyLocation
    {
        public ID3D12Resource Resource;
        public PlacedSubresourceFootPrint PlacedFootprint;
        public uint SubresourceIndex;
        public TextureCopyLocation(ID3D12Resource resource, PlacedSubresourceFootPrint placedFootprint) { Resource = resource; PlacedFootprint = placedFootprint; SubresourceIndex = 0; }
        public TextureCopyLocation(ID3D12Resource resource, uint subresourceIndex) { Resource = resource; PlacedFootprint = default; SubresourceIndex = subresourceIndex; }
    }

    public struct ProgramIdentifier { }

    public class ID3D12Object : ComObject { public string Name { get; set; } }
    public class ID3D12DeviceChild : ID3D12Object { }
    public class ID3D12Pageable : ID3D12DeviceChild { }
    public class ID3D12RootSignature : ID3D12DeviceChild { }
    public class ID3D12PipelineState : ID3D12Pageable { }
    public class ID3D12StateObject : ID3D12Pageable { }
    public class ID3D12CommandAllocator : ID3D12Pageable { public Result Reset() => Result.Ok; }

    public class ID3D12DescriptorHeap : ID3D12Pageable
    {
        public CpuDescriptorHandle GetCPUDescriptorHandleForHeapStart() => new CpuDescriptorHandle { Ptr = (nuint)(ulong)NativePointer.ToInt64() };
        public GpuDescriptorHandle GetGPUDescriptorHandleForHeapStart() => new GpuDescriptorHandle { Ptr = (ulong)NativePointer.ToInt64() };
    }

    public class ID3D12Resource : ID3D12Pageable
    {
        public ID3D12Resource() { }
        /// <summary>Wraps a resource made elsewhere; it holds no memory here.</summary>
        public ID3D12Resource(IntPtr nativePtr) => NativePointer = nativePtr;

        /// <summary>
        /// Real Direct3D 12 gives 0 for a texture; here any resource with memory reports the CPU
        /// address of that memory.
        /// </summary>
        public ulong GPUVirtualAddress => Memory == null ? 0 : (ulong)Memory.Ptr.ToInt64();

        /// <summary>
        /// Any resource with memory maps here, including Default-heap ones that real Direct3D 12
        /// refuses to map; subresource is ignored.
        /// </summary>
        public unsafe T* Map<T>(uint subresource) where T : unmanaged
            => Memory != null ? (T*)Memory.Ptr : throw new InvalidOperationException("resource holds no memory");

        public void Unmap(uint subresource) { }

        /// <summary>
        /// Subresource is ignored.
        /// </summary>
        public void SetData<T>(T[] data, uint subresource) where T : unmanaged => Memory.Write(data);
    }

    public class ID3D12Fence : ID3D12Pageable
    {
        readonly List<(ulong Value, EventWaitHandle Event)> waiting = new List<(ulong, EventWaitHandle)>();

        public ulong CompletedValue { get; private set; }

        /// <summary>
        /// A null event, or one that is not an EventWaitHandle, is recorded but never set, and the
        /// call returns at once; real Direct3D 12 blocks on a null event until the fence reaches
        /// the value.
        /// </summary>
        public Result SetEventOnCompletion(ulong value, WaitHandle waitHandle)
        {
            lock (waiting) waiting.Add((value, waitHandle as EventWaitHandle));
            Complete(CompletedValue);
            return Result.Ok;
        }

        /// <summary>With nothing to run, work completes as soon as it is signalled.</summary>
        internal void Complete(ulong value)
        {
            // The completed value never goes down, unlike a real fence, where signalling a smaller
            // value lowers it.
            CompletedValue = Math.Max(CompletedValue, value);
            lock (waiting)
                waiting.RemoveAll(w => { if (w.Value > CompletedValue) return false; w.Event?.Set(); return true; });
        }
    }

    public class ID3D12CommandList : ID3D12DeviceChild { }

    /// <summary>Recording does nothing: there is no GPU to run the commands.</summary>
    public class ID3D12GraphicsCommandList : ID3D12CommandList
    {
        public Result Close() => Result.Ok;
        public Result Reset(ID3D12CommandAllocator allocator, ID3D12PipelineState initialState = null) => Result.Ok;
        public void ClearRenderTargetView(CpuDescriptorHandle renderTargetView, Color4 colorRGBA) { }
        public void CopyResource(ID3D12Resource dstResource, ID3D12Resource srcResource) { }
        public void CopyTextureRegion(TextureCopyLocation dst, uint dstX, uint dstY, uint dstZ, TextureCopyLocation src, Box? srcBox = null) { }
        public void Dispatch(uint x, uint y, uint z) { }
        public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation, uint startInstanceLocation) { }
        public void IASetIndexBuffer(IndexBufferView? view) { }
        public void IASetPrimitiveTopology(PrimitiveTopology primitiveTopology) { }
        public void IASetVertexBuffers(uint startSlot, VertexBufferView view) { }
        public void OMSetRenderTargets(CpuDescriptorHandle renderTargetDescriptor) { }
        public void ResourceBarrierTransition(ID3D12Resource resource, ResourceStates stateBefore, ResourceStates stateAfter) { }
        public void RSSetScissorRects(RawRect rect) { }
        public void RSSetViewports(Viewport viewport) { }
        public void SetComputeRootConstantBufferView(uint rootParameterIndex, ulong bufferLocation) { }
        public void SetComputeRootDescriptorTable(uint rootParameterIndex, GpuDescriptorHandle baseDescriptor) { }
        public void SetComputeRootSignature(ID3D12RootSignature rootSignature) { }
        public void SetDescriptorHeaps(params ID3D12DescriptorHeap[] descriptorHeaps) { }
        public void SetGraphicsRootConstantBufferView(uint rootParameterIndex, ulong bufferLocation) { }
        public void SetGraphicsRootDescriptorTable(uint rootParameterIndex, GpuDescriptorHandle baseDescriptor) { }
        public void SetGraphicsRootSignature(ID3D12RootSignature rootSignature) { }
        public void SetPipelineState(ID3D12PipelineState pipelineState) { }
    }

    public class ID3D12GraphicsCommandList6 : ID3D12GraphicsCommandList { }

    public class ID3D12CommandQueue : ID3D12Pageable
    {
        /// <summary>
        /// Nothing runs, so copies never move data between resources.
        /// </summary>
        public void ExecuteCommandList(ID3D12CommandList commandList) { }

        public Result Signal(ID3D12Fence fence, ulong value)
        {
            // The fence completes at the call, not after the queue's earlier work, so a CPU wait
            // on it never has to wait.
            fence.Complete(value);
            return Result.Ok;
        }
    }

    public class ID3D12Device : ID3D12Object
    {
        public Result DeviceRemovedReason => Result.Ok;

        /// <summary>No optional feature: every tier reads NotSupported.</summary>
        public T CheckFeatureSupport<T>(Feature feature) where T : struct => default;

        /// <summary>
        /// Fixed at 32 for every heap type; real sizes depend on hardware and heap type.
        /// </summary>
        public uint GetDescriptorHandleIncrementSize(DescriptorHeapType descriptorHeapType) => 32;

        public ID3D12CommandAllocator CreateCommandAllocator(CommandListType type) => new ID3D12CommandAllocator();
        public T CreateCommandList<T>(CommandListType type, ID3D12CommandAllocator commandAllocator, ID3D12PipelineState initialState) where T : ComObject => Create<T>();
        public ID3D12CommandQueue CreateCommandQueue(CommandListType type) => new ID3D12CommandQueue();
        public ID3D12CommandQueue CreateCommandQueue(CommandQueueDescription description) => new ID3D12CommandQueue();
        public ID3D12Fence CreateFence(ulong initialValue, FenceFlags flags = FenceFlags.None) { var f = new ID3D12Fence(); f.Complete(initialValue); return f; }
        public ID3D12DescriptorHeap CreateDescriptorHeap(DescriptorHeapDescription description) => new ID3D12DescriptorHeap();
        public ID3D12RootSignature CreateRootSignature(RootSignatureDescription1 description) => new ID3D12RootSignature();
        public ID3D12PipelineState CreateGraphicsPipelineState(GraphicsPipelineStateDescription description) => new ID3D12PipelineState();
        public ID3D12PipelineState CreateComputePipelineState(ComputePipelineStateDescription description) => new ID3D12PipelineState();
        public ID3D12PipelineState CreatePipelineState<TStream>(TStream stream) => new ID3D12PipelineState();
        /// <summary>
        /// The handle is ignored; a new empty object comes back.
        /// </summary>
        public T OpenSharedHandle<T>(IntPtr handle) where T : ComObject => Create<T>();

        public ID3D12Resource CreateCommittedResource(HeapType heapType, ResourceDescription description, ResourceStates initialResourceState, ClearValue? optimizedClearValue = null)
            => new ID3D12Resource().WithMemory<ID3D12Resource>(description.ByteSize);

        /// <summary>
        /// None of these write a descriptor; heap handles here are only addresses.
        /// </summary>
        public void CreateRenderTargetView(ID3D12Resource resource, RenderTargetViewDescription? description, CpuDescriptorHandle destDescriptor) { }
        public void CreateShaderResourceView(ID3D12Resource resource, ShaderResourceViewDescription? description, CpuDescriptorHandle destDescriptor) { }
        public void CreateUnorderedAccessView(ID3D12Resource resource, ID3D12Resource counterResource, UnorderedAccessViewDescription? description, CpuDescriptorHandle destDescriptor) { }
        public void CreateSampler(SamplerDescription description, CpuDescriptorHandle destDescriptor) { }
    }

    public class ID3D12Device10 : ID3D12Device { }
}

namespace Vortice.Direct3D12.Debug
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

    public class ID3D12Debug : ComObject { public void EnableDebugLayer() { } }

    /// <summary>Nothing reports messages here, so the queue stays empty.</summary>
    public class ID3D12InfoQueue : ComObject
    {
        public bool MuteDebugOutput { get; set; }
        public ulong NumStoredMessages => 0;
        public Message GetMessage(ulong messageIndex) => throw new ArgumentOutOfRangeException(nameof(messageIndex));
        public void ClearStoredMessages() { }
    }
}

namespace Vortice.Direct3D12.Shader { internal static class Marker { } }
