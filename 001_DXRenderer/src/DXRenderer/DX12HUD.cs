/*
 * Overlays the HUD on a D3D12 frame. Each Render lets HudComposer draw a bitmap, copies its rows
 * into a mapped upload buffer, and records a copy into a GPU texture. It then writes a four-vertex
 * quad sized to the HUD's pixels and records a draw that blends it over the frame, using its own
 * root signature, descriptor heap and pipeline. The setters only forward to the composer, which
 * holds all HUD state. Render binds no render target, so it has to be recorded while the frame's
 * target is bound.
 */
using System.Drawing;
using System.Drawing.Imaging;
using App.Text;
using StageSimWASAPI;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace DXRenderer;

/// <summary>
/// The D3D12 HUD: HudComposer draws the overlay (same setters), which is uploaded to a texture and
/// drawn over the top-left corner of the frame with the renderer's vertex shader and the D3D11
/// HUD's pixel shader.
/// </summary>
public sealed class DX12HUD : IDisposable
{
    /// <summary>
    /// Rows the texture holds; a taller composer bitmap is cut to this many rows.
    /// </summary>
    const int TexHeight = 1024;
    /// <summary>
    /// Four bytes per BGRA pixel, used as the row pitch of both the upload buffer and the copy
    /// footprint. D3D12 copies need a row pitch that is a multiple of 256, so HudComposer.HudWidth
    /// must be a multiple of 64.
    /// </summary>
    const uint Pitch = HudComposer.HudWidth * 4;
    readonly HudComposer composer = new HudComposer();
    readonly int width, height;
    readonly ID3D12Resource texture, upload, quad;
    readonly ID3D12DescriptorHeap srvHeap;
    readonly ID3D12RootSignature rootSignature;
    readonly ID3D12PipelineState pipeline;
    readonly nint uploadPtr, quadPtr;
    /// <summary>
    /// False until the first Render has copied into the texture, which is created in CopyDest
    /// state. It tells Render whether the texture must first go back from PixelShaderResource to
    /// CopyDest.
    /// </summary>
    bool textureReadable;

    public unsafe DX12HUD(ID3D12Device10 device, int w, int h, ReadOnlySpan<byte> vs)
    {
        width = w;
        height = h;
        texture = device.CreateCommittedResource(HeapType.Default, ResourceDescription.Texture2D(Format.B8G8R8A8_UNorm, HudComposer.HudWidth, TexHeight, 1, 1), ResourceStates.CopyDest);
        upload = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(Pitch * TexHeight), ResourceStates.GenericRead);
        // Four vertices of five floats each: position x, y, z, then texture u, v.
        quad = device.CreateCommittedResource(HeapType.Upload, ResourceDescription.Buffer(20 * sizeof(float)), ResourceStates.GenericRead);
        // Both buffers are mapped once here, and every Render writes through these pointers
        // without mapping again.
        uploadPtr = (nint)upload.Map<byte>(0);
        quadPtr = (nint)quad.Map<float>(0);
        srvHeap = device.CreateDescriptorHeap(new DescriptorHeapDescription(DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView, 1, DescriptorHeapFlags.ShaderVisible));
        device.CreateShaderResourceView(texture, null, srvHeap.GetCPUDescriptorHandleForHeapStart());
        // The pixel shader reads the texture at t7 through a linear sampler at s0.
        rootSignature = device.CreateRootSignature(new RootSignatureDescription1(RootSignatureFlags.AllowInputAssemblerInputLayout,
            new[] { new RootParameter1(new RootDescriptorTable1(new DescriptorRange1(DescriptorRangeType.ShaderResourceView, 1, 7, 0, 0, DescriptorRangeFlags.None)), ShaderVisibility.Pixel) },
            new[] { new StaticSamplerDescription(0, Filter.MinMagLinearMipPoint, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, StaticBorderColor.OpaqueWhite, 0, float.MaxValue, ShaderVisibility.Pixel, 0) }));
        var blend = new BlendDescription();
        // Standard alpha-over blending for colour, while the target's alpha is accumulated as one
        // plus destination times inverse source alpha.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true, SourceBlend = Blend.SourceAlpha, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add, RenderTargetWriteMask = ColorWriteEnable.All,
        };
        pipeline = device.CreateGraphicsPipelineState(new GraphicsPipelineStateDescription
        {
            RootSignature = rootSignature,
            VertexShader = vs.ToArray(),
            PixelShader = Compiler.Compile(DX11Renderer.s_hudPixelShaderHlsl, "main", "hud_ps", "ps_5_0").ToArray(),
            InputLayout = new InputLayoutDescription(
                new InputElementDescription(StringTable.StringResource372(), 0, Format.R32G32B32_Float, 0, 0),
                new InputElementDescription(StringTable.StringResource373(), 0, Format.R32G32_Float, 12, 0)),
            SampleMask = uint.MaxValue,
            PrimitiveTopologyType = PrimitiveTopologyType.Triangle,
            RasterizerState = RasterizerDescription.CullNone,
            BlendState = blend,
            DepthStencilState = new DepthStencilDescription { DepthEnable = false },
            RenderTargetFormats = new[] { Format.R8G8B8A8_UNorm },
            SampleDescription = new SampleDescription(1, 0),
        });
    }

    /// <summary>
    /// Each property is stored in the composer, so reading one returns what the composer holds.
    /// </summary>
    public bool Visible { get => composer.Visible; set => composer.Visible = value; }
    public string CurrentModeName { get => composer.CurrentModeName; set => composer.CurrentModeName = value; }
    public int CurrentModeIndex { get => composer.CurrentModeIndex; set => composer.CurrentModeIndex = value; }
    public int TotalModes { get => composer.TotalModes; set => composer.TotalModes = value; }
    public bool VSyncEnabled { get => composer.VSyncEnabled; set => composer.VSyncEnabled = value; }
    public float FPS { get => composer.FPS; set => composer.FPS = value; }
    public bool VRMode { get => composer.VRMode; set => composer.VRMode = value; }
    public string GenreName { get => composer.GenreName; set => composer.GenreName = value; }
    public float GenreConfidence { get => composer.GenreConfidence; set => composer.GenreConfidence = value; }

    public void SetPerceptData(float[] percept) => composer.Percept = percept;
    public void SetValidatorLine(string line, bool ok) => composer.SetValidatorLine(line, ok);
    public void SetGenerativeLines(string[] lines, Color[] colors) => composer.SetGenerativeLines(lines, colors);

    /// <summary>Composes the HUD, uploads its rows and records the copy and the blended quad.</summary>
    public unsafe void Render(ID3D12GraphicsCommandList6 commandList, QuadBufferedVisuals.VisualFrame frame, float dt)
    {
        if (!Visible) return;
        composer.Compose(frame, dt);
        var bmp = composer.Bitmap;
        // Never more rows than the texture has, or the copy would overrun the upload buffer.
        int rows = Math.Min(bmp.Height, TexHeight);
        // 32bpp ARGB is BGRA in memory, the texture's format, so rows copy as they are.
        var bits = bmp.LockBits(new Rectangle(0, 0, HudComposer.HudWidth, rows), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Copied row by row because the bitmap's Stride and Pitch need not match.
            for (int y = 0; y < rows; y++)
                Buffer.MemoryCopy((byte*)bits.Scan0 + y * bits.Stride, (byte*)uploadPtr + y * Pitch, Pitch, Pitch);
        }
        finally { bmp.UnlockBits(bits); }

        // Anchored top-left at its own pixel size; only the filled rows are sampled.
        float r = -1f + 2f * HudComposer.HudWidth / width, b = 1f - 2f * composer.ContentHeight / height, v = composer.ContentHeight / (float)TexHeight;
        // The strip order is bottom-left, bottom-right, top-left, top-right. With width 1920,
        // HudWidth 480, height 1080 and ContentHeight 300, the quad spans x from -1 to -0.5, y
        // from about 0.444 to 1, and v from 0 to about 0.293.
        float[] verts = { -1f, b, 0f, 0f, v, r, b, 0f, 1f, v, -1f, 1f, 0f, 0f, 0f, r, 1f, 0f, 1f, 0f };
        System.Runtime.InteropServices.Marshal.Copy(verts, 0, quadPtr, verts.Length);

        // On the first frame the texture is already in CopyDest, and a transition from the wrong
        // state would be invalid.
        if (textureReadable)
            commandList.ResourceBarrierTransition(texture, ResourceStates.PixelShaderResource, ResourceStates.CopyDest);
        var footprint = new PlacedSubresourceFootPrint { Footprint = new SubresourceFootPrint { Format = Format.B8G8R8A8_UNorm, Width = HudComposer.HudWidth, Height = (uint)rows, Depth = 1, RowPitch = Pitch } };
        // The footprint has offset 0 and covers only the copied rows, so rows below them keep what
        // earlier frames left.
        commandList.CopyTextureRegion(new TextureCopyLocation(texture, 0), 0, 0, 0, new TextureCopyLocation(upload, footprint));
        commandList.ResourceBarrierTransition(texture, ResourceStates.CopyDest, ResourceStates.PixelShaderResource);
        textureReadable = true;

        // These calls replace the renderer's root signature, descriptor heap, pipeline and vertex
        // buffer on this command list. Anything recorded after the HUD must set its own again.
        commandList.SetGraphicsRootSignature(rootSignature);
        commandList.SetDescriptorHeaps(srvHeap);
        commandList.SetGraphicsRootDescriptorTable(0, srvHeap.GetGPUDescriptorHandleForHeapStart());
        commandList.SetPipelineState(pipeline);
        commandList.IASetVertexBuffers(0, new VertexBufferView { BufferLocation = quad.GPUVirtualAddress, SizeInBytes = 20 * sizeof(float), StrideInBytes = 5 * sizeof(float) });
        commandList.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        commandList.DrawInstanced(4, 1, 0, 0);
    }

    /// <summary>
    /// Releases the D3D12 objects and the composer.
    /// </summary>
    public void Dispose()
    {
        pipeline.Dispose();
        rootSignature.Dispose();
        srvHeap.Dispose();
        quad.Dispose();
        upload.Dispose();
        texture.Dispose();
        composer.Dispose();
    }
}
