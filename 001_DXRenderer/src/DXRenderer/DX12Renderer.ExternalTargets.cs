using System;
using System.Diagnostics;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using Vortice.Direct3D;
using Vortice.Mathematics;
using Vortice.D3DCompiler;
using SharpGen.Runtime;
using AudioPipeline;
using AudioTransport;
using App.Text;
using static System.Runtime.InteropServices.Marshal;
using static SharpGen.Runtime.Result;

namespace DXRenderer
{
    public partial class DX12Renderer : IRenderer, IDisposable
    {

        public void OpenSharedTexture(nint sharedHandle)
        {
            // Display path: DX11 owns the frame, DX12 displays it. Open DX11's shared handle,
            // releasing the one opened before.
            sharedTexture?.Dispose();
            sharedRtvHeap?.Dispose();
            sharedTexture = device.OpenSharedHandle<ID3D12Resource>(sharedHandle);

            // Recreate RTV heap for the shared resource
            sharedRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.RenderTargetView, 1, DescriptorHeapFlags.None));
            device.CreateRenderTargetView(sharedTexture, null, sharedRtvHeap.GetCPUDescriptorHandleForHeapStart());

            DebugLogger.Info(StringTable.SharedTextureOpened());
        }

        public void RenderToSharedTexture(float time)
        {
            // Requires a shared texture and its RTV heap.
            if (this.sharedTexture == null || this.sharedRtvHeap == null) return;

            this.frameStartTicks = frameClock.ElapsedTicks;
            this.deltaSeconds = time - globalTime;
            this.globalTime = time;
            // Blocks until the last submitted frame finishes, so the allocator reset below never
            // discards commands the GPU is still reading.
            this.WaitForGpu();

            var cmd = this.commandAllocators[this.frameIndex];
            cmd.Reset();
            this.commandList.Reset(cmd);

            // Upload latest audio spectrum (written by UpdateAudioData)
            if (this.spectrumDirty)
            {
                // One row of 1024 R32 floats read from the start of spectrumUploadBuffer. RowPitch must
                // match the stride UpdateAudioData used when it wrote the data.
                var asrc = new TextureCopyLocation(this.spectrumUploadBuffer, new PlacedSubresourceFootPrint
                {
                    Offset = 0, Footprint = new SubresourceFootPrint { Format = Format.R32_Float, Width = 1024, Height = 1, Depth = 1, RowPitch = this.spectrumStride }
                });
                // spectrumTextureReadable is false only before the first upload, when spectrumTexture has not
                // yet been moved to PixelShaderResource. After the copy below it is set true, so
                // later uploads transition it back to CopyDest first.
                if (this.spectrumTextureReadable)
                {
                    commandList.ResourceBarrierTransition(spectrumTexture, ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
                }
                // The destination is subresource 0 at offset (0,0,0). A null source box copies the
                // whole footprint.
                commandList.CopyTextureRegion(new TextureCopyLocation(spectrumTexture, 0), 0, 0, 0, asrc, null);
                commandList.ResourceBarrierTransition(spectrumTexture, ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
                this.spectrumTextureReadable = true;
                this.spectrumDirty = false;
            }

            // ------------------------------------------------------------
            // The descriptor heap is SHADER_VISIBLE and shared with the present pass.
            // Every draw below binds this heap and uses explicit descriptor tables.
            // ------------------------------------------------------------
            commandList.RSSetViewports(new Viewport(0, 0, this.renderWidth, this.renderHeight));
            commandList.RSSetScissorRects(new Vortice.RawRect(0, 0, this.renderWidth, this.renderHeight));
            // Bind the shader-visible heaps
            commandList.SetGraphicsRootSignature(this.graphicsRootSignature);
            commandList.SetDescriptorHeaps(this.descriptorHeap, this.uiSamplerHeap);
            commandList.SetGraphicsRootConstantBufferView(0, this.audioConstantBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(1, this.timeConstantBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(2, this.dspParamsBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(3, this.renderModelBuffer.GPUVirtualAddress);
            commandList.IASetVertexBuffers(0, new VertexBufferView { BufferLocation = this.quadVertexBuffer.GPUVirtualAddress, SizeInBytes = 4 * 20, StrideInBytes = 20 });
            commandList.IASetIndexBuffer(new IndexBufferView { BufferLocation = this.quadIndexBuffer.GPUVirtualAddress, SizeInBytes = 6 * 4, Format = Format.R32_UInt });
            commandList.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            // Descriptor table at the start of the heap
            var gpuHandle = this.descriptorHeap.GetGPUDescriptorHandleForHeapStart();
            // Root slot 4 points at the start of the heap for the mode draw. The present pass
            // later points it two descriptors further in.
            commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);

            // After a mode change, clear historyTarget once
            if (this.IsModeDirty)
            {
                // historyTarget rests in PixelShaderResource between passes. It is moved to
                // RenderTarget only long enough to clear, then returned.
                commandList.ResourceBarrierTransition(this.historyTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
                commandList.OMSetRenderTargets(this.historyRtvHeap.GetCPUDescriptorHandleForHeapStart());
                commandList.ClearRenderTargetView(this.historyRtvHeap.GetCPUDescriptorHandleForHeapStart(), new Color4(0, 0, 0, 1));
                commandList.ResourceBarrierTransition(this.historyTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
                this.IsModeDirty = false;
            }

            // Draw the current mode into sceneTarget
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            var sceneRtv = sceneRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.ClearRenderTargetView(sceneRtv, new Color4(0, 0, 0, 1));
            commandList.OMSetRenderTargets(sceneRtv);
            // Guards against an empty mode list or a mode with no compiled pipeline. In that case
            // sceneTarget stays the cleared black.
            if (this.ModeNames.Count > 0 && this.Pipelines.TryGetValue(this.ModeNames[this.CurrentIndex], out var pso))
            {
                commandList.SetPipelineState(pso);
                // Four vertices in a triangle-strip topology form one full-screen quad.
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            // Copy sceneTarget → historyTarget so compositing reads the current frame.
            commandList.ResourceBarrierTransition(historyTarget, ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
            // CopyResource needs the source in CopySource and the destination in CopyDest, and
            // both resources must match in size and format.
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.RenderTarget, ResourceStates.CopySource);
            commandList.CopyResource(historyTarget, sceneTarget);
            commandList.ResourceBarrierTransition(historyTarget, ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
            // sceneTarget is returned to RenderTarget so that the later transition from
            // RenderTarget to PixelShaderResource starts from the right state.
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.CopySource, ResourceStates.RenderTarget);

            // Copy each ready color texture into its back buffer.
            if (this.IsInitialized && ModeNames.Count > 0 && this.ModeNames[this.CurrentIndex] == StringTable.HistoryModeName())
            {
                // The history copies run only in the history mode. BufferSlotCount is the count of
                // colorTextures, backBuffers and ready flags.
                for (int i = 0; i < BufferSlotCount; i++)
                {
                    if (this.bufferReadyFlags[i])
                    {
                        commandList.ResourceBarrierTransition(backBuffers[i], ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
                        commandList.ResourceBarrierTransition(colorTextures[i], ResourceStates.PixelShaderResource, ResourceStates.CopySource);
                        commandList.CopyResource(backBuffers[i], colorTextures[i]);
                        commandList.ResourceBarrierTransition(backBuffers[i], ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
                        commandList.ResourceBarrierTransition(colorTextures[i], ResourceStates.CopySource, ResourceStates.PixelShaderResource);
                    }
                }
            }

            // Draw the narrow pass into narrowTarget
            var currentRtv = narrowRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.ResourceBarrierTransition(narrowTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            commandList.ClearRenderTargetView(currentRtv, new Color4(0, 0, 0, 1));
            if (this.NarrowPipelineState != null)
            {
                commandList.OMSetRenderTargets(currentRtv);
                commandList.SetPipelineState(this.NarrowPipelineState);
                commandList.DrawInstanced(4, 1, 0, 0);
            }

            // Transition output textures back to SRV for the present pass
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            commandList.ResourceBarrierTransition(narrowTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);
            // Transition the shared output to render target for the present pass.
            commandList.ResourceBarrierTransition(sharedTexture, ResourceStates.Common, ResourceStates.RenderTarget);
            var backbufferRtv = sharedRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.ClearRenderTargetView(backbufferRtv, new Color4(0, 0, 0, 1));
            commandList.OMSetRenderTargets(backbufferRtv);
            var presentTable = gpuHandle;
            // The descriptor handle moves in bytes, so two slots are twice the device's increment;
            // with a 32-byte increment the table starts 64 bytes into the heap.
            presentTable += (int)this.descriptorIncrement * 2; // Present bindings start two descriptors into the heap.
            commandList.SetGraphicsRootDescriptorTable(4, presentTable);
            if (this.WidePipelineState != null)
            {
                commandList.SetPipelineState(this.WidePipelineState);
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            // Returned to Common before the list closes, so the other side sees the expected
            // state.
            commandList.ResourceBarrierTransition(sharedTexture, ResourceStates.RenderTarget, ResourceStates.Common);

            commandList.Close();
            commandQueue.ExecuteCommandList(this.commandList);
            // Each submission gets a new fence value, which the next WaitForGpu waits on.
            this.fenceValue++;
            commandQueue.Signal(this.fence, this.fenceValue);
            // Two allocators alternate. Because WaitForGpu waits on the latest value, the one
            // being reset is always idle.
            this.frameIndex = (this.frameIndex + 1) % FrameCount;
            this.presentEnabled = false;

            // Latency is measured from frameStartTicks, set at the start of this call.
            RenderLatencyMs = (float)(frameClock.ElapsedTicks - frameStartTicks) / (float)Stopwatch.Frequency * 1000f;
            // Exponential moving average with weight 0.1 on the newest sample. The latency is
            // clamped to 0.1 ms so the rate never divides by zero; at 10 ms latency a prior 60
            // becomes 60*0.9 + 100*0.1 = 64.
            smoothedFps = smoothedFps * 0.9f + (1000f / MathF.Max(RenderLatencyMs, 0.1f)) * 0.1f;
        }

        public void RenderToVRTexture(nint destNativePtr, int width, int height, float time)
        {
            // A null destination skips the frame entirely, with no GPU work and no timing update.
            if (destNativePtr == IntPtr.Zero) return;

            frameStartTicks = frameClock.ElapsedTicks;
            deltaSeconds = time - globalTime;
            globalTime = time;
            WaitForGpu();

            var cmd = commandAllocators[frameIndex];
            cmd.Reset();
            commandList.Reset(cmd);

            // Persistent RTV heap for the destination texture, created once.
            if (!vrRtvHeapCreated)
            {
                // The heap is created once and reused. Only the RTV inside it is rewritten per
                // frame.
                vrRtvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription
                {
                    DescriptorCount = 1,
                    Type = DescriptorHeapType.RenderTargetView,
                    Flags = DescriptorHeapFlags.None
                });
                vrRtvHeapCreated = true;
            }

            // The destination is wrapped fresh each call because the pointer can change between
            // frames. The wrapper is not AddRef'd, so the image stays the runtime's to release.
            var destTexture = new ID3D12Resource(destNativePtr);
            // The RTV is rewritten every frame into the one persistent slot, since the destination
            // resource may differ between calls.
            device.CreateRenderTargetView(destTexture, null, vrRtvHeap.GetCPUDescriptorHandleForHeapStart());

            // Upload latest audio spectrum
            if (spectrumDirty)
            {
                var asrc = new TextureCopyLocation(spectrumUploadBuffer, new PlacedSubresourceFootPrint
                {
                    Offset = 0, Footprint = new SubresourceFootPrint
                    {
                        Format = Format.R32_Float,
                        Width = 1024, Height = 1, Depth = 1,
                        RowPitch = spectrumStride
                    }
                });
                if (spectrumTextureReadable)
                    commandList.ResourceBarrierTransition(spectrumTexture, ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
                commandList.CopyTextureRegion(new TextureCopyLocation(spectrumTexture, 0), 0, 0, 0, asrc, null);
                commandList.ResourceBarrierTransition(spectrumTexture, ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
                spectrumTextureReadable = true;
                spectrumDirty = false;
            }

            // Same heap-binding / handle-explicit rules as RenderToSharedTexture.
            commandList.RSSetViewports(new Viewport(0, 0, width, height));
            commandList.RSSetScissorRects(new Vortice.RawRect(0, 0, width, height));
            commandList.SetGraphicsRootSignature(graphicsRootSignature);
            commandList.SetDescriptorHeaps(descriptorHeap, uiSamplerHeap);
            commandList.SetGraphicsRootConstantBufferView(0, audioConstantBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(1, timeConstantBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(2, dspParamsBuffer.GPUVirtualAddress);
            commandList.SetGraphicsRootConstantBufferView(3, renderModelBuffer.GPUVirtualAddress);
            commandList.IASetVertexBuffers(0, new VertexBufferView { BufferLocation = quadVertexBuffer.GPUVirtualAddress, SizeInBytes = 4 * 20, StrideInBytes = 20 });
            commandList.IASetIndexBuffer(new IndexBufferView { BufferLocation = quadIndexBuffer.GPUVirtualAddress, SizeInBytes = 6 * 4, Format = Format.R32_UInt });
            commandList.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);

            // Draw the current mode into sceneTarget
            var gpuHandle = descriptorHeap.GetGPUDescriptorHandleForHeapStart();
            commandList.SetGraphicsRootDescriptorTable(4, gpuHandle);
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.PixelShaderResource, ResourceStates.RenderTarget);
            var sceneRtv = sceneRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.ClearRenderTargetView(sceneRtv, new Color4(0, 0, 0, 1));
            commandList.OMSetRenderTargets(sceneRtv);
            if (ModeNames.Count > 0 && Pipelines.TryGetValue(ModeNames[CurrentIndex], out var pso))
            {
                commandList.SetPipelineState(pso);
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            // Unlike the shared-texture path, this path has no historyTarget copy, history-mode copy or
            // narrow pass. narrowTarget is never transitioned here.
            commandList.ResourceBarrierTransition(sceneTarget, ResourceStates.RenderTarget, ResourceStates.PixelShaderResource);

            // Present into the destination texture.
            commandList.ResourceBarrierTransition(destTexture, ResourceStates.Common, ResourceStates.RenderTarget);
            var presentRtv = vrRtvHeap.GetCPUDescriptorHandleForHeapStart();
            commandList.ClearRenderTargetView(presentRtv, new Color4(0, 0, 0, 1));
            commandList.OMSetRenderTargets(presentRtv);
            var presentTable = gpuHandle;
            presentTable += (int)descriptorIncrement * 2; // Present bindings start two descriptors into the heap.
            commandList.SetGraphicsRootDescriptorTable(4, presentTable);
            if (WidePipelineState != null)
            {
                commandList.SetPipelineState(WidePipelineState);
                commandList.DrawInstanced(4, 1, 0, 0);
            }
            commandList.ResourceBarrierTransition(destTexture, ResourceStates.RenderTarget, ResourceStates.Common);

            commandList.Close();
            commandQueue.ExecuteCommandList(commandList);
            fenceValue++;
            commandQueue.Signal(fence, fenceValue);
            frameIndex = (frameIndex + 1) % FrameCount;
            presentEnabled = false;

            RenderLatencyMs = (float)(frameClock.ElapsedTicks - frameStartTicks) / (float)Stopwatch.Frequency * 1000f;
            smoothedFps = smoothedFps * 0.9f + (1000f / MathF.Max(RenderLatencyMs, 0.1f)) * 0.1f;
        }

        private void WaitForGpu()
        {
            // Wait until the GPU has reached the last signalled fence value
            if (fence.CompletedValue < fenceValue)
            {
                // The event is armed before waiting. If the fence has already passed the value,
                // the event is signalled at once and WaitOne returns.
                fence.SetEventOnCompletion(fenceValue, frameSignal);
                frameSignal.WaitOne();
            }
        }

        private void LogDebugMessages(string prefix)
        {
            if (infoQueue == null) return;
            var prevMessageCount = infoQueue.NumStoredMessages;
            // Messages are cleared only when some were stored, so an empty queue returns early
            // with nothing to do.
            if (prevMessageCount == 0) return;

            for (ulong i = 0; i < prevMessageCount; i++)
            {
                var message = infoQueue.GetMessage(i);
                // Dedup by message ID + description hash
                if (!this.loggedMessages.Add($"{message.Id}|{message.Description?.GetHashCode()}"))
                    continue;
                var str = $"{prefix} [Sev={message.Severity} ID={message.Id} Category={message.Category}] {message.Description?.Trim()}";
                // Severity values run from Corruption through Error downward, so this comparison
                // routes Corruption and Error to the error log and the rest to warnings.
                if (message.Severity <= MessageSeverity.Error)
                    DebugLogger.Error(str);
                else
                    DebugLogger.Warn(str);
            }
            // Clearing stops the same messages from being read again on the next call.
            infoQueue.ClearStoredMessages();
        }

        public void Dispose()
        {
            // Makes Dispose run only once. A second call returns at once.
            if (isDisposed) return;
            isDisposed = true;

            // The GPU must be idle before any resource it may still reference is released.
            this.WaitForGpu();

            this.hud?.Dispose();
            this.commandList?.Dispose();
            foreach (var allocator in this.commandAllocators) allocator?.Dispose();
            this.frameSignal.Dispose();

            foreach (var state in this.Pipelines.Values) state.Dispose();
            foreach (var state in this.retiredPipelines) state.Dispose();
            this.WidePipelineState?.Dispose();
            this.graphicsRootSignature?.Dispose();
            this.quadVertexBuffer?.Dispose();
            this.quadIndexBuffer?.Dispose();
            this.audioConstantBuffer?.Dispose();
            this.timeConstantBuffer?.Dispose();
            this.dspParamsBuffer?.Dispose();
            this.renderModelBuffer?.Dispose();
            this.vrRtvHeap?.Dispose();
            this.spectrumTexture?.Dispose();
            this.spectrumUploadBuffer?.Dispose();
            this.sceneTarget?.Dispose();
            for (int i = 0; i < BufferSlotCount; i++) { this.colorTextures[i]?.Dispose(); this.backBuffers[i]?.Dispose(); this.computePipelineStates[i]?.Dispose(); }
            this.graphRootSignature?.Dispose();
            this.graphicsPipelineState?.Dispose();
            this.paramWeightsBuffer?.Dispose();
            this.graphWeightsBuffer?.Dispose();
            this.asyncComputeList?.Dispose();
            this.asyncComputeAllocator?.Dispose();
            this.asyncComputeQueue?.Dispose();
            this.computeFence?.Dispose();
            this.sceneRtvHeap?.Dispose();
            this.narrowTarget?.Dispose();
            this.narrowRtvHeap?.Dispose();
            this.NarrowPipelineState?.Dispose();
            this.compositeTarget?.Dispose();
            this.compositeRtvHeap?.Dispose();
            this.TexturedPipelineState?.Dispose();
            this.paletteBuffer?.Dispose();
            this.DepthPipelineState?.Dispose();
            this.halfResPassTarget?.Dispose();
            this.halfResOverlayTarget?.Dispose();
            this.halfResRtvHeap?.Dispose();
            this.ScenePipelineState?.Dispose();
            this.OverlayPipelineState?.Dispose();
            this.PostPipelineState?.Dispose();
            this.historyTarget?.Dispose();
            this.skiaOverlayTexture?.Dispose();
            this.skiaOverlayUploadBuffer?.Dispose();
            this.BlendPipelineState?.Dispose();
            this.skiaOverlay?.Dispose();
            this.rtvHeap?.Dispose();
            this.descriptorHeap?.Dispose();
            this.uiSamplerHeap?.Dispose();
            foreach (var target in this.renderTargets) target?.Dispose();
            this.sharedRtvHeap?.Dispose();
            this.sharedTexture?.Dispose();
            this.swapChain?.Dispose();
            this.fence?.Dispose();
            this.commandQueue?.Dispose();
            this.device?.Dispose();
            // The device and factory are released last, after everything created from them.
            this.dxgiFactory?.Dispose();
        }
    }
}
