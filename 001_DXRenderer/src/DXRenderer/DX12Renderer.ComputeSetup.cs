/*
 * Creates the GPU resources, descriptor views, root signatures and pipeline states for the
 * renderer's compute and graphics work. CreatePipelines builds per-slot color textures and back
 * buffers, one root signature shared by the per-mode compute pipelines and the graphics pipeline,
 * then persistently mapped upload buffers and an async compute queue. CreateBuffersAndDescriptors
 * builds the analysis and percept buffers, their double-buffered readbacks, and a separate compute
 * root signature and pipeline. Both methods write views into the shared descriptor heap at fixed,
 * non-overlapping slots and need device, descriptorHeap and descriptorIncrement to be ready first.
 * Each shader goes through LoadShaderSource, ResolveShaderIncludes and CompileShader before its
 * pipeline state is created.
 */
using System;
using App.Text;
using AudioPipeline;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace DXRenderer {
    public partial class DX12Renderer {

        #region Private Methods

        /// <summary>
        /// Builds the render targets and pipelines in a fixed order: textures, then views, then the
        /// root signature, then the pipelines that reference it. IsInitialized only becomes true
        /// once the graphics pipeline exists, and vertexShaderBytecode is used only when the
        /// graphics shader source is found.
        /// </summary>
        private unsafe void CreatePipelines(ReadOnlySpan<byte> vertexShaderBytecode) {
            // Any exception from a later step lands in the outer catch. Resources created before
            // the failure stay assigned to their fields.
            try {
                // Create one color texture (UAV) and one back buffer per mode
                for (int x = 0; x < BufferSlotCount; x++) {
                    // Color textures carry the unordered-access flag so compute shaders can write
                    // them through the UAVs at slots 24 and up. They also use the same float
                    // format that the graphics pipeline targets.
                    colorTextures[x] = device.CreateCommittedResource(
                        HeapType.Default,
                        ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.AllowUnorderedAccess),
                        ResourceStates.Common
                    );
                    // The slot index is appended to each debug name so that each slot's texture
                    // shows up under its own name in graphics debugging tools.
                    colorTextures[x].Name = StringTable.StringResource1521() + x;
                    DebugLogger.Info(StringTable.StringResource1522() + x + StringTable.StringResource1523());

                    // Back buffers have no resource flags, so the only views built for them are
                    // SRVs. They cannot be bound as UAVs or render targets.
                    backBuffers[x] = device.CreateCommittedResource(
                        HeapType.Default,
                        ResourceDescription.Texture2D(Format.R16G16B16A16_Float, (uint)renderWidth, (uint)renderHeight, 1, 0, 1, 0, ResourceFlags.None),
                        ResourceStates.Common
                    );
                    backBuffers[x].Name = StringTable.StringResource1524() + x;
                }
                DebugLogger.Info(StringTable.StringResource1525());

                // Views go to fixed slots computed from the heap start. Slot n sits n times the
                // descriptor increment past the CPU handle.
                var srvCpuHandle = descriptorHeap.GetCPUDescriptorHandleForHeapStart();
                int descriptorSize = (int)descriptorIncrement;

                // Color texture SRVs at 8..13
                for (int t = 0; t < BufferSlotCount; t++) {
                    // A null description gives the default view of the whole texture. For t = 2
                    // the view lands at slot 10, that is, 10 * descriptorSize bytes from the heap
                    // start.
                    device.CreateShaderResourceView(colorTextures[t], null, srvCpuHandle + descriptorSize * (8 + t));
                }

                // Back buffer SRVs at 18..23
                for (int b = 0; b < BufferSlotCount; b++) {
                    // The three slot ranges starting at 8, 18 and 24 stay apart only while
                    // BufferSlotCount is at most six. At seven, back buffer slot 18 + 6 = 24 would
                    // overwrite the first color UAV.
                    device.CreateShaderResourceView(backBuffers[b], null, srvCpuHandle + descriptorSize * (18 + b));
                }

                // Color texture UAVs at 24..29
                for (int u = 0; u < BufferSlotCount; u++) {
                    // The UAV has no counter resource and uses the default description, so it
                    // covers mip 0 of the full texture.
                    device.CreateUnorderedAccessView(colorTextures[u], null, null, srvCpuHandle + descriptorSize * (24 + u));
                }

                // Callers bind by position in this array: indices 0 to 6 are root CBVs at b0 to
                // b6, index 7 is the t0 SRV table, and index 8 is the u0 UAV table. Reordering
                // entries changes every binding index.
                var rootParameters = new RootParameter1[] {
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(0, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(1, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(2, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(3, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(4, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(5, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(6, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    // Descriptor table with one SRV at t0
                    new RootParameter1(new RootDescriptorTable1(
                        new DescriptorRange1(DescriptorRangeType.ShaderResourceView,
                            1, 0, 0, uint.MaxValue, DescriptorRangeFlags.None)),
                        ShaderVisibility.All),
                    // Descriptor table with one UAV at u0
                    new RootParameter1(new RootDescriptorTable1(
                        new DescriptorRange1(DescriptorRangeType.UnorderedAccessView,
                            1, 0, 0, uint.MaxValue, DescriptorRangeFlags.None)),
                        ShaderVisibility.All)
                };

                // The single sampler at s0 uses linear min/mag filtering with point mip selection
                // and clamp addressing. The anisotropy and comparison values have no effect under
                // this non-anisotropic, non-comparison filter.
                var staticSamplers = new StaticSamplerDescription[] {
                    new StaticSamplerDescription(0, Filter.MinMagLinearMipPoint,
                        TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
                        0f, 16, ComparisonFunction.LessEqual, StaticBorderColor.OpaqueWhite,
                        0f, float.MaxValue, ShaderVisibility.All, 0)
                };

                // The same root signature serves both the compute pipelines below and the graphics
                // pipeline. Any shader compiled against it must declare registers that fit this
                // layout.
                var rootSigDesc = new RootSignatureDescription1(RootSignatureFlags.None, rootParameters, staticSamplers);
                graphRootSignature = device.CreateRootSignature(rootSigDesc);
                DebugLogger.Info(StringTable.StringResource1526());

                // Compile one compute pipeline per mode
                string[] shaderNames = new string[] {
                    StringTable.StringResource1527(), StringTable.StringResource1528(), StringTable.StringResource1529(),
                    StringTable.StringResource1530(), StringTable.StringResource1531(), StringTable.StringResource1532()
                };
                // shaderNames has six entries and is indexed by m. The loop therefore relies on
                // BufferSlotCount being no more than six, or the outer catch receives an
                // out-of-range exception.
                for (int m = 0; m < BufferSlotCount; m++) {
                    string? source = LoadShaderSource(shaderNames[m] + StringTable.StringResource537());
                    // If a mode's source is missing, only a warning is logged.
                    // computePipelineStates[m] is not assigned, and the remaining modes still
                    // compile.
                    if (source == null) {
                        DebugLogger.Warn(StringTable.StringResource1533() + shaderNames[m] + StringTable.StringResource1534());
                    } else {
                        source = ResolveShaderIncludes(source, null);
                        // Every compute mode, and the analysis shader in
                        // CreateBuffersAndDescriptors, is compiled with the same pair of
                        // entry-point and profile strings. This way a change there affects them
                        // all.
                        byte[] bytecode = CompileShader(source, StringTable.StringResource366(), shaderNames[m] + StringTable.StringResource537(), StringTable.StringResource1535(), StringTable.StringResource1536());
                        var psoDesc = new ComputePipelineStateDescription {
                            RootSignature = graphRootSignature,
                            ComputeShader = bytecode
                        };
                        // The slot's pipeline state is replaced, so a repeated call overwrites any
                        // earlier pipeline for that mode.
                        computePipelineStates[m] = device.CreateComputePipelineState(psoDesc);
                        DebugLogger.Info(StringTable.StringResource1533() + shaderNames[m] + StringTable.StringResource1537() + bytecode.Length + StringTable.StringResource540());
                    }
                }

                // Graphics pipeline
                string? graphicsSource = LoadShaderSource(StringTable.StringResource1538());
                // Without the graphics source, none of the work in this branch happens: no
                // graphics pipeline, no upload buffers, no compute queue, and IsInitialized is
                // left unchanged.
                if (graphicsSource != null) {
                    graphicsSource = ResolveShaderIncludes(graphicsSource, null);
                    byte[] pixelShaderBytecode = CompileShader(graphicsSource, StringTable.StringResource366(), StringTable.StringResource1538(), StringTable.StringResource1499(), StringTable.StringResource368());
                    // The render target format matches the color textures, so the pipeline can
                    // render in that float format.
                    GraphicsPipelineStateDescription graphicsDesc = BuildPipelineStateDescription(vertexShaderBytecode, pixelShaderBytecode, Format.R16G16B16A16_Float);
                    graphicsPipelineState = device.CreateGraphicsPipelineState(graphicsDesc);
                    // The flag is set before the upload buffers and the queue exist. If a buffer
                    // creation below throws, the outer catch sets it back to false.
                    IsInitialized = true;
                    DebugLogger.Info(StringTable.StringResource1539() + pixelShaderBytecode.Length + StringTable.StringResource1540());

                    // Constant buffers in the upload heap, mapped once and kept mapped
                    paramWeightsBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(64), ResourceStates.GenericRead);
                    // Upload-heap resources must start in GenericRead and may stay mapped for
                    // their whole life. The stored pointer lets the CPU write constants directly
                    // each frame without calling Map again.
                    paramWeightsPointer = new IntPtr(paramWeightsBuffer.Map<byte>(0));
                    graphWeightsBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(64), ResourceStates.GenericRead);
                    graphWeightsPointer = new IntPtr(graphWeightsBuffer.Map<byte>(0));
                    // Unlike the two 64-byte weight buffers, this buffer is 256 bytes, so up to
                    // 256 bytes can be written through brainExtPtr.
                    brainExtBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(256), ResourceStates.GenericRead);
                    brainExtPtr = new IntPtr(brainExtBuffer.Map<byte>(0));

                    // Compute queue, allocator, command list and fence
                    if (device != null) {
                        // A failure here only logs a warning. IsInitialized stays true, and the
                        // async compute fields may be only partly assigned, so users must check
                        // them individually.
                        try {
                            var queueDesc = new CommandQueueDescription(CommandListType.Compute, 0, CommandQueueFlags.None, 0);
                            asyncComputeQueue = device.CreateCommandQueue(queueDesc);
                            asyncComputeAllocator = device.CreateCommandAllocator(CommandListType.Compute);
                            // The list is created in the recording state, bound to the allocator
                            // it was created with.
                            asyncComputeList = device.CreateCommandList<ID3D12GraphicsCommandList6>(CommandListType.Compute, asyncComputeAllocator, null);
                            // Closing right away leaves the list in the state that Reset expects.
                            // The first recording must therefore start with a Reset on the
                            // allocator.
                            asyncComputeList.Close();
                            // The fence starts at 0, so any signalled value used for waiting must
                            // be above 0 to mean completed work.
                            computeFence = device.CreateFence(0, FenceFlags.None);
                            DebugLogger.Info(StringTable.StringResource1541());
                        } catch (Exception queueEx) {
                            DebugLogger.Warn(StringTable.StringResource1542() + queueEx.Message);
                        }
                    }

                    // Logs the feature-support flags exactly as they stand when this method runs.
                    DebugLogger.Info(StringTable.StringResource1543() + DxrSupported
                        + StringTable.StringResource1544() + MeshShadersSupported
                        + StringTable.StringResource1545() + VrsSupported
                        + StringTable.StringResource1546() + WorkGraphsSupported);
                    DebugLogger.Info(StringTable.StringResource1547());
                    DebugLogger.Info(StringTable.StringResource1548());
                } else {
                    // With only this warning logged, the compute pipelines built above still
                    // exist, but IsInitialized keeps its previous value.
                    DebugLogger.Warn(StringTable.StringResource1549());
                }
            } catch (Exception ex) {
                // The error clears IsInitialized even if the graphics pipeline was already
                // created.
                DebugLogger.Error(StringTable.StringResource1550() + ex.Message);
                IsInitialized = false;
            }
        }

        /// <summary>
        /// Creates the analysis resources and writes their views into heap slots 30 to 38, above
        /// the 29 used by CreatePipelines. It then builds a three-parameter compute root signature
        /// and the analysis pipeline. On any exception, analysisPipeline is cleared, but resources
        /// created before the failure are kept.
        /// </summary>
        private unsafe void CreateBuffersAndDescriptors() {
            try {
                // Upload buffers, mapped once for persistent CPU access
                rawAnalysisBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(SpectrumBufferSize), ResourceStates.GenericRead);
                // The mapped pointer stays valid for the life of the resource, so the CPU can
                // refill the raw input every frame.
                analysisPtr = new IntPtr(rawAnalysisBuffer.Map<byte>(0));
                analysisParamsBuffer = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(256), ResourceStates.GenericRead);
                analysisParamsPointer = new IntPtr(analysisParamsBuffer.Map<byte>(0));

                // GPU-side UAV buffers
                analysisResultBuffer = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Buffer(264, ResourceFlags.AllowUnorderedAccess), ResourceStates.Common);
                // The views below treat this buffer as 3072 four-byte elements. SpectrumBufferSize
                // must therefore be at least 3072 * 4 = 12288 bytes.
                analysisSpectrumBuffer = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Buffer(SpectrumBufferSize, ResourceFlags.AllowUnorderedAccess), ResourceStates.Common);
                // Its UAV covers 48 four-byte elements, which is 192 bytes, so BandBufferSize must
                // be at least that.
                analysisBandBuffer = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Buffer(BandBufferSize, ResourceFlags.AllowUnorderedAccess), ResourceStates.Common);
                // This is a 24 by 12 grid of single floats, 288 texels in all. It gets both a UAV
                // at slot 35 and an SRV at slot 38.
                bandTexture = device.CreateCommittedResource(
                    HeapType.Default,
                    ResourceDescription.Texture2D(Format.R32_Float, 24, 12, 1, 0, 1, 0, ResourceFlags.AllowUnorderedAccess),
                    ResourceStates.Common);
                bandTexture.Name = StringTable.StringResource1551();
                // The 288 bytes here match its UAV of 72 four-byte elements.
                perceptBuffer = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Buffer(288, ResourceFlags.AllowUnorderedAccess), ResourceStates.Common);
                perceptResultBuffer = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Buffer(PerceptBufferSize, ResourceFlags.AllowUnorderedAccess), ResourceStates.Common);

                // Double-buffered readback buffers
                for (int v = 0; v < FrameCount; v++) {
                    // Two copies of each readback buffer let the CPU read one frame's results
                    // while the GPU copies into the other. Readback heaps must start in CopyDest,
                    // and the sizes match the 264-byte analysis result buffer and the 1152-byte
                    // percept result buffer.
                    analysisReadbacks[v] = device.CreateCommittedResource(HeapType.Readback, ResourceDescription.Buffer(264), ResourceStates.CopyDest);
                    perceptReadbacks[v] = device.CreateCommittedResource(HeapType.Readback, ResourceDescription.Buffer(PerceptBufferSize), ResourceStates.CopyDest);
                }

                // The views below fill slots 30 to 38, so the heap must hold at least 39
                // descriptors. Slot 38 is 38 * descriptorSize bytes from the start.
                var srvCpuHandle = descriptorHeap.GetCPUDescriptorHandleForHeapStart();
                int descriptorSize = (int)descriptorIncrement;

                // The raw upload buffer is exposed as a structured SRV of 3072 four-byte elements,
                // the same shape as the spectrum UAV at slot 33.
                device.CreateShaderResourceView(rawAnalysisBuffer, new ShaderResourceViewDescription {
                    Shader4ComponentMapping = ShaderComponentMapping.Default,
                    Format = Format.Unknown,
                    ViewDimension = ShaderResourceViewDimension.Buffer,
                    Buffer = new BufferShaderResourceView {
                        NumElements = 3072u,
                        StructureByteStride = 4u
                    }
                }, srvCpuHandle + descriptorSize * 30);

                // spectrumTexture is not created in this method, so it must already exist before
                // this call. It gets a default UAV at slot 31.
                device.CreateUnorderedAccessView(spectrumTexture, null, null, srvCpuHandle + descriptorSize * 31);

                // Three structured elements of 88 bytes give 3 * 88 = 264 bytes, which is the size
                // of both this buffer and its readback copies.
                device.CreateUnorderedAccessView(analysisResultBuffer, null, new UnorderedAccessViewDescription {
                    Format = Format.Unknown,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView {
                        NumElements = 3u,
                        StructureByteStride = 88u
                    }
                }, srvCpuHandle + descriptorSize * 32);

                device.CreateUnorderedAccessView(analysisSpectrumBuffer, null, new UnorderedAccessViewDescription {
                    Format = Format.Unknown,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView {
                        NumElements = 3072u,
                        StructureByteStride = 4u
                    }
                }, srvCpuHandle + descriptorSize * 33);

                // The element count of 48 times 4 bytes sets how much of the band buffer shaders
                // can address.
                device.CreateUnorderedAccessView(analysisBandBuffer, null, new UnorderedAccessViewDescription {
                    Format = Format.Unknown,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView {
                        NumElements = 48u,
                        StructureByteStride = 4u
                    }
                }, srvCpuHandle + descriptorSize * 34);

                // The UAVs at slots 31 to 37 are written in consecutive order. A descriptor table
                // reads consecutive slots from its start, so reordering them changes which
                // resource each u register sees.
                device.CreateUnorderedAccessView(bandTexture, null, null, srvCpuHandle + descriptorSize * 35);

                device.CreateUnorderedAccessView(perceptBuffer, null, new UnorderedAccessViewDescription {
                    Format = Format.Unknown,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView {
                        NumElements = 72u,
                        StructureByteStride = 4u
                    }
                }, srvCpuHandle + descriptorSize * 36);

                // 288 elements of 4 bytes give 1152 bytes, the size of the percept readback
                // copies.
                device.CreateUnorderedAccessView(perceptResultBuffer, null, new UnorderedAccessViewDescription {
                    Format = Format.Unknown,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView {
                        NumElements = 288u,
                        StructureByteStride = 4u
                    }
                }, srvCpuHandle + descriptorSize * 37);

                // The SRV for the same band texture lets later passes read what was written
                // through the UAV at slot 35.
                device.CreateShaderResourceView(bandTexture, null, srvCpuHandle + descriptorSize * 38);

                // Compute root signature: CBV b0, SRV table t0, UAV table u0-u6
                var rootParameters = new RootParameter1[] {
                    new RootParameter1(RootParameterType.ConstantBufferView,
                        new RootDescriptor1(0, 0, RootDescriptorFlags.None),
                        ShaderVisibility.All),
                    new RootParameter1(new RootDescriptorTable1(
                        new DescriptorRange1(DescriptorRangeType.ShaderResourceView,
                            1, 0, 0, uint.MaxValue, DescriptorRangeFlags.None)),
                        ShaderVisibility.All),
                    new RootParameter1(new RootDescriptorTable1(
                        new DescriptorRange1(DescriptorRangeType.UnorderedAccessView,
                            7, 0, 0, uint.MaxValue, DescriptorRangeFlags.None)),
                        ShaderVisibility.All)
                };

                // This signature has no static samplers, so the analysis shader cannot declare any
                // sampler.
                var rootSigDesc = new RootSignatureDescription1(RootSignatureFlags.None, rootParameters, null);
                computeRootSignature = device.CreateRootSignature(rootSigDesc);

                string? source = LoadShaderSource(StringTable.StringResource1552());
                // On a missing source, the method returns early: the buffers and views stay
                // created, but analysisPipeline is not assigned by this call.
                if (source == null) {
                    DebugLogger.Warn(StringTable.StringResource1553());
                    return;
                }
                source = ResolveShaderIncludes(source, null);
                // The analysis shader is compiled with the same entry-point and profile strings as
                // the per-mode compute shaders.
                byte[] bytecode = CompileShader(source, StringTable.StringResource366(), StringTable.StringResource1552(), StringTable.StringResource1535(), StringTable.StringResource1536());
                analysisPipeline = device.CreateComputePipelineState(new ComputePipelineStateDescription {
                    RootSignature = computeRootSignature,
                    ComputeShader = bytecode
                });
                DebugLogger.Info(StringTable.StringResource1554() + bytecode.Length + StringTable.StringResource540());
            } catch (Exception ex) {
                DebugLogger.Error(StringTable.StringResource1555() + ex.Message);
                // Clearing the pipeline on failure signals that analysis cannot run, even if some
                // buffers were already created.
                analysisPipeline = null;
            }
        }

        #endregion
    }
}
