/*
 * Records a frame's GPU work and keeps the constant buffers it reads up to date. RecordFrame binds
 * the shared constant buffers, runs one compute dispatch for each buffer slot that has a pipeline
 * state, and then sets up the graphics root signature and quad geometry for the blend pass without
 * issuing a draw. UploadSettings, UploadPalette and UpdateBrainExtData copy CPU-side values into
 * mapped memory behind the buffers that RecordFrame binds by GPU address. GetGenerativeHUDLines
 * builds text lines and colors as two parallel arrays for display.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using App.Text;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D12.MapFlags;

namespace DXRenderer;

public partial class DX12Renderer : IRenderer, IDisposable
{
    /// <summary>
    /// Record the generative compute dispatch sequence into the command list.
    /// Executes all enabled shader graphs in order, then prepares the blend pass.
    /// </summary>
    private void RecordFrame()
    {
        // Set compute root signature and constant buffers
        commandList.SetComputeRootSignature(graphRootSignature);
        commandList.SetComputeRootConstantBufferView(0, audioConstantBuffer.GPUVirtualAddress);
        commandList.SetComputeRootConstantBufferView(1, timeConstantBuffer.GPUVirtualAddress);
        commandList.SetComputeRootConstantBufferView(2, dspParamsBuffer.GPUVirtualAddress);
        commandList.SetComputeRootConstantBufferView(3, renderModelBuffer.GPUVirtualAddress);
        // Slots 4 to 6 are bound only when their buffers exist, so the compute root parameters at
        // those indices stay unset otherwise.
        if (paramWeightsBuffer != null) commandList.SetComputeRootConstantBufferView(4, paramWeightsBuffer.GPUVirtualAddress);  // Param weights
        if (graphWeightsBuffer != null) commandList.SetComputeRootConstantBufferView(5, graphWeightsBuffer.GPUVirtualAddress);  // Graph weights
        if (brainExtBuffer != null) commandList.SetComputeRootConstantBufferView(6, brainExtBuffer.GPUVirtualAddress);  // Brain extension data

        int descSize = (int)descriptorIncrement;
        GpuDescriptorHandle gpuBase = descriptorHeap.GetGPUDescriptorHandleForHeapStart();

        // Each slot keeps its own pipeline, back buffer, color texture and ready flag, all indexed
        // by the same i.
        for (int i = 0; i < BufferSlotCount; i++)
        {
            // Empty slots get no barriers here, and the same test in the second loop keeps the two
            // barrier sets matched.
            if (computePipelineStates[i] == null) continue;

            // Transition shared input to non-pixel shader resource state
            ResourceStates outputState = bufferReadyFlags[i] ? ResourceStates.PixelShaderResource : ResourceStates.Common;
            // The first pass over a slot finds the back buffer in Common; after that it was left
            // in PixelShaderResource, which bufferReadyFlags records.
            commandList.ResourceBarrierTransition(backBuffers[i], outputState,
                ResourceStates.NonPixelShaderResource);

            // Transition output texture to UAV state for the compute write
            commandList.ResourceBarrierTransition(colorTextures[i], ResourceStates.PixelShaderResource,
                ResourceStates.UnorderedAccess);

            // Set descriptor tables for this graph: inputs, output
            GpuDescriptorHandle gpuInputBase = gpuBase + descSize * (18 + i);
            GpuDescriptorHandle gpuOutputBase = gpuBase + descSize * (24 + i);
            commandList.SetComputeRootDescriptorTable(7, gpuInputBase);
            commandList.SetComputeRootDescriptorTable(8, gpuOutputBase);

            // Bind pipeline state
            commandList.SetPipelineState(computePipelineStates[i]);

            // Dispatch 8×8 thread groups
            uint gx = (uint)((renderWidth + 7) / 8);
            uint gy = (uint)((renderHeight + 7) / 8);
            commandList.Dispatch(gx, gy, 1);

            // Transition shared input back to pixel shader resource state
            commandList.ResourceBarrierTransition(backBuffers[i], ResourceStates.NonPixelShaderResource,
                ResourceStates.PixelShaderResource);

            // Marks that this back buffer now sits in PixelShaderResource, which picks the
            // before-state on the next frame.
            bufferReadyFlags[i] = true;
        }

        // Transition all output textures to pixel shader resource state
        for (int i = 0; i < BufferSlotCount; i++)
        {
            if (computePipelineStates[i] == null) continue;
            commandList.ResourceBarrierTransition(colorTextures[i], ResourceStates.UnorderedAccess,
                ResourceStates.PixelShaderResource);
        }

        // === Blend pass: graph images → scene image ===
        commandList.SetGraphicsRootSignature(graphicsRootSignature);
        commandList.SetGraphicsRootConstantBufferView(0, audioConstantBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(1, timeConstantBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(2, dspParamsBuffer.GPUVirtualAddress);
        commandList.SetGraphicsRootConstantBufferView(3, renderModelBuffer.GPUVirtualAddress);
        if (paramWeightsBuffer != null) commandList.SetGraphicsRootConstantBufferView(6, paramWeightsBuffer.GPUVirtualAddress);  // Param weights
        if (graphWeightsBuffer != null) commandList.SetGraphicsRootConstantBufferView(7, graphWeightsBuffer.GPUVirtualAddress);  // Graph weights
        if (brainExtBuffer != null) commandList.SetGraphicsRootConstantBufferView(8, brainExtBuffer.GPUVirtualAddress);  // Brain extension data
        if (paletteBuffer != null) commandList.SetGraphicsRootConstantBufferView(9, paletteBuffer.GPUVirtualAddress);   // Palette

        // Set quad vertices and indices
        commandList.IASetVertexBuffers(0, new VertexBufferView
        {
            BufferLocation = quadVertexBuffer.GPUVirtualAddress,
            SizeInBytes = 4 * 20,  // 4 verts × 20 bytes
            StrideInBytes = 20
        });
        commandList.IASetIndexBuffer(new IndexBufferView
        {
            BufferLocation = quadIndexBuffer.GPUVirtualAddress,
            SizeInBytes = 6 * sizeof(uint),
            Format = Format.R32_UInt
        });
        commandList.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
    }

    /// <summary>
    /// Upload current generative parameters to root signature constant buffers.
    /// </summary>
    private void UploadSettings()
    {
        // If either weights buffer is missing, nothing is written, not even the one that exists.
        if (paramWeightsBuffer == null || graphWeightsBuffer == null) return;

        // Upload param weights
        var pw = GenSettings.PackForGPU();
        // Copies 16 elements of the packed array into the mapped param-weights memory that root
        // slot 4 (compute) and 6 (graphics) read.
        Marshal.Copy(pw, 0, paramWeightsPointer, 16);

        // Upload graph blend weights
        var gw = GenSettings.PackGraphWeightsForGPU();
        Marshal.Copy(gw, 0, graphWeightsPointer, 16);
    }

    /// <summary>
    /// Upload the current mode's palette, or the default palette, to the GPU buffer.
    /// </summary>
    private void UploadPalette()
    {
        if (paletteBuffer == null) return;
        float[] palette;
        // Uses the palette registered under the current mode's name if there is one; otherwise,
        // including when there are no modes at all, the default palette.
        palette = ModeNames.Count > 0 && palettesByName.TryGetValue(ModeNames[CurrentIndex], out float[] modePalette) ? modePalette : defaultPalette;
        // The whole palette array is copied, so its length must fit the mapped palette buffer.
        Marshal.Copy(palette, 0, palettePointer, palette.Length);
    }

    /// <summary>
    /// Stores the brain extension data and writes it into the mapped
    /// constant buffer memory so the GPU sees up-to-date modulation.
    /// </summary>
    public void UpdateBrainExtData(ref BrainExtUBO brainExt)
    {
        // The CPU copy is kept even when there is no GPU buffer to write into.
        brainExtData = brainExt;
        // Also write to the mapped GPU CB memory so the GPU sees it
        if (brainExtBuffer == null) return;
        // Writes the struct layout into mapped memory without freeing anything at the destination
        // first, since fDeleteOld is false.
        Marshal.StructureToPtr(brainExt, brainExtPtr, false);
    }

    private static string GetIndexLabel(float value)
    {
        // The cast truncates toward zero, so 3.7 selects the fourth label and -0.5 becomes 0.
        int index = (int)value;
        // The sixteen labels are rebuilt on every call.
        string[] labels = new string[]
        {
            StringTable.StringResource95(), StringTable.eg(), StringTable.eH(), StringTable.eh(),
            StringTable.eI(), StringTable.ei(), StringTable.eJ(), StringTable.ej(),
            StringTable.eK(), StringTable.ek(), StringTable.eL(), StringTable.el(),
            StringTable.eM(), StringTable.em(), StringTable.eN(), StringTable.en()
        };
        // Negative indices and any index of 16 or more fall back to the same label as index 0.
        if (index < 0 || index >= labels.Length)
            return StringTable.StringResource95();
        return labels[index];
    }

    // ---- HUD helpers ----

    /// <summary>
    /// Returns generative shader status lines for HUD display.
    /// </summary>
    public (string[] Lines, System.Drawing.Color[] Colors) GetGenerativeHUDLines()
    {
        // Returns two arrays of length zero before initialization, so callers can iterate without
        // checks.
        if (!IsInitialized)
            return (Array.Empty<string>(), Array.Empty<System.Drawing.Color>());

        // Each line added is followed by exactly one color, keeping both lists the same length so
        // index i of one matches index i of the other.
        var lines = new List<string>();
        var colors = new List<System.Drawing.Color>();
        var headerColor = System.Drawing.Color.FromArgb(120, 200, 255);
        var statusOn = System.Drawing.Color.FromArgb(80, 255, 80);
        var statusOff = System.Drawing.Color.FromArgb(255, 200, 80);
        var dimColor = System.Drawing.Color.FromArgb(120, 120, 120);
        var dataColor = System.Drawing.Color.White;
        var selectedColor = System.Drawing.Color.FromArgb(255, 140, 60);
        var disabledColor = System.Drawing.Color.FromArgb(255, 80, 80);

        // ── Generative Engine Status ──
        lines.Add(StringTable.StringResource94());
        colors.Add(dimColor);
        lines.Add(StringTable.oY());
        colors.Add(headerColor);

        // Graph status
        var statusLine = StringTable.StringResource94();
        // Each feature adds its text only when the setting is on and, where one exists, the
        // matching hardware support flag is set; the VRS entry looks up its rate name by index.
        if (GenSettings.VRSEnabled && VrsSupported)
            statusLine += $"{StringTable.oy()}{GenerativeSettings.VRSRateNames[GenSettings.VRSRate]}{StringTable.StringResource62()}";
        if (GenSettings.DXREnabled && DxrSupported)
            statusLine += StringTable.oZ();
        if (GenSettings.MeshShaderEnabled && MeshShadersSupported)
            statusLine += StringTable.oz();
        if (GenSettings.AsyncCompute)
            statusLine += StringTable.PA();
        if (GenSettings.HalfResCompute)
            statusLine += StringTable.Pa();
        // The built line replaces the fallback text only when it has any length, and trailing
        // whitespace is trimmed.
        lines.Add(StringTable.PB() + (string.IsNullOrEmpty(statusLine) ? StringTable.StringResource305() : statusLine.TrimEnd()));
        // The color follows the same length test as the text.
        colors.Add(statusLine.Length > 0 ? statusOn : dimColor);

        // Current parameters
        lines.Add($"{StringTable.StringResource150()}{GenSettings.Brightness.ToString(StringTable.StringResource6())}{StringTable.Pb()}{GenSettings.Saturation.ToString(StringTable.StringResource6())}{StringTable.PC()}{GenSettings.TrailLength.ToString(StringTable.StringResource6())}");
        colors.Add(dataColor);
        lines.Add($"{StringTable.Pc()}{GenSettings.IntensityGain.ToString(StringTable.StringResource6())}{StringTable.PD()}{GenSettings.BloomIntensity.ToString(StringTable.StringResource6())}{StringTable.Pd()}{GenSettings.BloomThreshold.ToString(StringTable.StringResource6())}");
        colors.Add(dataColor);
        lines.Add($"{StringTable.PE()}{GenSettings.HueShift.ToString(StringTable.StringResource6())}{StringTable.Pe()}{GenSettings.Contrast.ToString(StringTable.StringResource6())}{StringTable.PF()}{GenSettings.ExposureStops.ToString(StringTable.StringResource129())}{StringTable.Pf()}");
        colors.Add(dataColor);
        lines.Add($"{StringTable.PG()}{GenerativeSettings.TonemapperNames[GenSettings.Tonemapper]}");
        colors.Add(dimColor);
        lines.Add($"{StringTable.Pg()}{GenSettings.ChromaticAberration.ToString(StringTable.StringResource6())}{StringTable.PH()}{GenSettings.Vignette.ToString(StringTable.StringResource6())}{StringTable.Ph()}{GenSettings.FilmGrain.ToString(StringTable.StringResource6())}{StringTable.PI()}{GenSettings.Scanlines.ToString(StringTable.StringResource6())}");
        colors.Add(dimColor);

        // ── Shader Graphs ──
        lines.Add(StringTable.StringResource94());
        colors.Add(dimColor);
        lines.Add(StringTable.Pi());
        colors.Add(statusOff);

        // Writes one row for each of six graphs, using the GraphEnabled, GraphWeightMul,
        // GraphDecay, GraphNames and GraphDescriptions arrays at the same index.
        for (int i = 0; i < 6; i++)
        {
            var active = GenSettings.SelectedGraph == i ? StringTable.MO() : StringTable.StringResource62();
            var enabled = GenSettings.GraphEnabled[i] ? StringTable.PJ() : StringTable.StringResource108();
            var col = GenSettings.GraphEnabled[i] ? statusOn : disabledColor;
            // The selected graph's color overrides the enabled or disabled color.
            if (GenSettings.SelectedGraph == i) col = selectedColor;
            // The graph name is left-aligned and padded to ten characters so the columns after it
            // line up.
            lines.Add($"{active}{i + 1}{StringTable.FQ()}{GenerativeSettings.GraphNames[i],-10}{StringTable.StringResource62()}{enabled}{StringTable.StringResource62()}{GenSettings.GraphWeightMul[i].ToString(StringTable.StringResource6())}{StringTable.Pj()}{GenSettings.GraphDecay[i].ToString(StringTable.StringResource6())}{StringTable.Pj()}{GenerativeSettings.GraphDescriptions[i]}");
            colors.Add(col);
        }

        // ── Validation ──
        lines.Add(StringTable.StringResource94());
        colors.Add(dimColor);

        var valLine = StringTable.StringResource94();
        if (GenSettings.DebugGraphGrid) valLine += StringTable.PK();
        if (GenSettings.DebugBlendWeights) valLine += StringTable.Pk();
        if (GenSettings.VerboseLogging) valLine += StringTable.PL();
        // Built like the engine status line: the debug flags that are on add their text, and the
        // fallback is used when the result has no length.
        lines.Add(StringTable.Pl() + (string.IsNullOrEmpty(valLine) ? StringTable.StringResource305() : valLine.TrimEnd()));
        colors.Add(valLine.Length > 0 ? statusOff : dimColor);

        // ── Controls ──
        lines.Add(StringTable.PM());
        colors.Add(dimColor);
        lines.Add(StringTable.Pm());
        colors.Add(dimColor);
        lines.Add(StringTable.PN());
        colors.Add(dimColor);

        // Both lists are copied to arrays, so the caller gets a snapshot that later calls do not
        // change.
        return (lines.ToArray(), colors.ToArray());
    }
}
