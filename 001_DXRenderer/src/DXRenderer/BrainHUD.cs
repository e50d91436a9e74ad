/*
 * Turns one frame of audio-analysis values into coloured text lines, draws them into a GDI+
 * bitmap, uploads the pixels into a dynamic D3D11 texture, and draws that texture as an
 * alpha-blended quad in the top-left corner of the screen. Render is the per-frame entry point. It
 * rebuilds the cached _lines and _colors through BuildText at most every 50 ms, then on every call
 * redraws and uploads the bitmap (RenderTextToBitmap), rewrites the quad (UpdateQuad), binds state
 * and draws. The bitmap and texture grow together when more rows are needed. The caller supplies
 * the shaders, input layout and constant buffers, and must call Resize when the screen size
 * changes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using StageSimWASAPI;
using App.Text;

namespace DXRenderer;

/// <summary>
/// GDI+ → D3D11 text overlay for real-time audio diagnostics.
/// Draws the VisualFrame fields as coloured text.
/// </summary>
public class BrainHUD : IDisposable
{
    /// <summary>
    /// The device creates resources; the context maps buffers and issues draw calls. Dispose
    /// releases neither, so the caller keeps ownership of both.
    /// </summary>
    private readonly ID3D11Device1        _device;
    private readonly ID3D11DeviceContext1 _ctx;
    /// <summary>
    /// Screen size in pixels, used only by UpdateQuad to turn the overlay's pixel size into
    /// clip-space extents.
    /// </summary>
    private int _width, _height;

    // GDI+ rendering target
    private Bitmap?   _bitmap;
    /// <summary>
    /// Draws into _bitmap and is tied to it, so whenever the bitmap is replaced this object is
    /// disposed and recreated as well.
    /// </summary>
    private Graphics? _graphics;
    private Font?     _font;
    private Font?     _fontSmall;
    /// <summary>
    /// Indexed by VisualFrame.Section in BuildText; any index outside this table gets a fallback
    /// name instead.
    /// </summary>
    private static readonly string[] _sectionNames = {
        StringTable.StringResource95(), StringTable.StringResource176(), StringTable.StringResource177(),
        StringTable.StringResource178(), StringTable.StringResource179(), StringTable.StringResource180(),
        StringTable.StringResource181(), StringTable.StringResource182(), StringTable.StringResource183(),
        StringTable.StringResource184(), StringTable.StringResource185()
    };

    // D3D11 resources for the text texture
    private ID3D11Texture2D?           _textTex;
    /// <summary>
    /// View over _textTex, bound to pixel-shader slot 0 during Render; it is replaced every time
    /// the texture is recreated.
    /// </summary>
    private ID3D11ShaderResourceView?  _textSRV;
    private ID3D11SamplerState?        _samp;
    private ID3D11BlendState?          _blend;
    /// <summary>
    /// Dynamic buffer for 4 vertices of 5 floats each (80 bytes), rewritten by UpdateQuad before
    /// every draw.
    /// </summary>
    private ID3D11Buffer?              _vBuf;

    /// <summary>
    /// When false, Render returns immediately, so the cached text and the throttle timer stay
    /// frozen until it is set again.
    /// </summary>
    public bool Visible { get; set; } = true;

    // Text lines and colors, updated per-frame
    private string[] _lines = Array.Empty<string>();
    private Color[]  _colors = Array.Empty<Color>();
    /// <summary>
    /// Seconds left until the next text rebuild; Render subtracts dt from it on each call.
    /// </summary>
    private float    _updateTimer;

    // Overlay dimensions
    private int _overlayW = 480;
    /// <summary>
    /// Tracks the current texture height, which only ever increases.
    /// </summary>
    private int _texH = 256;  // texture height, grows with the number of lines
    /// <summary>
    /// Required height is lines × 18 + 16. BuildText emits 23 lines, so the first render needs 23 ×
    /// 18 + 16 = 430 px, and both the bitmap and the texture grow from 256 to 430.
    /// </summary>
    private const int LineH = 18;
    private const int Pad = 8;

    /// <summary>
    /// Creates a 480×256 bitmap, fonts, a texture of matching height, a sampler, a blend state and
    /// the vertex buffer, so every resource exists before the first Render.
    /// </summary>
    public BrainHUD(ID3D11Device1 device, ID3D11DeviceContext1 context, int width, int height)
    {
        _device = device; _ctx = context;
        _width = width; _height = height;

        _bitmap   = new Bitmap(_overlayW, _texH, PixelFormat.Format32bppArgb);
        _graphics = Graphics.FromImage(_bitmap);
        _graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        _graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        _font      = new Font(StringTable.StringResource104(), 11, FontStyle.Regular);
        _fontSmall = new Font(StringTable.StringResource104(), 10, FontStyle.Regular);

        // The texture starts at the same height as the bitmap, so the row copy in
        // RenderTextToBitmap fits on the first call.
        CreateTexture(_texH);

        // Sampler
        _samp = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Vortice.Direct3D11.Filter.MinMagLinearMipPoint,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp
        });

        // Blend state (alpha OVER)
        var bd = new BlendDescription();
        // Standard "over" blending: colour = src·srcA + dst·(1−srcA), alpha = srcA +
        // dstA·(1−srcA). This lets the translucent background and the text sit on top of the
        // scene.
        bd.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha, DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All
        };
        _blend = _device.CreateBlendState(bd);

        // Quad vertex buffer, 4 vertices (pos.xyz + uv.xy)
        float[] vdata = new float[20];
        // Filled with zeros here; real positions are written by UpdateQuad. Dynamic usage with CPU
        // write access is what allows the WriteDiscard map.
        _vBuf = _device.CreateBuffer<float>(vdata,
            BindFlags.VertexBuffer, ResourceUsage.Dynamic,
            Vortice.Direct3D11.CpuAccessFlags.Write);
    }

    /// <summary>
    /// Only stores the new size, which takes effect at the next UpdateQuad; the texture and bitmap
    /// are left unchanged.
    /// </summary>
    public void Resize(int width, int height) { _width = width; _height = height; }

    /// <summary>
    /// Builds two parallel arrays. Every l.Add is paired with a c.Add, so colors[i] is the colour
    /// of lines[i], and RenderTextToBitmap relies on that pairing.
    /// </summary>
    void BuildText(StageSimWASAPI.QuadBufferedVisuals.VisualFrame f, out string[] lines, out Color[] colors)
    {
        var l = new System.Collections.Generic.List<string>();
        var c = new System.Collections.Generic.List<Color>();

        // Negative or too-large section indices fall back to a placeholder name rather than
        // throwing.
        string sectionName = f.Section >= 0 && f.Section < _sectionNames.Length
            ? _sectionNames[f.Section] : StringTable.StringResource105();
        // Both flags arrive as numbers: any nonzero IsSilent means silent, and a BeatDetected
        // above 0.5 counts as a beat.
        bool isSilent = f.IsSilent != 0, beat = f.BeatDetected > 0.5f;
        int dominantBand = f.DominantBand;

        // Color indicators — green=on, red=off/silent
        var cOn = Color.FromArgb(80, 255, 80);
        var cOff = Color.FromArgb(255, 80, 80);
        var cW = Color.White;
        var cYel = Color.FromArgb(255, 200, 80);
        var cCy = Color.FromArgb(120, 200, 255);
        var cD = Color.FromArgb(120, 120, 120);
        var cOr = Color.FromArgb(255, 140, 60);

        // Header
        l.Add($"{StringTable.StringResource106()}{(isSilent ? StringTable.StringResource108() : StringTable.StringResource107())}"); c.Add(isSilent ? cOff : cOn);
        l.Add(StringTable.StringResource109()); c.Add(cOn);
        l.Add(StringTable.StringResource94()); c.Add(cW);

        // Raw values
        l.Add($"{StringTable.StringResource110()}{f.BeatIntensity.ToString(StringTable.StringResource111())}{StringTable.StringResource112()}{f.Transient.ToString(StringTable.StringResource111())}{StringTable.StringResource113()}{f.Envelope.ToString(StringTable.StringResource111())}");
        c.Add(cW);
        l.Add($"{StringTable.StringResource114()}{f.Band0.ToString(StringTable.StringResource111())}{StringTable.StringResource115()}{f.Band1.ToString(StringTable.StringResource111())}{StringTable.StringResource116()}{f.Band2.ToString(StringTable.StringResource111())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource117()}{f.Band3.ToString(StringTable.StringResource111())}{StringTable.StringResource118()}{f.Band4.ToString(StringTable.StringResource111())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource119()}{f.Band5.ToString(StringTable.StringResource111())}{StringTable.StringResource120()}{f.Band6.ToString(StringTable.StringResource111())}{StringTable.StringResource121()}{f.Band7.ToString(StringTable.StringResource111())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource122()}{f.Overall.ToString(StringTable.StringResource111())}{StringTable.StringResource123()}{(isSilent ? StringTable.StringResource125() : StringTable.StringResource124())}{StringTable.StringResource126()}{dominantBand}{StringTable.StringResource127()}{(beat ? StringTable.StringResource125() : StringTable.StringResource124())}");
        c.Add(cW);

        // Smoothed / cross-frame
        l.Add($"{StringTable.StringResource128()}{f.BPM.ToString(StringTable.StringResource129())}{StringTable.StringResource130()}{f.TempoConfidence.ToString(StringTable.StringResource6())}{StringTable.StringResource131()}{f.KickConfidence.ToString(StringTable.StringResource6())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource132()}{f.LeftEnergy.ToString(StringTable.StringResource133())}{StringTable.StringResource134()}{f.RightEnergy.ToString(StringTable.StringResource133())}"); c.Add(cCy);
        l.Add($"{StringTable.StringResource135()}{f.StereoBalance.ToString(StringTable.StringResource6())}{StringTable.StringResource136()}{f.StereoWidth.ToString(StringTable.StringResource6())}{StringTable.StringResource137()}{f.PhaseCorrelation.ToString(StringTable.StringResource6())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource138()}{f.BeatAnticipation.ToString(StringTable.StringResource6())}{StringTable.StringResource139()}{f.SpectralClarity.ToString(StringTable.StringResource6())}{StringTable.StringResource140()}{f.MotionPersistence.ToString(StringTable.StringResource6())}"); c.Add(cCy);

        // Section, color and light state
        l.Add(StringTable.StringResource94()); c.Add(cD);
        l.Add($"{StringTable.StringResource141()}{sectionName}{StringTable.StringResource142()}{f.PhraseBeat}{StringTable.StringResource143()}{f.EffectIntensity.ToString(StringTable.StringResource6())}"); c.Add(cYel);
        l.Add($"{StringTable.StringResource144()}{f.MovementIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource145()}{f.BaseHue.ToString(StringTable.StringResource111())}{StringTable.StringResource146()}{f.ColorPulse.ToString(StringTable.StringResource6())}"); c.Add(cCy);
        l.Add($"{StringTable.StringResource147()}{f.ColorR.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.ColorG.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.ColorB.ToString(StringTable.StringResource6())}{StringTable.StringResource149()}{f.Color2R.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.Color2G.ToString(StringTable.StringResource6())}{StringTable.StringResource148()}{f.Color2B.ToString(StringTable.StringResource6())}{StringTable.StringResource12()}");
        // This line is drawn in the frame's primary colour. Components are scaled from 0..1 and
        // truncated (0.5 → 127); Color.FromArgb throws for results outside 0..255, so ColorR/G/B
        // are expected to stay within 0..1.
        c.Add(Color.FromArgb((int)(f.ColorR*255), (int)(f.ColorG*255), (int)(f.ColorB*255)));
        l.Add($"{StringTable.StringResource150()}{f.Brightness.ToString(StringTable.StringResource6())}{StringTable.StringResource151()}{f.BeamIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource152()}{f.BloomIntensity.ToString(StringTable.StringResource6())}"); c.Add(cW);
        l.Add($"{StringTable.StringResource153()}{f.DynamicLightIntensity.ToString(StringTable.StringResource6())}{StringTable.StringResource154()}{f.AmbientLightIntensity.ToString(StringTable.StringResource6())}"); c.Add(cW);

        // Row: Triggers — what's firing right now
        var triggers = new System.Collections.Generic.List<string>();
        // Only an effect burst above 0.5 adds a trigger entry. EffectBurstType 0..3 selects a name
        // from efNames, and any other value uses the placeholder.
        if (f.TriggerEffectBurst > 0.5f) {
            string[] efNames = { StringTable.StringResource155(), StringTable.StringResource156(), StringTable.StringResource157(), StringTable.StringResource158() };
            string efName = f.EffectBurstType >= 0 && f.EffectBurstType < 4 ? efNames[f.EffectBurstType] : StringTable.StringResource105();
            triggers.Add($"{StringTable.StringResource159()}{efName}{StringTable.StringResource160()}{f.EffectBurstIntensity.ToString(StringTable.StringResource129())}{StringTable.StringResource12()}");
        }
        // Entries are joined with a separator, or replaced by a placeholder when none fired; the
        // row turns orange only when something fired.
        l.Add($"{StringTable.StringResource161()}{(triggers.Count > 0 ? string.Join(StringTable.StringResource62(), triggers) : StringTable.StringResource11())}");
        c.Add(triggers.Count > 0 ? cOr : cD);

        // Row: Active counts
        l.Add($"{StringTable.StringResource162()}{f.DynamicLightsActive}{StringTable.StringResource163()}{f.BeamsActive}{StringTable.StringResource164()}{f.AmbientActive}{StringTable.StringResource165()}{f.BloomActive}");
        c.Add(cD);

        // Row: Latency breakdown — for diagnosing frame spikes
        l.Add($"{StringTable.StringResource166()}{f.LatBufferDwellMs.ToString(StringTable.StringResource111())}{StringTable.StringResource167()}{f.LatDeinterleaveMs.ToString(StringTable.StringResource111())}{StringTable.StringResource168()}{f.LatFFTComputeMs.ToString(StringTable.StringResource111())}{StringTable.StringResource169()}{f.LatTripleDwellMs.ToString(StringTable.StringResource111())}");
        c.Add(cD);
        l.Add($"{StringTable.StringResource170()}{f.LatBrainProcessMs.ToString(StringTable.StringResource111())}{StringTable.StringResource171()}{f.LatBrainUpdateMs.ToString(StringTable.StringResource111())}{StringTable.StringResource172()}{f.LatFrameBuildMs.ToString(StringTable.StringResource111())}{StringTable.StringResource173()}{f.LatRenderMs.ToString(StringTable.StringResource111())}");
        c.Add(cD);
        l.Add($"{StringTable.StringResource174()}{f.LatTotalPipelineMs.ToString(StringTable.StringResource111())}{StringTable.StringResource175()}");
        // Total pipeline latency colour: above 20 ms red, above 10 ms yellow, otherwise green. For
        // example, 15 ms is yellow and exactly 20 ms is still yellow.
        c.Add(f.LatTotalPipelineMs > 20 ? cOff : f.LatTotalPipelineMs > 10 ? cYel : cOn);

        lines = l.ToArray();
        colors = c.ToArray();
    }
    /// <summary>
    /// Grows the bitmap if needed, clears it, draws every line, then copies the pixels row by row
    /// into the mapped texture.
    /// </summary>
    void RenderTextToBitmap(string[] lines, Color[] colors)
    {
        // Resize overlay height if needed
        int needH = lines.Length * LineH + Pad * 2;
        // The bitmap only grows; with fewer lines later it keeps its larger height.
        if (needH > _bitmap!.Height)
        {
            // The old Graphics belongs to the old bitmap, so both are released, and the rendering
            // hints are set again on the new Graphics.
            _bitmap!.Dispose();
            _graphics!.Dispose();
            _bitmap = new Bitmap(_overlayW, needH, PixelFormat.Format32bppArgb);
            _graphics = Graphics.FromImage(_bitmap);
            _graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            _graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The texture is recreated only when it is shorter than the new bitmap, which keeps
            // the texture height at least the bitmap height.
            if (needH > _texH)
            {
                // The view references the old texture, so both are released before CreateTexture
                // assigns the new pair.
                _textSRV?.Dispose(); _textTex?.Dispose();
                _texH = needH;
                CreateTexture(_texH);
            }
        }

        // Clears to black at alpha 140 of 255 (about 55 %), so the text sits on a darkened panel
        // rather than directly on the scene.
        _graphics!.Clear(Color.FromArgb(140, 0, 0, 0));

        int y = Pad;
        for (int i = 0; i < lines.Length; i++)
        {
            // Empty entries draw nothing but still advance y, leaving a blank row.
            if (string.IsNullOrEmpty(lines[i])) { y += LineH; continue; }
            // One brush per line, disposed at the end of each iteration by the using declaration.
            using var brush = new SolidBrush(colors[i]);
            _graphics.DrawString(lines[i], _font!, brush, Pad, y);
            y += LineH;
        }

        // WriteDiscard hands back fresh memory with undefined contents, so the whole bitmap height
        // is copied below on every call.
        var mapped = _ctx.Map(_textTex!, 0, Vortice.Direct3D11.MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // GDI+ 32bpp ARGB is stored as B, G, R, A bytes in memory, which matches
            // B8G8R8A8_UNorm, so the bytes are copied without reordering.
            var bd = _bitmap!.LockBits(new Rectangle(0, 0, _overlayW, _bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The bitmap stride and the texture row pitch can differ (the GPU may pad rows),
                // so each row is addressed with its own pitch.
                int srcS = bd.Stride;
                int dstS = (int)mapped.RowPitch;
                // Copies at most 480 × 4 = 1920 bytes per row, which is one row of overlay pixels.
                int copyW = Math.Min(srcS, _overlayW * 4);
                int copyH = _bitmap.Height;
                // Marshal.Copy has no pointer-to-pointer overload, so each row passes through this
                // managed buffer.
                byte[] row = new byte[copyW];
                for (int rowIndex = 0; rowIndex < copyH; rowIndex++)
                {
                    Marshal.Copy(bd.Scan0 + rowIndex * srcS, row, 0, copyW);
                    Marshal.Copy(row, 0, mapped.DataPointer + rowIndex * dstS, copyW);
                }
            }
            finally { _bitmap.UnlockBits(bd); }
        }
        finally { _ctx.Unmap(_textTex!, 0); }
    }
    /// <summary>
    /// Creates a single-mip, CPU-writable dynamic texture of the overlay width and assigns both
    /// fields; any previous texture and view must be released by the caller first.
    /// </summary>
    void CreateTexture(int height)
    {
        var td = new Texture2DDescription
        {
            Width = (uint)_overlayW, Height = (uint)height,
            MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Write
        };
        _textTex = _device.CreateTexture2D(ref td);
        _textSRV = _device.CreateShaderResourceView(_textTex);
    }
    // Quad (triangle strip) covering the top-left 480×height region
    void UpdateQuad(int height)
    {
        // Clip space spans 2 units across the screen. For example, 480 px on a 1920-px screen
        // gives 0.5, and 430 px on a 1080-px screen gives about 0.796.
        float quadW = (float)_overlayW / _width * 2f;   // fraction of screen width
        float quadH = (float)height / _height * 2f;       // fraction of screen height
        // The quad is anchored at the clip-space top-left corner (−1, 1) and extends right and
        // down.
        float x0 = -1f, x1 = -1f + quadW;
        float y0 = 1f - quadH, y1 = 1f;
        // Strip order is bottom-left, bottom-right, top-left, top-right. v = 0 at the top maps
        // bitmap row 0 to the top of the quad.
        float[] verts = {
            x0, y0, 0, 0, 1,   x1, y0, 0, 1, 1,
            x0, y1, 0, 0, 0,   x1, y1, 0, 1, 0
        };
        // The mapped buffer holds exactly the 20 floats written here.
        var mapped = _ctx.Map(_vBuf!, 0, Vortice.Direct3D11.MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        Marshal.Copy(verts, 0, mapped.DataPointer, verts.Length);
        _ctx.Unmap(_vBuf!, 0);
    }

    // -----------------------------------------------------------------------
    // Render — builds text, rasterizes, composites onto the screen
    // -----------------------------------------------------------------------
    public void Render(
        ID3D11VertexShader vs, ID3D11InputLayout inputLayout,
        ID3D11PixelShader textPS, ID3D11Buffer audioCB, ID3D11Buffer timeCB,
        QuadBufferedVisuals.VisualFrame frame, float dt)
    {
        if (!Visible) return;

        // Throttle text update to ~20Hz (50ms) to avoid slowing pipeline
        _updateTimer -= dt;
        // Also rebuilds when nothing has been built yet, so the first visible frame has text
        // regardless of the timer.
        if (_updateTimer <= 0 || _lines.Length == 0)
        {
            // The timer is reset to 50 ms rather than extended, so leftover negative time is
            // dropped and rebuilds happen at most about 20 times per second.
            _updateTimer = 0.05f;
            BuildText(frame, out _lines, out _colors);
        }
        // Height comes from the cached lines and uses the same formula as RenderTextToBitmap.
        int needH = _lines.Length * LineH + Pad * 2;
        // Redraws and uploads the bitmap on every call, even when the text was not rebuilt.
        RenderTextToBitmap(_lines, _colors);
        UpdateQuad(needH);

        _ctx.OMSetBlendState(_blend!);
        _ctx.VSSetShader(vs);
        _ctx.IASetInputLayout(inputLayout);
        // A stride of 20 bytes matches 5 floats per vertex: position xyz followed by uv.
        _ctx.IASetVertexBuffer(0, _vBuf!, 20);
        _ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
        // Slots 0 and 1 hold the audio and time buffers for both shader stages.
        _ctx.VSSetConstantBuffers(0, new[] { audioCB, timeCB });
        _ctx.PSSetConstantBuffers(0, new[] { audioCB, timeCB });
        _ctx.PSSetShader(textPS);
        _ctx.PSSetShaderResource(0, _textSRV);
        _ctx.PSSetSampler(0, _samp);
        // Four vertices in a triangle strip form the two triangles of the quad.
        _ctx.Draw(4, 0);
        // Unbinds slot 0 so later passes don't find the HUD texture still bound there.
        _ctx.PSSetShaderResource(0, null);
    }

    /// <summary>
    /// Releases only the GDI+ and D3D11 objects created here, not the device, the context, or
    /// anything passed into Render.
    /// </summary>
    public void Dispose()
    {
        _font?.Dispose(); _fontSmall?.Dispose(); _graphics?.Dispose(); _bitmap?.Dispose();
        _textSRV?.Dispose(); _textTex?.Dispose(); _samp?.Dispose(); _blend?.Dispose(); _vBuf?.Dispose();
    }
}
