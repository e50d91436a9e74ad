/*
 * Sets up a Direct3D 12 device and the resources the renderer draws with, in one pass of
 * InitializeRenderer against a window handle. It picks a hardware adapter, creates the device at
 * feature level 12_2 or 12_0, and records which optional features the device reports: work graphs,
 * raytracing, mesh shaders and variable-rate shading. It then creates the direct queue, the fence,
 * the swap chain unless headless, the off-screen float render targets, descriptor heaps, samplers,
 * persistently mapped upload buffers and a full-screen quad. Shader bytecode compiled from one
 * source feeds every pipeline builder. Views are then written at fixed heap slots, so resources
 * must exist before their views and bytecode before any pipeline.
 */
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using Vortice.Mathematics;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using SkiaSharp;
using Vortice.Dxc;
using Vortice.Direct3D;
using Vortice.Direct3D12.Shader;
using System.Numerics;
using Vortice.D3DCompiler;
using App.Text;

using SharpGen.Runtime;
namespace DXRenderer;

/// <summary>
/// DirectX 12 renderer.
/// </summary>
public partial class DX12Renderer : IRenderer, IDisposable
{
    // ──────────────────────────────────────────────────────────────────────
    //  INITIALIZATION
    // ──────────────────────────────────────────────────────────────────────
    unsafe void InitializeRenderer(nint hwnd)
    {
        // Feature level 12_0 is the floor, so no later code has to handle a device below it.
        if (!D3D12.IsSupported(Vortice.Direct3D.FeatureLevel.Level_12_0))
            throw new InvalidOperationException(StringTable.StringResource1572());

        // The debug layer is only applied to devices created after it is enabled, so this block
        // has to run before the factory and the device below are created.
        if (Environment.GetEnvironmentVariable(StringTable.StringResource1344()) == StringTable.StringResource1272())
        {
            if (D3D12.D3D12GetDebugInterface<ID3D12Debug>(out var debugController).Success)
            {
                debugController.EnableDebugLayer();
                // Releasing the debug interface does not switch the layer off again;
                // debugLayerActive keeps the record for the factory flag and for logging.
                debugController.Dispose();
                debugLayerActive = true;
                DebugLogger.Info(StringTable.StringResource1573());
            }
        }

        // The factory gets its debug flag only when the debug layer was actually enabled above.
        dxgiFactory = DXGI.CreateDXGIFactory2<IDXGIFactory4>(debugLayerActive);

        // Hardware adapter selection: prefer GPU via DXGI 1.6, fall back to enumeration
        IDXGIAdapter1? hardwareAdapter = null;
        // QueryInterfaceOrNull yields null on a runtime without IDXGIFactory6, which selects the
        // enumeration branch; the using releases this extra reference when the method exits.
        using var factory6 = dxgiFactory.QueryInterfaceOrNull<IDXGIFactory6>();
        // With DXGI 1.6, adapter 0 in high-performance order is taken directly. Otherwise the loop
        // walks adapters by index, stops at the first whose flags lack Software, and disposes and
        // nulls each software adapter it passes.
        if (factory6 != null)
            factory6.EnumAdapterByGpuPreference(0, Vortice.DXGI.GpuPreference.HighPerformance, out hardwareAdapter).CheckError();
        else
            for (uint i = 0; dxgiFactory.EnumAdapters1(i, out hardwareAdapter).Success; ++i)
                if ((hardwareAdapter.Description1.Flags & Vortice.DXGI.AdapterFlags.Software) == 0) break;
                else { hardwareAdapter.Dispose(); hardwareAdapter = null; }

        // Reaching here with null means neither branch produced an adapter, and startup stops.
        if (hardwareAdapter == null)
            throw new InvalidOperationException(StringTable.StringResource1574());
        // Releases the adapter when an exception leaves this constructor early.
        using var adapterOnThrow = hardwareAdapter;

        // WorkGraphs requires feature level 12_2; fall back to 12_0 on older hardware
        bool forceFL121 = Environment.GetEnvironmentVariable(StringTable.StringResource1575()) == StringTable.StringResource1576();
        // The || short-circuits, so when the override is set, creation at 12_2 is never attempted.
        // The 12_0 retry uses CheckError, so a failure there throws instead of continuing with no
        // device.
        if (forceFL121 || D3D12.D3D12CreateDevice<ID3D12Device>(hardwareAdapter, Vortice.Direct3D.FeatureLevel.Level_12_2, out var baseDevice).Failure)
        {
            // The logged message tells whether the override or a failed 12_2 creation caused the
            // fallback.
            DebugLogger.Info(forceFL121 ? StringTable.StringResource1578() : StringTable.StringResource1577());
            D3D12.D3D12CreateDevice<ID3D12Device>(hardwareAdapter, Vortice.Direct3D.FeatureLevel.Level_12_0, out baseDevice).CheckError();
            // isFeatureLevel12_2 records whether the device was created at 12_2; the Options21
            // work-graph query further down runs only when it is true.
            isFeatureLevel12_2 = false;
        }
        else
            isFeatureLevel12_2 = true;
        // QueryInterface, unlike the OrNull form used elsewhere, throws when ID3D12Device10 is
        // unavailable. The queried interface holds its own reference, so baseDevice is released
        // right after.
        device = baseDevice.QueryInterface<ID3D12Device10>();
        baseDevice.Dispose();

        // An info queue is only exposed while the debug layer is on, so null here is the normal
        // case and just skips message logging.
        infoQueue = device.QueryInterfaceOrNull<ID3D12InfoQueue>();
        if (infoQueue != null)
        {
            infoQueue.MuteDebugOutput = false;
            LogDebugMessages(StringTable.StringResource1579());
        }

        // Check feature support (D3D12_FEATURE_D3D12_OPTIONS21 for WorkGraphs)
        WorkGraphsSupported = false;
        // Work-graph support is queried only on a 12_2 device; if the query throws,
        // WorkGraphsSupported stays false.
        if (isFeatureLevel12_2)
        {
            try
            {
                var options21 = device.CheckFeatureSupport<FeatureDataD3D12Options21>(Vortice.Direct3D12.Feature.Options21);
                // Any tier other than NotSupported counts as support; the tier itself is only
                // logged.
                WorkGraphsSupported = options21.WorkGraphsTier != WorkGraphsTier.NotSupported;
                DebugLogger.Info($"{StringTable.StringResource1580()}{options21.WorkGraphsTier}");
            }
            catch
            {
                DebugLogger.Info(StringTable.StringResource1581());
            }
        }

        // Each feature query sits in its own try, so a runtime that rejects one query still
        // records the others. On failure the flag goes to false and any stored tier to 0.
        try
        {
            var options5 = device.CheckFeatureSupport<FeatureDataD3D12Options5>(Vortice.Direct3D12.Feature.Options5);
            DxrSupported = options5.RaytracingTier != Vortice.Direct3D12.RaytracingTier.NotSupported;
            raytracingTier = (int)options5.RaytracingTier;
            DebugLogger.Info($"{StringTable.StringResource1582()}{options5.RaytracingTier}");
        }
        catch
        {
            DxrSupported = false;
            raytracingTier = 0;
            DebugLogger.Info(StringTable.StringResource1583());
        }

        try
        {
            var options7 = device.CheckFeatureSupport<FeatureDataD3D12Options7>(Vortice.Direct3D12.Feature.Options7);
            // For mesh shaders only the boolean is kept; no tier field is stored.
            MeshShadersSupported = options7.MeshShaderTier != Vortice.Direct3D12.MeshShaderTier.NotSupported;
            DebugLogger.Info($"{StringTable.StringResource1584()}{options7.MeshShaderTier}");
        }
        catch
        {
            MeshShadersSupported = false;
            DebugLogger.Info(StringTable.StringResource1585());
        }

        // Check ShadingRate capability (D3D12_FEATURE_D3D12_OPTIONS6)
        try
        {
            var options6 = device.CheckFeatureSupport<FeatureDataD3D12Options6>(Vortice.Direct3D12.Feature.Options6);
            VrsSupported = options6.VariableShadingRateTier != Vortice.Direct3D12.VariableShadingRateTier.NotSupported;
            // The tier is kept as an int next to the VrsSupported flag.
            shadingRateTier = (int)options6.VariableShadingRateTier;
            DebugLogger.Info($"{StringTable.StringResource1586()}{options6.VariableShadingRateTier}");
        }
        catch
        {
            VrsSupported = false;
            shadingRateTier = 0;
            DebugLogger.Info(StringTable.StringResource1587());
        }

        DebugLogger.Info($"{StringTable.StringResource1588()}{WorkGraphsSupported}");

        // The swap chain below is created against this queue, so presentation and command
        // execution share it.
        commandQueue = device.CreateCommandQueue(CommandListType.Direct);
        commandQueue.Name = StringTable.StringResource1589();

        // The fence starts at 0, and fenceValue is incremented before each signal, so a signalled
        // value is always above the initial one.
        fence = device.CreateFence(0);
        // In headless mode no swap chain exists: swapChain and renderTargets stay unset, and
        // frameIndex is not read from a chain.
        if (!headless)
        {
            // The flip-discard model needs single-sample back buffers; here there are FrameCount
            // buffers sized to the render resolution.
            SwapChainDescription1 scDesc = new() {
                BufferCount = FrameCount,
                Width = (uint)renderWidth,
                Height = (uint)renderHeight,
                Format = Format.R8G8B8A8_UNorm,
                BufferUsage = Usage.RenderTargetOutput,
                SwapEffect = SwapEffect.FlipDiscard,
                SampleDescription = new SampleDescription(1, 0)
            };
            using var swapChain1 = dxgiFactory.CreateSwapChainForHwnd(commandQueue, hwnd, scDesc);

            // Alt+Enter is ignored, so DXGI does not toggle fullscreen for this window on its own.
            dxgiFactory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);

            // swapChain1 is released when the block ends, and the IDXGISwapChain3 reference keeps
            // the chain alive. CurrentBackBufferIndex gives the slot for the first frame.
            swapChain = swapChain1.QueryInterface<IDXGISwapChain3>();
            frameIndex = (int)swapChain.CurrentBackBufferIndex;
        }

        // One RTV slot per back buffer. The heap is created even when headless, but its slots are
        // written only when a swap chain exists.
        rtvHeap = device.CreateDescriptorHeap(new(DescriptorHeapType.RenderTarget, FrameCount));
        rtvDescriptorSize = device.GetDescriptorHandleIncrementSize(DescriptorHeapType.RenderTarget);
        var rtvHandle = rtvHeap.GetCPUDescriptorHandleForHeapStart();
        if (!headless)
        {
            for (int i = 0; i < FrameCount; i++)
            {
                renderTargets[i] = swapChain.GetBuffer<ID3D12Resource>((uint)i);
                device.CreateRenderTargetView(renderTargets[i], null, rtvHandle);
                // Buffer i's view ends up at heap start plus i times rtvDescriptorSize; with an
                // increment of 32, buffer 1 sits at offset 32.
                rtvHandle += (int)rtvDescriptorSize;
            }
        }

        // Scene, narrow and history are full-resolution RGBA16 float targets, each with its own
        // one-slot RTV heap. The opaque-black clear value given at creation is the color the
        // driver optimizes clears for.
        sceneRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTarget, 1));
        sceneTarget = device.CreateCommittedResource(HeapType.Default,
                    ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                    ResourceStates.Common,
                    new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
        device.CreateRenderTargetView(sceneTarget, null, sceneRtvHeap.GetCPUDescriptorHandleForHeapStart());
        narrowRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTarget, 1));
        narrowTarget = device.CreateCommittedResource(HeapType.Default,
                    ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                    ResourceStates.Common,
                    new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
        device.CreateRenderTargetView(narrowTarget, null, narrowRtvHeap.GetCPUDescriptorHandleForHeapStart());
        historyTarget = device.CreateCommittedResource(HeapType.Default,
                    ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                    ResourceStates.Common,
                    new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
        sceneTarget.Name = StringTable.StringResource1590(); narrowTarget.Name = StringTable.StringResource1591(); historyTarget.Name = StringTable.StringResource1592();
        historyRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTarget, 1));
        device.CreateRenderTargetView(historyTarget, null, historyRtvHeap.GetCPUDescriptorHandleForHeapStart());
        // 40 shader-visible CBV/SRV/UAV slots. This method writes slots 0 to 7 and 14 to 17; it
        // does not write the others.
        descriptorHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView, 40, DescriptorHeapFlags.ShaderVisible));
        descriptorIncrement = device.GetDescriptorHandleIncrementSize(DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView);
        // Slot 0 clamps and slot 1 wraps. Both filter linearly for min and mag with point mips.
        // The object initializer runs after the constructor, so MaxLOD = 0 replaces the
        // float.MaxValue passed in, and only mip 0 is ever sampled.
        uiSamplerHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.Sampler, 2, DescriptorHeapFlags.ShaderVisible));
        device.CreateSampler(new SamplerDescription(Vortice.Direct3D12.Filter.MinMagLinearMipPoint, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue) { MaxLOD = 0 }, uiSamplerHeap.GetCPUDescriptorHandleForHeapStart());
        // The wrap sampler goes one sampler-heap increment past the start, which is slot 1.
        device.CreateSampler(new SamplerDescription(Vortice.Direct3D12.Filter.MinMagLinearMipPoint, TextureAddressMode.Wrap, TextureAddressMode.Wrap, TextureAddressMode.Wrap, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue) { MaxLOD = 0 }, uiSamplerHeap.GetCPUDescriptorHandleForHeapStart() + (int)device.GetDescriptorHandleIncrementSize(DescriptorHeapType.Sampler));

        // Each in-flight frame gets its own allocator; an allocator may only be reset after the
        // GPU has finished the commands recorded from it. The index suffix tells the names apart.
        for (int i = 0; i < FrameCount; ++i)
        {
            commandAllocators[i] = device.CreateCommandAllocator(CommandListType.Direct);
            commandAllocators[i].Name = StringTable.StringResource1593() + i;
        }
        // A new command list starts open for recording, so it is closed right away; it must be
        // closed before it is executed or reset against another allocator.
        commandList = device.CreateCommandList<ID3D12GraphicsCommandList6>(CommandListType.Direct, commandAllocators[0], null);
        commandList.Close();

        // Execute initial empty command list
        commandQueue.ExecuteCommandList(commandList);
        // The increment comes before the signal: starting from 0, the queue signals 1, and code
        // waiting on this submission compares the fence's completed value with 1.
        fenceValue++;
        commandQueue.Signal(fence, fenceValue);
        // Constant buffers must be 256-byte aligned. Adding 255 and masking off the low eight bits
        // rounds up: 20 bytes becomes 256 and 260 becomes 512.
        uint cbSize1 = (uint)((Marshal.SizeOf<AudioUBO>() + 255) & ~255);
        uint cbSize2 = (uint)((Marshal.SizeOf<TimeCB>() + 255) & ~255);
        audioConstantBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(cbSize1),
                                ResourceStates.GenericRead);
        unsafe
        {
            // Upload-heap buffers can stay mapped for their whole life, so audioUboPtr and
            // timeConstantPointer write straight into GPU-visible memory without a map per frame.
            audioUboPtr = (nint)audioConstantBuffer.Map<byte>(0);
            timeConstantBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(cbSize2),
                                    ResourceStates.GenericRead);
            timeConstantPointer = (nint)timeConstantBuffer.Map<byte>(0);
        }

        // 256 bytes is one aligned constant block.
        const uint dspParamsSize = 256u;
        dspParamsBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(dspParamsSize),
                                ResourceStates.GenericRead);
        unsafe
        {
            dspParamsPointer = (nint)dspParamsBuffer.Map<byte>(0);
        }

        const uint renderModelSize = 256u;
        renderModelBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(renderModelSize),
                                ResourceStates.GenericRead);
        unsafe
        {
            renderModelPointer = (nint)renderModelBuffer.Map<byte>(0);
        }
        // Twelve floats, three float4 rows, fill 48 of the buffer's 256 bytes; this copy does not
        // touch the rest.
        float[] renderModelUBOInit = { 0f,0f,0f,0f, 0f,0f,0f,1f, 0.063f,0f,0.75f,0.1f };
        Marshal.Copy(renderModelUBOInit, 0, renderModelPointer, 12);

        // palettePointer is assigned before UploadPalette runs.
        paletteBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(256), ResourceStates.GenericRead);
        unsafe { palettePointer = (nint)paletteBuffer.Map<byte>(0); }

        UploadPalette();

        // A 1024x3 R32_Float texture. It starts in CopyDest, so the data copied from
        // spectrumUploadBuffer can land in it.
        spectrumTexture = device.CreateCommittedResource(
            HeapType.Default,
            ResourceDescription.Texture2D(Format.R32_Float, 1024, 3, arraySize: 1, flags: ResourceFlags.AllowUnorderedAccess),
            ResourceStates.CopyDest);
        spectrumTexture.Name = StringTable.StringResource1594();

        // 1024 by 3 floats of 4 bytes gives 12,288 bytes. One texture row is 1024 times 4, or 4096
        // bytes, already a multiple of 256, so the tightly packed buffer matches the copy pitch.
        spectrumStride = 1024 * 3 * 4;
        spectrumUploadBuffer = device.CreateCommittedResource(
            HeapType.Upload,
            ResourceDescription.Buffer(spectrumStride),
            ResourceStates.GenericRead);
        // The buffer starts as all zeros.
        spectrumUploadBuffer.SetData(new float[1024 * 3], 0);

        // The half-resolution targets exist only when IsReady; otherwise the SRV slots for them
        // alias sceneTarget, so the descriptor layout never has gaps.
        if (IsReady)
        {
            // Integer division sets the half-resolution size: 1920x1080 gives 960x540, and an odd
            // width of 1281 gives 640.
            halfResPassTarget = device.CreateCommittedResource(HeapType.Default,
                        ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)(renderWidth / 2), (uint)(renderHeight / 2), 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                        ResourceStates.Common,
                        new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
            halfResPassTarget.Name = StringTable.StringResource1595();
            halfResOverlayTarget = device.CreateCommittedResource(HeapType.Default,
                        ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)(renderWidth / 2), (uint)(renderHeight / 2), 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                        ResourceStates.Common,
                        new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
            halfResOverlayTarget.Name = StringTable.StringResource1596();
            halfResRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTarget, 2));
            var passRtvHandle = halfResRtvHeap.GetCPUDescriptorHandleForHeapStart();
            device.CreateRenderTargetView(halfResPassTarget, null, passRtvHandle);
            var overlayRtvHandle = halfResRtvHeap.GetCPUDescriptorHandleForHeapStart();
            // The overlay view sits one RTV increment past the pass view. The size queried earlier
            // applies because increments depend only on the heap type.
            overlayRtvHandle.Ptr += rtvDescriptorSize;
            device.CreateRenderTargetView(halfResOverlayTarget, null, overlayRtvHandle);
        }

        // The composite target has the same full-resolution RGBA16 float shape and black clear as
        // the scene target.
        compositeTarget = device.CreateCommittedResource(HeapType.Default,
                    ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.AllowRenderTarget),
                    ResourceStates.Common,
                    new ClearValue(Format.R16G16B16A16_Float, new Color4(0.0f, 0.0f, 0.0f, 1f)));
        compositeTarget.Name = StringTable.StringResource1597();
        compositeRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTarget, 1));
        device.CreateRenderTargetView(compositeTarget, null, compositeRtvHeap.GetCPUDescriptorHandleForHeapStart());

        // The overlay texture is 8-bit RGBA and starts in CopyDest, ready to receive copies from
        // skiaOverlayUploadBuffer.
        skiaOverlayTexture = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Texture2D(Format.R8G8B8A8_UNorm, (uint)renderWidth, (uint)renderHeight), ResourceStates.CopyDest);
        skiaOverlayTexture.Name = StringTable.StringResource1598();
        // Four bytes per R8G8B8A8 pixel, each row rounded up to the 256-byte pitch a texture copy
        // needs; 1920x1080 gives 8,294,400 bytes, which is already aligned, while 100x100 rounds
        // each 400-byte row up to 512 and gives 51,200.
        skiaOverlayUploadSize = (((uint)renderWidth * 4 + 255U) & ~255U) * (uint)renderHeight;

        skiaOverlayUploadBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(skiaOverlayUploadSize), ResourceStates.GenericRead);
        unsafe
        {
            skiaOverlayUploadPointer = (nint)skiaOverlayUploadBuffer.Map<byte>(0);
            // The mapped upload memory is zeroed, so an upload made before anything is drawn is
            // all zero bytes, which is transparent black in R8G8B8A8.
            var dst = new Span<byte>((void*)skiaOverlayUploadPointer, (int)skiaOverlayUploadSize); dst.Clear();
            // The overlay is sized to the render resolution, matching the texture and upload
            // buffer above.
            skiaOverlay = new SkiaOverlay(renderWidth, renderHeight);
        }

        // Four vertices of five floats each. The first three span clip space from -1 to 1 with z
        // at 0, and the last two run from 0 to 1 across the same corners.
        float[] qv = { -1f, -1f, 0f, 0f, 0f, 1f, -1f, 0f, 1f, 0f, -1f, 1f, 0f, 0f, 1f, 1f, 1f, 0f, 1f, 1f };
        // Two triangles, 0-1-2 and 2-1-3, share the edge between vertices 1 and 2 and cover the
        // quad.
        uint[] qi = { 0, 1, 2, 2, 1, 3 };
        // 20 floats give 80 bytes, and the 6 indices below give 24.
        uint vbSize = (uint)(qv.Length * sizeof(float));
        quadVertexBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(vbSize), ResourceStates.GenericRead);
        quadVertexBuffer.SetData(qv, 0);
        uint ibSize = (uint)(qi.Length * sizeof(uint));
        quadIndexBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(ibSize), ResourceStates.GenericRead);
        quadIndexBuffer.SetData(qi, 0);

        // The root signature is created before any of the pipeline builders below run.
        CreateGraphicsRootSignature();
        string shaderSource = StringTable.StringResource369();
        InitializeCompiler();

        byte[] shaderBlob;
        // DXC is tried first. Any exception from it falls back to the legacy D3DCompiler with a
        // different profile argument, and without DXC the legacy compiler is used directly. Either
        // way shaderBlob holds the bytecode.
        if (DxcCompiler != null)
        {
            try
            {
                shaderBlob = CompileShader(shaderSource, StringTable.StringResource366(), StringTable.StringResource1599(), StringTable.StringResource1600());
            }
            catch
            {
                shaderBlob = Vortice.D3DCompiler.Compiler.Compile(shaderSource, StringTable.StringResource366(), StringTable.StringResource1600(), StringTable.StringResource371(), Vortice.D3DCompiler.ShaderFlags.None, Vortice.D3DCompiler.EffectFlags.None).ToArray();
            }
        }
        else
            shaderBlob = Vortice.D3DCompiler.Compiler.Compile(shaderSource, StringTable.StringResource366(), StringTable.StringResource1600(), StringTable.StringResource371(), Vortice.D3DCompiler.ShaderFlags.None, Vortice.D3DCompiler.EffectFlags.None).ToArray();

        ReadOnlySpan<byte> bytecode = new ReadOnlySpan<byte>(shaderBlob);
        // shaderBytecode keeps the array itself, and the span reads that same array.
        shaderBytecode = shaderBlob;
        // Every builder gets the same bytecode. WidePipelineState can still be null afterwards,
        // and the block below handles that case.
        InitializeModes(bytecode);
        CreateWidePipeline(bytecode);
        CreateNarrowPipeline(bytecode);
        CreateTexturedPipeline(bytecode);
        CreateDepthPipeline(bytecode);
        CreateBlendPipeline(bytecode);

        // The fallback pairs a separately compiled pixel shader with the shared bytecode at
        // R8G8B8A8. A failure is only logged, so WidePipelineState can remain null and startup
        // goes on.
        if (WidePipelineState == null)
        {
            try
            {
                byte[] pixelShader = CompileShader(StringTable.StringResource1601(), StringTable.StringResource366(), StringTable.StringResource1602(), StringTable.StringResource1603(), StringTable.StringResource368());
                GraphicsPipelineStateDescription psoDesc = BuildPipelineStateDescription(bytecode, pixelShader, Format.R8G8B8A8_UNorm);
                WidePipelineState = device.CreateGraphicsPipelineState(psoDesc);
                DebugLogger.Info(StringTable.StringResource1604());
            }
            catch (Exception ex)
            {
                DebugLogger.Error(StringTable.StringResource1605() + ex.Message);
            }
        }

        // The scene pipelines count as ready only when IsReady is set and all three of their
        // states exist; the full set also needs the textured and depth states.
        bool scenePipelinesReady = IsReady && ScenePipelineState != null && OverlayPipelineState != null && PostPipelineState != null;
        bool allPipelinesReady = scenePipelinesReady && TexturedPipelineState != null && DepthPipelineState != null;
        // Three status levels: no wide pipeline, everything ready, or the wide pipeline with some
        // others missing.
        string pipelineStatus = WidePipelineState == null ? StringTable.StringResource1608() : allPipelinesReady ? StringTable.StringResource1607() : StringTable.StringResource1606();
        // The blend entry reads as present only when BlendPipelineState exists and
        // skiaOverlayEnabled is also set.
        DebugLogger.Info(
            $"{StringTable.StringResource1609()}{ModeNames.Count}" +
            $"{StringTable.StringResource1610()}{(scenePipelinesReady ? StringTable.StringResource1508() : StringTable.StringResource1611())}" +
            $"{StringTable.StringResource1509()}{(TexturedPipelineState != null ? StringTable.StringResource1508() : StringTable.StringResource1611())}" +
            $"{StringTable.StringResource1510()}{(DepthPipelineState != null ? StringTable.StringResource1508() : StringTable.StringResource1611())}" +
            $"{StringTable.StringResource1511()}{(NarrowPipelineState != null ? StringTable.StringResource1508() : StringTable.StringResource1512())}" +
            $"{StringTable.StringResource1513()}{(BlendPipelineState != null && skiaOverlayEnabled ? StringTable.StringResource1508() : StringTable.StringResource1514())}" +
            $"{StringTable.StringResource1515()}{pipelineStatus}");

        // The shader-visible heap order is fixed and is read by index from shaders: 0
        // spectrumTexture, 1 sceneTarget, 2 narrowTarget, 3 halfResPassTarget, 4 halfResOverlayTarget,
        // 5 historyTarget, 6 compositeTarget, 7 skiaOverlayTexture.
        var srvHandle = descriptorHeap.GetCPUDescriptorHandleForHeapStart();
        // A null view description makes each SRV use its resource's own format and full mip range.
        device.CreateShaderResourceView(spectrumTexture, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(sceneTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(narrowTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(halfResPassTarget != null ? halfResPassTarget : sceneTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(halfResOverlayTarget != null ? halfResOverlayTarget : sceneTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(historyTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(compositeTarget, null, srvHandle);
        srvHandle += (int)descriptorIncrement;
        device.CreateShaderResourceView(skiaOverlayTexture, null, srvHandle);

        // Slot n sits at heap start plus n times descriptorIncrement, so slot 14 is 14 increments
        // in.
        var aliasHandle = descriptorHeap.GetCPUDescriptorHandleForHeapStart();
        // Slots 14 through 17 are filled with sceneTarget views so each of them holds a valid
        // descriptor.
        for (int i = 0; i < 4; i++)
            device.CreateShaderResourceView(sceneTarget, null, aliasHandle + (int)(descriptorIncrement * (14 + i)));

        // These two calls run after the fixed SRV slots are written.
        CreatePipelines(bytecode);
        CreateBuffersAndDescriptors();

        try
        {
            // A HUD failure, including one in SetPerceptData, is logged and leaves hud null; the
            // renderer keeps starting without it.
            hud = new DX12HUD(device, renderWidth, renderHeight, bytecode);
            hud.SetPerceptData(GpuPercept);
            DebugLogger.Info(StringTable.StringResource1516());
        }
        catch (Exception ex)
        {
            DebugLogger.Error(StringTable.StringResource1517() + ex.Message);
            hud = null;
        }

        // The validator is created last, once the device and the pipelines exist.
        Validator = new PipelineValidator();
        DebugLogger.Info(StringTable.StringResource1518());
        // The adapter is released here at the end; an exception earlier in this method leaves it
        // to the using above.
        hardwareAdapter.Dispose();

        // The summary logs the render size, the mode count and work-graph support.
        DebugLogger.Info(
            $"{StringTable.StringResource1519()}{renderWidth}{StringTable.StringResource1099()}{renderHeight}" +
            $"{StringTable.StringResource193()}{ModeNames.Count}{StringTable.StringResource1520()}{WorkGraphsSupported}");
    }
}
