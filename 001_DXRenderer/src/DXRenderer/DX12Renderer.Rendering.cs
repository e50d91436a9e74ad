/*
 * Records and submits one complete frame for a Direct3D 12 renderer, then presents it. Render
 * waits for the GPU and reads back audio-analysis values copied on an earlier frame. It then
 * uploads the spectrum, binds the shared root state and optionally dispatches the analysis compute
 * shader. Next it draws the scene, copies it to the history target, runs the narrow pass, an
 * optional half-resolution post chain, the composite pass and the final pass onto the back buffer
 * with two optional overlays. Flags such as spectrumTextureReadable, bandTextureWritten and
 * overlayUploaded carry each texture's resource state between frames, so every barrier names the
 * right before-state.
 */
using System.Diagnostics;
using App.Text;
using Vortice.Direct3D12;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DXRenderer;

public partial class DX12Renderer
{
    /// <summary>
    /// Called once per frame with the caller's clock in seconds. Every resource the frame touches
    /// starts and ends the call in a fixed state, mostly PixelShaderResource, and each pass relies
    /// on that.
    /// </summary>
    public unsafe void Render(float time)
    {
        // Taken before WaitForGpu, so RenderLatencyMs at the end includes the wait as well as the
        // recording and the present.
        frameStartTicks = frameClock.ElapsedTicks;

        // Difference between successive caller times, for example 10.50 after 10.48 gives 0.02. If
        // time goes backwards this is negative; the HUD later clamps it.
        deltaSeconds = time - globalTime;
        globalTime = time;

        // Paired with the Validator?.EndFrame call at the end of Render.
        Validator?.BeginFrame();

        // frameCounter is only incremented at the end of Render, so this gate fires on frames 0,
        // 60, 120 and so on. The end-of-frame statistics gate sees the incremented value and fires
        // one frame earlier in each cycle.
        if (IsVerboseLogging() && frameCounter % 60 == 0)
        {
            DebugLogger.Info($"{StringTable.StringResource1710()}{frameCounter}{StringTable.StringResource1711()}{time.ToString(StringTable.StringResource111())}{StringTable.StringResource1712()}{renderWidth}{StringTable.StringResource1713()}{renderHeight}");
        }

        // Comes before the readback Map calls and the allocator Reset, which both need the GPU's
        // earlier commands to have finished.
        WaitForGpu();

        // Read back the band analysis copied on an earlier frame
        if (analysisPipeline != null && analysisReadbackIndex >= 0)
        {
            // analysisReadbackIndex stays negative until the first analysis dispatch records a copy,
            // so nothing is read before data exists.
            var bandReadback = analysisReadbacks[analysisReadbackIndex];
            // The readback layout is read from float index 22: eight band values at 22–29 and
            // eight flux values at 30–37. Six scalars follow at 38–43, with GpuCentroid at 38 and
            // GpuRoughness at 43.
            float* bandData = bandReadback.Map<float>(0);
            int bandOffset = 22;
            for (int i = 0; i < 8; i++)
            {
                GpuBands[i] = bandData[bandOffset + i];
                GpuBandFlux[i] = bandData[bandOffset + 8 + i];
            }
            GpuCentroid = bandData[bandOffset + 16];
            GpuClarity = bandData[bandOffset + 17];
            GpuEnv = bandData[bandOffset + 18];
            GpuFluxTotal = bandData[bandOffset + 19];
            GpuLevelEnv = bandData[bandOffset + 20];
            GpuRoughness = bandData[bandOffset + 21];
            // GpuFlux mirrors the first band's flux value.
            GpuFlux = GpuBandFlux[0];
            bandReadback.Unmap(0);
        }

        // Read back the perceptual values copied on an earlier frame
        if (analysisPipeline != null && perceptReadbackIndex >= 0)
        {
            var perceptReadback = perceptReadbacks[perceptReadbackIndex];
            float* perceptData = perceptReadback.Map<float>(0);
            // 36 * 8 = 288 floats are copied in order into GpuPercept.
            for (int i = 0; i < 36 * 8; i++)
            {
                GpuPercept[i] = perceptData[i];
            }
            perceptReadback.Unmap(0);
        }

        // The allocator for the current back buffer is reset before the list. The list is reset
        // with no pipeline state, so every draw below sets its own.
        commandAllocators[frameIndex].Reset();
        commandList.Reset(commandAllocators[frameIndex], null);

        // --- Spectrum upload (3 rows of 1024 floats -> texture) ---
        if (spectrumDirty)
        {
            if (IsVerboseLogging() && frameCounter % 60 == 0)
                DebugLogger.Info(StringTable.StringResource1714());
            // Three rows of 1024 R32 floats. RowPitch is 4096 bytes, a multiple of the 256-byte
            // pitch alignment that texture copies require, for 12288 bytes in all.
            var pcmSrc = new TextureCopyLocation(spectrumUploadBuffer,
                new PlacedSubresourceFootPrint
                {
                    Offset = 0,
                    Footprint = new SubresourceFootPrint
                    {
                        Format = Format.R32_Float,
                        Width = 1024,
                        Height = 3,
                        Depth = 1,
                        RowPitch = 4 * 1024
                    }
                });
            var pcmDst = new TextureCopyLocation(spectrumTexture, 0);

            // Transition spectrum texture to COPY_DEST
            if (spectrumTextureReadable)
            {
                commandList.ResourceBarrierTransition(spectrumTexture,
                    ResourceStates.PixelShaderResource,
                    ResourceStates.CopyDest);
            }
            commandList.CopyTextureRegion(pcmDst, 0, 0, 0, pcmSrc);
            // Transition back to PixelShaderResource
            commandList.ResourceBarrierTransition(spectrumTexture,
                ResourceStates.CopyDest,
                ResourceStates.PixelShaderResource);
            // From here on, the spectrum texture is in PixelShaderResource at the end of every
            // frame.
            spectrumTextureReadable = true;
            spectrumDirty = false;
        }

        // --- Set viewport and common state ---
        commandList.RSSetViewports(new Viewport(0, 0, renderWidth, renderHeight));
        // The scissor matches the viewport; the pipeline warm-up below narrows it and then
        // restores it.
        commandList.RSSetScissorRects(new Vortice.RawRect(0, 0, renderWidth, renderHeight));
        commandList.SetGraphicsRootSignature(graphicsRootSignature);
        // Both heaps are bound together because a command list holds one CBV/SRV/UAV heap and one
        // sampler heap at once.
        commandList.SetDescriptorHeaps(new[] { descriptorHeap, uiSamplerHeap });
        // Root slots 0–3 always receive these four constant buffers; slots 6, 7 and 9 are bound
        // only when their buffers exist.
        commandList.SetGraphicsRootConstantBufferView(0, audioConstantBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(1, timeConstantBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(2, dspParamsBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(3, renderModelBuffer.GPUVirtualAddress);

        // Optional constant buffers (slots 6, 7 and 9)
        if (paramWeightsBuffer != null)
        {
            commandList.SetGraphicsRootConstantBufferView(6, paramWeightsBuffer.GPUVirtualAddress);
        }
        if (graphWeightsBuffer != null)
        {
            commandList.SetGraphicsRootConstantBufferView(7, graphWeightsBuffer.GPUVirtualAddress);
        }
        if (paletteBuffer != null)
        {
            commandList.SetGraphicsRootConstantBufferView(9, paletteBuffer.GPUVirtualAddress);
        }

        commandList.IASetVertexBuffers(0, new VertexBufferView
        {
            BufferLocation = quadVertexBuffer.GPUVirtualAddress,
            SizeInBytes = 4 * 20, // 4 vertices * (pos[3] + tex[2]) * sizeof(float)
            StrideInBytes = 5 * sizeof(float)
        });
        commandList.IASetIndexBuffer(new IndexBufferView
        {
            BufferLocation = quadIndexBuffer.GPUVirtualAddress,
            SizeInBytes = 6 * sizeof(uint),
            Format = Format.R32_UInt
        });
        // Four strip vertices make two triangles covering the quad. Every draw in this method is
        // DrawInstanced(4, 1, 0, 0).
        commandList.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);

        // --- Root descriptor tables ---
        var gpuHandle = descriptorHeap.GetGPUDescriptorHandleForHeapStart();

        // Table 4 starts at descriptor 0 and is re-pointed per pass, to descriptors 1, 3, 4 and 7.
        // Table 10 starts at descriptor 38, at start + 38 × descriptorIncrement.
        commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);
        commandList.SetGraphicsRootDescriptorTable(10, gpuHandle + (int)descriptorIncrement * 38);

        if (IsVerboseLogging() && frameCounter % 60 == 0)
        {
            DebugLogger.Info(StringTable.StringResource1715() + CurrentMode);
        }

        // --- GPU audio analysis ---
        if (analysisPipeline != null && analysisDirty)
        {
            // Four floats go into the mapped parameter buffer: gain, Hz per bin, time step and an
            // enable flag.
            float* gpuParams = (float*)analysisParamsPointer;
            *gpuParams = analysisGain;
            gpuParams[1] = analysisHzPerBin;
            gpuParams[2] = analysisDt;
            gpuParams[3] = analysisEnabled ? 1f : 0f;
            // Cleared after writing, so a value of 1 reaches the shader for only one dispatch each
            // time analysisEnabled is set.
            analysisEnabled = false;

            // This uses the same spectrumTextureReadable state rule as the spectrum upload. The texture must
            // be in UnorderedAccess before the compute shader writes to it.
            var fftBarrierBefore = spectrumTextureReadable
                ? ResourceStates.PixelShaderResource
                : ResourceStates.CopyDest;
            // Both compute outputs move to UnorderedAccess. The spectrum texture starts from
            // PixelShaderResource or CopyDest, and the band texture from PixelShaderResource or
            // its initial Common state.
            commandList.ResourceBarrierTransition(spectrumTexture,
                fftBarrierBefore,
                ResourceStates.UnorderedAccess);
            // bandTextureWritten records whether bandTexture has left its initial Common state.
            // After the first dispatch it is always in PixelShaderResource.
            commandList.ResourceBarrierTransition(bandTexture,
                bandTextureWritten ? ResourceStates.PixelShaderResource : ResourceStates.Common,
                ResourceStates.UnorderedAccess);

            // Bind compute resources
            commandList.SetComputeRootSignature(computeRootSignature);
            commandList.SetComputeRootConstantBufferView(0, analysisParamsBuffer.GPUVirtualAddress);

            // Compute table 1 points at descriptor 30 and table 2 at descriptor 31.
            var computeGpuHandle = gpuHandle + (int)descriptorIncrement * 30;
            commandList.SetComputeRootDescriptorTable(1, computeGpuHandle);
            commandList.SetComputeRootDescriptorTable(2, computeGpuHandle + (int)descriptorIncrement);

            // Bind and dispatch compute shader
            commandList.SetPipelineState(analysisPipeline);
            // Three thread groups along X.
            commandList.Dispatch(3, 1, 1);

            // Transition compute outputs back to PIXEL_SHADER_RESOURCE for graphics pipeline
            commandList.ResourceBarrierTransition(spectrumTexture,
                ResourceStates.UnorderedAccess,
                ResourceStates.PixelShaderResource);
            // Both textures now end in PixelShaderResource, the state the graphics passes and the
            // next frame's barriers assume.
            spectrumTextureReadable = true;
            commandList.ResourceBarrierTransition(bandTexture,
                ResourceStates.UnorderedAccess,
                ResourceStates.PixelShaderResource);
            bandTextureWritten = true;

            // Copy compute outputs to per-frame readback buffers (read on a later frame)
            commandList.ResourceBarrierTransition(analysisResultBuffer, ResourceStates.Common, ResourceStates.CopySource);
            // Copied into the slot for this frameIndex and read at the top of a later Render call,
            // after WaitForGpu. Each result buffer returns to Common afterwards, so the next
            // dispatch's Common-to-CopySource barrier is valid.
            commandList.CopyResource(analysisReadbacks[frameIndex], analysisResultBuffer);
            analysisReadbackIndex = frameIndex;
            commandList.ResourceBarrierTransition(analysisResultBuffer, ResourceStates.CopySource, ResourceStates.Common);

            commandList.ResourceBarrierTransition(perceptResultBuffer, ResourceStates.Common, ResourceStates.CopySource);
            commandList.CopyResource(perceptReadbacks[frameIndex], perceptResultBuffer);
            perceptReadbackIndex = frameIndex;
            commandList.ResourceBarrierTransition(perceptResultBuffer, ResourceStates.CopySource, ResourceStates.Common);

            analysisDirty = false;
        }

        // --- Clear the history target after a mode change ---
        if (IsModeDirty)
        {
            // Clearing historyTarget to opaque black removes the previous mode's history.
            commandList.ResourceBarrierTransition(historyTarget,
                ResourceStates.PixelShaderResource,
                ResourceStates.RenderTarget);
            // historyTarget is in PixelShaderResource at frame start and is restored to it after
            // the clear.
            commandList.OMSetRenderTargets(historyRtvHeap.GetCPUDescriptorHandleForHeapStart());
            commandList.ClearRenderTargetView(
                historyRtvHeap.GetCPUDescriptorHandleForHeapStart(), new Color4(0, 0, 0, 1));
            commandList.ResourceBarrierTransition(historyTarget,
                ResourceStates.RenderTarget,
                ResourceStates.PixelShaderResource);
            IsModeDirty = false;
        }

        // -----------------------------------------------------------------
        // Scene pass
        // -----------------------------------------------------------------
        var sceneBefore = ResourceStates.PixelShaderResource;
        // sceneTarget enters every frame in PixelShaderResource, the state it is left in at the
        // end of the previous frame.
        commandList.ResourceBarrierTransition(
            sceneTarget, sceneBefore, ResourceStates.RenderTarget);
        var rtHandle = sceneRtvHeap.GetCPUDescriptorHandleForHeapStart();
        commandList.ClearRenderTargetView(rtHandle, new Color4(0, 0, 0, 1));
        commandList.OMSetRenderTargets(rtHandle);

        // Warm up every pipeline once with a 1x1 scissor
        if (!pipelinesWarmed && ModeNames.Count > 0)
        {
            // Every pipeline in Pipelines is drawn once through a 1x1 scissor, so each draw
            // touches one pixel at most. pipelinesWarmed keeps this to a single frame.
            commandList.RSSetScissorRects(new Vortice.RawRect(0, 0, 1, 1));
            foreach (var warmPso in Pipelines.Values)
            {
                commandList.SetPipelineState(warmPso);
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            commandList.RSSetScissorRects(new Vortice.RawRect(0, 0, renderWidth, renderHeight));
            pipelinesWarmed = true;
            DebugLogger.Info($"{StringTable.StringResource1716()}{Pipelines.Count}{StringTable.StringResource1717()}");
        }

        if (ModeNames.Count > 0)
        {
            // CurrentIndex must lie within ModeNames; it is only read here when the list is
            // non-empty.
            string modeName = ModeNames[CurrentIndex];
            // Settings and palette are uploaded on every frame that has modes, before the mode's
            // draw.
            UploadSettings();
            UploadPalette();
            if (IsInitialized)
            {
                RecordFrame();
            }

            // The mode matching StringResource999 draws with graphicsPipelineState and re-points
            // table 4 at descriptor 0. Any other mode looks up its own pipeline by name. A name
            // with no entry draws nothing, so sceneTarget stays cleared to black.
            if (modeName == StringTable.StringResource999() && IsInitialized)
            {
                // Logging only; GenSettings.VRSRate indexes VRSRateNames.
                if (GenSettings.VRSEnabled && VrsSupported && IsVerboseLogging() && frameCounter % 60 == 0)
                    DebugLogger.Info(StringTable.StringResource1718() + GenerativeSettings.VRSRateNames[GenSettings.VRSRate] + StringTable.StringResource1719());
                commandList.SetPipelineState(graphicsPipelineState);
                commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            else if (Pipelines.TryGetValue(modeName, out var modePso))
            {
                commandList.SetPipelineState(modePso);
                commandList.DrawInstanced(4, 1, 0, 0);
            }

            if (IsVerboseLogging() && frameCounter % 60 == 0)
            {
                DebugLogger.Info(StringTable.StringResource1720() + modeName);
            }
        }

        // -----------------------------------------------------------------
        // Copy the scene into the history target
        // -----------------------------------------------------------------
        commandList.ResourceBarrierTransition(
            historyTarget, ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
        // CopyResource needs historyTarget in CopyDest and sceneTarget in CopySource. sceneTarget
        // then goes back to RenderTarget, the state the later transitions start from.
        commandList.ResourceBarrierTransition(
            sceneTarget, ResourceStates.RenderTarget, ResourceStates.CopySource);
        commandList.CopyResource(historyTarget, sceneTarget);
        commandList.ResourceBarrierTransition(
            historyTarget, ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
        commandList.ResourceBarrierTransition(
            sceneTarget, ResourceStates.CopySource, ResourceStates.RenderTarget);

        // narrowTarget is cleared even when NarrowPipelineState is null, so it then holds black.
        commandList.ResourceBarrierTransition(
            narrowTarget, sceneBefore, ResourceStates.RenderTarget);
        var narrowHandle = narrowRtvHeap.GetCPUDescriptorHandleForHeapStart();
        commandList.ClearRenderTargetView(narrowHandle, new Color4(0, 0, 0, 1));
        if (NarrowPipelineState != null)
        {
            commandList.OMSetRenderTargets(narrowHandle);
            commandList.SetPipelineState(NarrowPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }

        // -----------------------------------------------------------------
        // Half-resolution post chain
        // -----------------------------------------------------------------
        bool postChainActive = IsReady && ScenePipelineState != null && OverlayPipelineState != null && PostPipelineState != null;
        // The chain runs only when IsReady is true and all three of its pipelines exist; otherwise
        // the scene is left at full resolution.
        if (postChainActive)
        {
            commandList.ResourceBarrierTransition(
                sceneTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            // Half size in floats, so 1920x1080 gives 960x540 and an odd height such as 1081 gives
            // 540.5.
            commandList.RSSetViewports(new Viewport(0, 0, renderWidth / 2f, renderHeight / 2f));
            var sceneSrvHandle = gpuHandle + (int)descriptorIncrement;
            // First pass: it samples the scene through descriptor 1 and writes halfResPassTarget.
            commandList.SetGraphicsRootDescriptorTable(4, sceneSrvHandle);
            commandList.ResourceBarrierTransition(
                halfResPassTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            var passHandle = halfResRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.OMSetRenderTargets(passHandle);
            commandList.SetPipelineState(ScenePipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);

            // Second pass: it samples the pass result through descriptor 3 and writes
            // halfResOverlayTarget.
            var passSrvHandle = gpuHandle + (int)descriptorIncrement * 3;
            commandList.SetGraphicsRootDescriptorTable(4, passSrvHandle);
            commandList.ResourceBarrierTransition(
                halfResPassTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            commandList.ResourceBarrierTransition(
                halfResOverlayTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            var overlayHandle = halfResRtvHeap.GetCPUDescriptorHandleForHeapStart();
            // The overlay target is the second RTV in halfResRtvHeap, one rtvDescriptorSize
            // past its start.
            overlayHandle.Ptr += rtvDescriptorSize;
            commandList.OMSetRenderTargets(overlayHandle);
            commandList.SetPipelineState(OverlayPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);

            // Third pass: it samples the overlay through descriptor 4 and writes halfResPassTarget
            // again, so that target holds the final chain output.
            var overlaySrvHandle = gpuHandle + (int)descriptorIncrement * 4;
            commandList.SetGraphicsRootDescriptorTable(4, overlaySrvHandle);
            commandList.ResourceBarrierTransition(
                halfResOverlayTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            commandList.ResourceBarrierTransition(
                halfResPassTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            commandList.OMSetRenderTargets(passHandle);
            commandList.SetPipelineState(PostPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
            commandList.ResourceBarrierTransition(
                halfResPassTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            // Full-size viewport restored for the composite and final passes.
            commandList.RSSetViewports(new Viewport(0, 0, renderWidth, renderHeight));
        }

        // sceneTarget must end in PixelShaderResource on both paths, because it is sampled later
        // and transitioned from that state next frame.
        if (!postChainActive)
        {
            commandList.ResourceBarrierTransition(
                sceneTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
        }
        // narrowTarget returns to PixelShaderResource, the before-state its barrier expects next
        // frame.
        commandList.ResourceBarrierTransition(
            narrowTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);

        // -----------------------------------------------------------------
        // Composite pass
        // -----------------------------------------------------------------
        var passBefore = ResourceStates.PixelShaderResource;
        // Textured pipeline first, otherwise the wide one. With neither, compositeTarget is only
        // cleared.
        commandList.ResourceBarrierTransition(compositeTarget, passBefore, ResourceStates.RenderTarget);
        var postHandle = compositeRtvHeap.GetCPUDescriptorHandleForHeapStart();
        commandList.ClearRenderTargetView(postHandle, new Color4(0, 0, 0, 1));
        commandList.OMSetRenderTargets(postHandle);
        commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);
        if (TexturedPipelineState != null)
        {
            commandList.SetPipelineState(TexturedPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }
        else if (WidePipelineState != null)
        {
            commandList.SetPipelineState(WidePipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }
        commandList.ResourceBarrierTransition(compositeTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);

        // -----------------------------------------------------------------
        // Final pass onto the back buffer
        // -----------------------------------------------------------------
        var backBufferBefore = presentEnabled ? ResourceStates.Common : ResourceStates.Present;
        commandList.ResourceBarrierTransition(
            renderTargets[frameIndex], backBufferBefore, ResourceStates.RenderTarget);
        var backBufferHandle = rtvHeap.GetCPUDescriptorHandleForHeapStart();
        // Back buffer RTVs are consecutive, so index 1 with a 32-byte descriptor size is start +
        // 32.
        backBufferHandle += (int)(rtvDescriptorSize * frameIndex);
        commandList.ClearRenderTargetView(backBufferHandle, new Color4(0, 0, 0, 1));
        commandList.OMSetRenderTargets(backBufferHandle);
        commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);
        // Depth pipeline first, otherwise the wide one, mirroring the composite pass.
        if (DepthPipelineState != null)
        {
            commandList.SetPipelineState(DepthPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }
        else if (WidePipelineState != null)
        {
            commandList.SetPipelineState(WidePipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }

        // 2D overlay: upload the CPU-rendered pixels and blend them over the output
        if (skiaOverlayEnabled && BlendPipelineState != null && skiaOverlay != null)
        {
            // Rows come back tightly packed at renderWidth × 4 bytes.
            ReadOnlySpan<byte> overlayPixels = skiaOverlay.Render(globalTime, ref audioData);
            // Rounds the row size up to 256 bytes: width 1000 gives 4000 bytes and a pitch of
            // 4096, while width 1920 gives 7680, already aligned.
            uint rowPitch = ((uint)renderWidth * 4 + 255U) & ~255U;
            fixed (byte* overlaySource = overlayPixels)
            {
                // The overlay rows are copied into the mapped upload memory, each at the start of
                // its 256-byte aligned row, the pitch the texture copy below reads.
                for (int row = 0; row < renderHeight; row++)
                    Buffer.MemoryCopy(overlaySource + row * renderWidth * 4, (void*)(skiaOverlayUploadPointer + row * rowPitch), rowPitch, renderWidth * 4);
            }
            // overlayUploaded tracks skiaOverlayTexture's state: while it is false the texture is treated as
            // still in CopyDest, so no transition is recorded.
            if (overlayUploaded)
            {
                commandList.ResourceBarrierTransition(skiaOverlayTexture,
                    ResourceStates.PixelShaderResource,
                    ResourceStates.CopyDest);
            }
            var overlaySrc = new TextureCopyLocation(skiaOverlayUploadBuffer,
                new PlacedSubresourceFootPrint
                {
                    Offset = 0,
                    Footprint = new SubresourceFootPrint
                    {
                        Format = Format.R8G8B8A8_UNorm,
                        Width = (uint)renderWidth,
                        Height = (uint)renderHeight,
                        Depth = 1,
                        RowPitch = rowPitch
                    }
                });
            var overlayDst = new TextureCopyLocation(skiaOverlayTexture, 0);
            commandList.CopyTextureRegion(overlayDst, 0, 0, 0, overlaySrc);
            commandList.ResourceBarrierTransition(skiaOverlayTexture,
                ResourceStates.CopyDest,
                ResourceStates.PixelShaderResource);
            // From now on the overlay texture ends each frame in PixelShaderResource.
            overlayUploaded = true;
            // The blend pass samples the overlay through descriptor 7 and draws over the back
            // buffer contents.
            var blendSrvHandle = gpuHandle + (int)descriptorIncrement * 7;
            commandList.SetGraphicsRootDescriptorTable(4, blendSrvHandle);
            commandList.SetPipelineState(BlendPipelineState);
            commandList.DrawInstanced(4, 1, 0, 0);
        }

        // HUD overlay
        if (hud != null && hudVisible)
        {
            // A negative delta becomes 0 and a long stall is capped at 0.25 s.
            float hudDt = Math.Clamp(deltaSeconds, 0.0f, 0.25f);

            // StringResource1721 stands in for the mode name when no modes are loaded.
            string rawModeName = ModeNames.Count > 0 ? ModeNames[CurrentIndex] : StringTable.StringResource1721();
            // ModeTitles maps a raw mode name to a display title; names without an entry are shown
            // as they are.
            hud.CurrentModeName = ModeTitles.TryGetValue(rawModeName, out var displayName)
                ? displayName
                : rawModeName;
            hud.CurrentModeIndex = CurrentIndex;
            hud.TotalModes = ModeNames.Count;
            hud.VSyncEnabled = VSyncEnabled;
            hud.FPS = smoothedFps;
            hud.VRMode = vrActive;
            hud.GenreName = GetIndexLabel(brainExtData.Genre);
            hud.GenreConfidence = brainExtData.GenreConfidence;

            if (Validator != null)
            {
                // The second argument is true when DiscrepancyPercent is at most 0.15.
                hud.SetValidatorLine(
                    Validator.GetHudLine(),
                    Validator.DiscrepancyPercent <= 0.15f
                );
            }

            // Generative lines appear only for the StringResource999 mode with details visible.
            // Otherwise empty arrays replace any lines set earlier.
            if (IsInitialized && rawModeName == StringTable.StringResource999() && hudDetailsVisible)
            {
                var (genLines, genColors) = GetGenerativeHUDLines();
                hud.SetGenerativeLines(genLines, genColors);
            }
            else
            {
                hud.SetGenerativeLines(Array.Empty<string>(), Array.Empty<System.Drawing.Color>());
            }

            // The HUD records its own commands into the same list, after every pass and before the
            // Present barrier.
            hud.Render(commandList, currentFrame, hudDt);
        }

        // --- Transition back buffer to PRESENT ---
        commandList.ResourceBarrierTransition(renderTargets[frameIndex],
            ResourceStates.RenderTarget,
            ResourceStates.Present);

        // --- Execute and present ---
        commandList.Close();
        // Present uses sync interval 1 with VSync on, which waits for a vertical blank, and 0
        // without it.
        commandQueue.ExecuteCommandList(commandList);

        var hr = swapChain.Present(
            VSyncEnabled ? 1u : 0u,
            PresentFlags.None);

        // A failed Present is logged with the device's removal reason. The frame still continues
        // and signals the fence.
        if (hr.Failure)
        {
            DebugLogger.Error($"{StringTable.StringResource1722()}{hr}{StringTable.StringResource1723()}{device.DeviceRemovedReason}");
        }

        LogDebugMessages(StringTable.StringResource1724());

        // The fence value rises by one per frame and is signaled after this frame's commands.
        fenceValue++;
        commandQueue.Signal(fence, fenceValue);

        // Updated after Present, so the next frame uses the new back buffer's allocator, RTV and
        // readback slot.
        frameIndex = (int)swapChain.CurrentBackBufferIndex;
        presentEnabled = false;

        // Frame timing statistics
        RenderLatencyMs = (float)(frameClock.ElapsedTicks - frameStartTicks) / Stopwatch.Frequency * 1000f;
        // Exponential moving average: smoothed 60 with a 10 ms frame gives 60 × 0.9 + 100 × 0.1 =
        // 64. The 0.1 ms floor caps a single sample at 10000 fps.
        smoothedFps = smoothedFps * 0.9f + (1000.0f / Math.Max(RenderLatencyMs, 0.1f)) * 0.1f;

        frameCounter++;
        latencySumMs += RenderLatencyMs;
        minLatencyMs = Math.Min(minLatencyMs, RenderLatencyMs);
        maxLatencyMs = Math.Max(maxLatencyMs, RenderLatencyMs);

        if (IsVerboseLogging() && frameCounter % 60 == 0)
        {
            // Averaged over every frame since the counters started, not over the last 60.
            float averageLatency = latencySumMs / frameCounter;
            DebugLogger.Info($"{StringTable.StringResource1725()}{averageLatency.ToString(StringTable.StringResource6())}{StringTable.StringResource1726()}{minLatencyMs.ToString(StringTable.StringResource6())}{StringTable.StringResource1727()}{maxLatencyMs.ToString(StringTable.StringResource6())}{StringTable.StringResource1728()}{frameCounter}");
        }

        // Hands this frame's smoothed fps, latency and the current frame's total pipeline latency
        // to the validator.
        Validator?.EndFrame(smoothedFps, RenderLatencyMs, currentFrame.LatTotalPipelineMs);
    }
}
