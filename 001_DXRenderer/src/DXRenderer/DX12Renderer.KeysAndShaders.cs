/*
 * Maps keyboard keys to changes in the shared GenSettings object, builds the graphics root
 * signature and a pipeline state description for a two-attribute vertex layout, and prepares HLSL
 * for runtime compilation. Shader text is read from ShaderDirectory, and its quoted include lines
 * are inlined recursively. InitializeCompiler must set up the DXC objects before CompileShader is
 * used; if that setup fails, CompileShader returns null instead of throwing.
 * CreateGraphicsRootSignature must run before BuildPipelineStateDescription, which copies
 * graphicsRootSignature into the description it returns. ComputeCacheKey gives a short hash of a
 * name and an entry point, and EnsureShaderCacheDirectory gives a folder under the application
 * base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using static Vortice.Direct3D12.D3D12;

using Vortice.Mathematics;

namespace DXRenderer;

public partial class DX12Renderer : IRenderer, IDisposable
{
	/// <summary>
	/// Returns true whenever the key is consumed, even when nothing changes (for example a decay
	/// key with no graph selected). Returns false for unknown keys and before initialization, so
	/// the caller can pass those keys on. Every branch that changes a value logs the new value.
	/// </summary>
	public bool HandleGenerativeKeyDown(System.Windows.Forms.Keys key)
	{
		if (!IsInitialized) return false;
		// Toggle graph (1-6)
		if (key >= System.Windows.Forms.Keys.D1 && key <= System.Windows.Forms.Keys.D6)
		{
			// Keys.D1 through Keys.D6 are consecutive enum values, so subtracting gives an index
			// from 0 to 5; D3 gives 2. This index selects GraphEnabled and GraphNames and is
			// logged one-based.
			int gi = key - System.Windows.Forms.Keys.D1;
			GenSettings.GraphEnabled[gi] = !GenSettings.GraphEnabled[gi];
			DebugLogger.Info(StringTable.StringResource1587() + (gi + 1) + StringTable.StringResource444() + GenerativeSettings.GraphNames[gi] + StringTable.StringResource1121() + (GenSettings.GraphEnabled[gi] ? StringTable.StringResource107() : StringTable.StringResource108()));
			return true;
		}
		// Select graph (NumPad1-6)
		if (key >= System.Windows.Forms.Keys.NumPad1 && key <= System.Windows.Forms.Keys.NumPad6)
		{
			int gi = key - System.Windows.Forms.Keys.NumPad1;
			// Pressing the numpad key of the graph that is already selected clears the selection
			// to -1. With -1, the plus and minus keys change global brightness and the decay keys
			// do nothing.
			GenSettings.SelectedGraph = GenSettings.SelectedGraph == gi ? -1 : gi;
			DebugLogger.Info(StringTable.StringResource1588() + (GenSettings.SelectedGraph >= 0 ? GenerativeSettings.GraphNames[GenSettings.SelectedGraph] : StringTable.StringResource1589()));
			return true;
		}
		switch (key)
		{
			// Decay adjustment (, and .)
			case System.Windows.Forms.Keys.Oemcomma:
				if (GenSettings.SelectedGraph >= 0) {
					// Decay moves in steps of 0.05 and is clamped to the range 0.1 to 2.0. For
					// example, 0.12 becomes 0.1, not 0.07. Repeated float steps may not land
					// exactly on multiples of 0.05.
					GenSettings.GraphDecay[GenSettings.SelectedGraph] = Math.Max(GenSettings.GraphDecay[GenSettings.SelectedGraph] - 0.05f, 0.1f);
					DebugLogger.Info(StringTable.StringResource1590() + GenerativeSettings.GraphNames[GenSettings.SelectedGraph] + StringTable.StringResource1614() + GenSettings.GraphDecay[GenSettings.SelectedGraph].ToString(StringTable.StringResource6()));
				}
				return true;
			case System.Windows.Forms.Keys.OemPeriod:
				if (GenSettings.SelectedGraph >= 0) {
					GenSettings.GraphDecay[GenSettings.SelectedGraph] = Math.Min(GenSettings.GraphDecay[GenSettings.SelectedGraph] + 0.05f, 2.0f);
					DebugLogger.Info(StringTable.StringResource1590() + GenerativeSettings.GraphNames[GenSettings.SelectedGraph] + StringTable.StringResource1614() + GenSettings.GraphDecay[GenSettings.SelectedGraph].ToString(StringTable.StringResource6()));
				}
				return true;
			// Brightness (+ and NumPad+)
			case System.Windows.Forms.Keys.Oemplus: case System.Windows.Forms.Keys.Add:
				// With a graph selected, this raises that graph's weight multiplier up to 3.0.
				// With no graph selected, it raises global brightness up to 2.0.
				if (GenSettings.SelectedGraph >= 0) {
					GenSettings.GraphWeightMul[GenSettings.SelectedGraph] = Math.Min(GenSettings.GraphWeightMul[GenSettings.SelectedGraph] + 0.1f, 3.0f);
					DebugLogger.Info(StringTable.StringResource1590() + GenerativeSettings.GraphNames[GenSettings.SelectedGraph] + StringTable.StringResource1591() + GenSettings.GraphWeightMul[GenSettings.SelectedGraph].ToString(StringTable.StringResource6()));
				} else {
					GenSettings.Brightness = Math.Min(GenSettings.Brightness + 0.1f, 2.0f);
					DebugLogger.Info(StringTable.StringResource1592() + GenSettings.Brightness.ToString(StringTable.StringResource6()));
				}
				return true;
			case System.Windows.Forms.Keys.OemMinus: case System.Windows.Forms.Keys.Subtract:
				// Minus mirrors plus: both the per-graph weight and global brightness stop at 0.
				if (GenSettings.SelectedGraph >= 0) {
					GenSettings.GraphWeightMul[GenSettings.SelectedGraph] = Math.Max(GenSettings.GraphWeightMul[GenSettings.SelectedGraph] - 0.1f, 0.0f);
					DebugLogger.Info(StringTable.StringResource1590() + GenerativeSettings.GraphNames[GenSettings.SelectedGraph] + StringTable.StringResource1591() + GenSettings.GraphWeightMul[GenSettings.SelectedGraph].ToString(StringTable.StringResource6()));
				} else {
					GenSettings.Brightness = Math.Max(GenSettings.Brightness - 0.1f, 0.0f);
					DebugLogger.Info(StringTable.StringResource1592() + GenSettings.Brightness.ToString(StringTable.StringResource6()));
				}
				return true;
			case System.Windows.Forms.Keys.Q:
				// Q lowers and Z raises contrast, in 0.1 steps within the range 0.5 to 2.0.
				GenSettings.Contrast = Math.Max(GenSettings.Contrast - 0.1f, 0.5f);
				DebugLogger.Info(StringTable.StringResource1615() + GenSettings.Contrast.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.Z:
				GenSettings.Contrast = Math.Min(GenSettings.Contrast + 0.1f, 2.0f);
				DebugLogger.Info(StringTable.StringResource1615() + GenSettings.Contrast.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.J:
				// J lowers and K raises saturation within the range 0 to 2.
				GenSettings.Saturation = Math.Max(GenSettings.Saturation - 0.1f, 0.0f);
				DebugLogger.Info(StringTable.StringResource1612() + GenSettings.Saturation.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.K:
				GenSettings.Saturation = Math.Min(GenSettings.Saturation + 0.1f, 2.0f);
				DebugLogger.Info(StringTable.StringResource1612() + GenSettings.Saturation.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.L:
				// L raises and semicolon lowers intensity gain within the range 0 to 3.
				GenSettings.IntensityGain = Math.Min(GenSettings.IntensityGain + 0.1f, 3.0f);
				DebugLogger.Info(StringTable.StringResource1613() + GenSettings.IntensityGain.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.OemSemicolon:
				GenSettings.IntensityGain = Math.Max(GenSettings.IntensityGain - 0.1f, 0.0f);
				DebugLogger.Info(StringTable.StringResource1613() + GenSettings.IntensityGain.ToString(StringTable.StringResource6()));
				return true;
			// Trail length ([ and ])
			case System.Windows.Forms.Keys.OemOpenBrackets:
				// Trail length moves in 0.05 steps and stays within 0 to 1.
				GenSettings.TrailLength = Math.Max(GenSettings.TrailLength - 0.05f, 0.0f);
				DebugLogger.Info(StringTable.StringResource1593() + GenSettings.TrailLength.ToString(StringTable.StringResource6()));
				return true;
			case System.Windows.Forms.Keys.OemCloseBrackets:
				GenSettings.TrailLength = Math.Min(GenSettings.TrailLength + 0.05f, 1.0f);
				DebugLogger.Info(StringTable.StringResource1593() + GenSettings.TrailLength.ToString(StringTable.StringResource6()));
				return true;
			// Toggle: DXR
			case System.Windows.Forms.Keys.R:
				// The DXR flag changes only when DxrSupported is true. Otherwise the key is still
				// consumed and only a message is logged.
				if (DxrSupported) {
					GenSettings.DXREnabled = !GenSettings.DXREnabled;
					DebugLogger.Info(StringTable.StringResource1597() + (GenSettings.DXREnabled ? StringTable.StringResource107() : StringTable.StringResource108()));
				} else {
					DebugLogger.Info(StringTable.StringResource1598());
				}
				return true;
			// Toggle: VRS
			case System.Windows.Forms.Keys.V:
				if (VrsSupported) {
					GenSettings.VRSEnabled = !GenSettings.VRSEnabled;
					// The current VRSRate selects its name from VRSRateNames, and this happens
					// only in the message for the enabling case.
					DebugLogger.Info(StringTable.StringResource1594() + (GenSettings.VRSEnabled ? StringTable.StringResource1595() + GenerativeSettings.VRSRateNames[GenSettings.VRSRate] + StringTable.StringResource12() : StringTable.StringResource108()));
				} else {
					DebugLogger.Info(StringTable.StringResource1596());
				}
				return true;
			// Toggle: debug graph grid
			case System.Windows.Forms.Keys.D:
				GenSettings.DebugGraphGrid = !GenSettings.DebugGraphGrid;
				DebugLogger.Info(StringTable.StringResource1600() + (GenSettings.DebugGraphGrid ? StringTable.StringResource107() : StringTable.StringResource108()));
				return true;
			// Toggle: debug blend weight bars
			case System.Windows.Forms.Keys.W:
				GenSettings.DebugBlendWeights = !GenSettings.DebugBlendWeights;
				DebugLogger.Info(StringTable.StringResource1601() + (GenSettings.DebugBlendWeights ? StringTable.StringResource107() : StringTable.StringResource108()));
				return true;
			// Cycle tonemapper
			case System.Windows.Forms.Keys.T:
				// Cycles through indexes 0 to 3 and wraps, so 3 goes back to 0. The index then
				// selects TonemapperNames.
				GenSettings.Tonemapper = (GenSettings.Tonemapper + 1) % 4;
				DebugLogger.Info(StringTable.StringResource1602() + GenerativeSettings.TonemapperNames[GenSettings.Tonemapper]);
				return true;
			// Exposure (stops)
			case System.Windows.Forms.Keys.E:
				// Exposure steps up by 0.5 and wraps once it reaches 3. For example, 2.5 becomes
				// 3.0, and the next press gives -3.0.
				GenSettings.ExposureStops = GenSettings.ExposureStops >= 3.0f ? -3.0f : GenSettings.ExposureStops + 0.5f;
				DebugLogger.Info(StringTable.StringResource1603() + GenSettings.ExposureStops.ToString(StringTable.StringResource129()) + StringTable.StringResource1571());
				return true;
			// Toggle: Half-res compute
			case System.Windows.Forms.Keys.F:
				GenSettings.HalfResCompute = !GenSettings.HalfResCompute;
				DebugLogger.Info(StringTable.StringResource1604() + (GenSettings.HalfResCompute ? StringTable.StringResource107() : StringTable.StringResource108()));
				return true;
			// Toggle: Async compute
			case System.Windows.Forms.Keys.A:
				GenSettings.AsyncCompute = !GenSettings.AsyncCompute;
				DebugLogger.Info(StringTable.StringResource1605() + (GenSettings.AsyncCompute ? StringTable.StringResource107() : StringTable.StringResource108()));
				return true;
			// Cycle: VRS rate
			case System.Windows.Forms.Keys.C:
				// Rates cycle 0 to 4, but only while VRS is both enabled and supported. Otherwise
				// the key is consumed without effect.
				if (GenSettings.VRSEnabled && VrsSupported) {
					GenSettings.VRSRate = (GenSettings.VRSRate + 1) % 5;
					DebugLogger.Info(StringTable.StringResource1606() + GenerativeSettings.VRSRateNames[GenSettings.VRSRate]);
				}
				return true;
			// Toggle: verbose logging
			case System.Windows.Forms.Keys.G:
				GenSettings.VerboseLogging = !GenSettings.VerboseLogging;
				DebugLogger.Info(StringTable.StringResource1607() + (GenSettings.VerboseLogging ? StringTable.StringResource107() : StringTable.StringResource108()));
				return true;
			// Chromatic aberration
			case System.Windows.Forms.Keys.O:
				// Steps 0.2 at a time up to about 0.8, then returns to 0. The >= test makes the
				// wrap happen once the value reaches the threshold, even with small float drift.
				GenSettings.ChromaticAberration = GenSettings.ChromaticAberration >= 0.8f ? 0.0f : GenSettings.ChromaticAberration + 0.2f;
				DebugLogger.Info(StringTable.StringResource1608() + GenSettings.ChromaticAberration.ToString(StringTable.StringResource6()));
				return true;
			// Vignette
			case System.Windows.Forms.Keys.I:
				// Vignette steps 0.1 at a time until it reaches 0.9, then returns to 0.
				GenSettings.Vignette = GenSettings.Vignette >= 0.9f ? 0.0f : GenSettings.Vignette + 0.1f;
				DebugLogger.Info(StringTable.StringResource1609() + GenSettings.Vignette.ToString(StringTable.StringResource6()));
				return true;
			// Film grain
			case System.Windows.Forms.Keys.U:
				// Film grain and scanlines below use the same 0.2-step cycle as chromatic
				// aberration.
				GenSettings.FilmGrain = GenSettings.FilmGrain >= 0.8f ? 0.0f : GenSettings.FilmGrain + 0.2f;
				DebugLogger.Info(StringTable.StringResource1610() + GenSettings.FilmGrain.ToString(StringTable.StringResource6()));
				return true;
			// Scanlines
			case System.Windows.Forms.Keys.Y:
				GenSettings.Scanlines = GenSettings.Scanlines >= 0.8f ? 0.0f : GenSettings.Scanlines + 0.2f;
				DebugLogger.Info(StringTable.StringResource1611() + GenSettings.Scanlines.ToString(StringTable.StringResource6()));
				return true;
			// Reset all settings to defaults
			case System.Windows.Forms.Keys.X:
				// Every value changed by the keys above lives on GenSettings, so a single Reset
				// call there covers them all.
				GenSettings.Reset();
				DebugLogger.Info(StringTable.StringResource1599());
				return true;
			// Any other key is reported as not handled.
			default:
				return false;
		}
	}

	/// <summary>
	/// Returns null both when no directory is configured and when the file is missing, so callers
	/// cannot tell the two apart. Read errors on an existing file propagate.
	/// </summary>
	private string LoadShaderSource(string filename) {
		string dir = ShaderDirectory;
		if (string.IsNullOrEmpty(dir)) return null;
		string path = Path.Combine(dir, filename);
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}

	private void CreateGraphicsRootSignature()
	{
		// Root parameter indexes are what SetGraphicsRoot* calls bind against, so reordering this
		// array shifts every binding. Slots 0 to 3 are CBVs b0 to b3 for all stages. Slot 4 is a
		// table of 14 SRVs at t0 to t13. Slot 5 is 4 UAVs at u0 to u3. Slots 6 to 9 are CBVs b4 to
		// b7. Slot 10 is one SRV at t14. Slots 4 to 10 are visible to the pixel stage only.
		RootParameter1[] rp = new RootParameter1[11] {
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(0, 0, RootDescriptorFlags.None), ShaderVisibility.All),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(1, 0, RootDescriptorFlags.None), ShaderVisibility.All),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(2, 0, RootDescriptorFlags.None), ShaderVisibility.All),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(3, 0, RootDescriptorFlags.None), ShaderVisibility.All),
			new RootParameter1(
				new RootDescriptorTable1(new[] {
					new DescriptorRange1(DescriptorRangeType.ShaderResourceView, 14, 0, 0, uint.MaxValue, DescriptorRangeFlags.DataVolatile) }),
				ShaderVisibility.Pixel),
			new RootParameter1(
				new RootDescriptorTable1(new[] {
					new DescriptorRange1(DescriptorRangeType.UnorderedAccessView, 4, 0, 0, uint.MaxValue, DescriptorRangeFlags.None) }),
				ShaderVisibility.Pixel),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(4, 0, RootDescriptorFlags.None), ShaderVisibility.Pixel),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(5, 0, RootDescriptorFlags.None), ShaderVisibility.Pixel),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(6, 0, RootDescriptorFlags.None), ShaderVisibility.Pixel),
			new RootParameter1(RootParameterType.ConstantBufferView,
				new RootDescriptor1(7, 0, RootDescriptorFlags.None), ShaderVisibility.Pixel),
			new RootParameter1(
				new RootDescriptorTable1(new[] {
					new DescriptorRange1(DescriptorRangeType.ShaderResourceView, 1, 14, 0, uint.MaxValue, DescriptorRangeFlags.DataVolatile) }),
				ShaderVisibility.Pixel),
		};
		// Static sampler s0 clamps and s1 wraps. Both use linear min/mag filtering with point mip
		// selection, both are pixel-only, and both cover the full LOD range.
		StaticSamplerDescription[] samplers = new StaticSamplerDescription[2] {
			new StaticSamplerDescription(0, Filter.MinMagLinearMipPoint, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0.0f, 16, ComparisonFunction.LessEqual, StaticBorderColor.OpaqueWhite, 0.0f, float.MaxValue, ShaderVisibility.Pixel, 0),
			new StaticSamplerDescription(1, Filter.MinMagLinearMipPoint, TextureAddressMode.Wrap, TextureAddressMode.Wrap, TextureAddressMode.Wrap, 0.0f, 16, ComparisonFunction.LessEqual, StaticBorderColor.OpaqueWhite, 0.0f, float.MaxValue, ShaderVisibility.Pixel, 0),
		};
		// AllowInputAssemblerInputLayout is needed because pipelines built on this signature
		// declare a vertex input layout.
		RootSignatureDescription1 root = new RootSignatureDescription1(
			RootSignatureFlags.AllowInputAssemblerInputLayout,
			rp, samplers);
		graphicsRootSignature = device.CreateRootSignature(root);
	}

	private GraphicsPipelineStateDescription BuildPipelineStateDescription(ReadOnlySpan<byte> vsBytecode, ReadOnlySpan<byte> psBytecode, Format rtFormat)
	{
		// The bytecode spans are copied into arrays. The layout reads one vertex buffer slot:
		// three floats at offset 0, then two floats at offset 12 (3 × 4 bytes), for 20 bytes per
		// vertex. Depth and stencil are off, culling is off, blending is opaque, and output goes
		// to a single render target without multisampling.
		return new GraphicsPipelineStateDescription
		{
			RootSignature = graphicsRootSignature,
			VertexShader = vsBytecode.ToArray(),
			PixelShader = psBytecode.ToArray(),
			InputLayout = new InputLayoutDescription(
				new[] {
					new InputElementDescription(StringTable.StringResource372(), 0, Format.R32G32B32_Float, 0, 0),
					new InputElementDescription(StringTable.StringResource373(), 0, Format.R32G32_Float, 12, 0),
				}),
			SampleMask = uint.MaxValue,
			PrimitiveTopologyType = PrimitiveTopologyType.Triangle,
			RasterizerState = RasterizerDescription.CullNone,
			BlendState = BlendDescription.Opaque,
			DepthStencilState = new DepthStencilDescription
			{
				DepthEnable = false,
				DepthWriteMask = Vortice.Direct3D12.DepthWriteMask.All,
				StencilEnable = false,
			},
			RenderTargetFormats = new[] { rtFormat },
			SampleDescription = new SampleDescription(1, 0),
			NodeMask = 0,
			CachedPSO = default,
			Flags = PipelineStateFlags.None,
		};
	}

	// ---- Shader include preprocessor ----

	private static string ResolveShaderIncludes(string source, HashSet<string> processed = null)
	{
		// The same set is passed down every recursion. Each include path is therefore inlined at
		// most once across the whole tree, which also stops include cycles.
		if (processed == null) processed = new HashSet<string>();
		// Splits the source into lines on the separators from the table. Blank segments are kept
		// so the output keeps its line structure.
		var lines = source.Split(new[]{StringTable.StringResource1616(), StringTable.StringResource1617(), StringTable.StringResource323()}, StringSplitOptions.None);
		var sb = new System.Text.StringBuilder();
		foreach (var line in lines)
		{
			var trimmed = line.TrimStart();
			// Only lines that begin with the directive prefix, after leading whitespace, are
			// considered. The name is the text between the first and last double quote.
			if (trimmed.StartsWith(StringTable.StringResource1372()))
			{
				var q1 = trimmed.IndexOf('"');
				var q2 = trimmed.LastIndexOf('"');
				// When the quotes are missing or ShaderDirectory is null, the original line is
				// kept and left for the compiler.
				if (q1 >= 0 && q2 > q1 && ShaderDirectory != null)
				{
					var incName = trimmed.Substring(q1+1, q2-q1-1);
					var incPath = Path.Combine(ShaderDirectory, incName);
					if (!File.Exists(incPath))
					{
						// If the file is not directly in ShaderDirectory, one subfolder of it is
						// tried next.
						incPath = Path.Combine(ShaderDirectory, StringTable.StringResource1373(), incName);
					}
					if (File.Exists(incPath))
					{
						// A repeated include of the same resolved path is dropped entirely, not
						// re-emitted.
						if (processed.Contains(incPath)) continue;
						processed.Add(incPath);
						var incContent = File.ReadAllText(incPath);
						// Recursively preprocess the included source
						sb.AppendLine(ResolveShaderIncludes(incContent, processed));
						continue;
					}
				}
			}
			// AppendLine rewrites every line ending as Environment.NewLine. A file that cannot be
			// found also falls through to here unchanged.
			sb.AppendLine(line);
		}
		return sb.ToString();
	}

	// ---- Runtime HLSL → DXIL compilation ----

	private static void InitializeCompiler()
	{
		// The flag is set before the try block, so a failed setup is never retried in this
		// process.
		if (CompilerInitAttempted) return;
		CompilerInitAttempted = true;
		try
		{
			DxcUtils = Vortice.Dxc.Dxc.CreateDxcUtils();
			IncludeHandler = DxcUtils.CreateDefaultIncludeHandler();
			DxcCompiler = Vortice.Dxc.Dxc.CreateDxcCompiler<Vortice.Dxc.IDxcCompiler3>();
			DebugLogger.Info(StringTable.StringResource1618());
		}
		catch (Exception ex)
		{
			DebugLogger.Warn(StringTable.StringResource1619() + ex.Message);
			// Clearing DxcCompiler makes CompileShader return null from then on. DxcUtils or
			// IncludeHandler may still hold values created before the failure.
			DxcCompiler = null;
		}
	}

	private static byte[] CompileShader(string source, string entryPoint, string profile, string shaderName)
	{
		// Returns null when the compiler is unavailable or DXC returns no result or no object.
		// Throws, with the compiler's error text, when compilation reports failure.
		if (DxcCompiler == null || DxcUtils == null) return null;

		// The arguments pair a flag with the entry point and a flag with the profile, followed by
		// seven fixed options from the table.
		string[] args = new[]{
			StringTable.StringResource1620(), entryPoint,
			StringTable.StringResource1621(), profile,
			StringTable.StringResource1622(), StringTable.StringResource1623(), StringTable.StringResource1624(), StringTable.StringResource1625(), StringTable.StringResource1626(), StringTable.StringResource1627(), StringTable.StringResource1628()
		};

		// The default include handler lets DXC resolve any include lines that
		// ResolveShaderIncludes left in place.
		var result = DxcCompiler.Compile(source, args, IncludeHandler);
		if (result == null)
			return null;

		Result status = default;
		result.GetStatus(out status);
		if (!status.Success)
		{
			var errBuf = result.GetErrorBuffer();
			string err = StringTable.StringResource94();
			// The error buffer is decoded as UTF-8, replacing the fallback text when present. The
			// result is disposed before throwing.
			if (errBuf != null) { err = System.Text.Encoding.UTF8.GetString(errBuf.AsBytes()); errBuf.Dispose(); }
			result.Dispose();
			throw new Exception(StringTable.StringResource1629() + shaderName + StringTable.StringResource46() + err);
		}

		var blob = result.GetResult();
		if (blob == null) { result.Dispose(); return null; }

		// The bytes are taken from the blob before the blob is disposed.
		var bytes = blob.AsBytes();
		// Check for warnings in error buffer (successful compile can still have warnings)
		var warnBuf = result.GetErrorBuffer();
		if (warnBuf != null)
		{
			string warn = System.Text.Encoding.UTF8.GetString(warnBuf.AsBytes());
			if (!string.IsNullOrWhiteSpace(warn))
				DebugLogger.Info(StringTable.StringResource1630() + shaderName + StringTable.StringResource46() + warn[..Math.Min(warn.Length, 500)]);
			warnBuf.Dispose();
		}
		// Log success with magic + size
		if (bytes.Length >= 8)
		{
			// Logs the first four bytes as ASCII together with the total size. This is skipped for
			// outputs shorter than 8 bytes.
			string magic = System.Text.Encoding.ASCII.GetString(bytes, 0, 4);
			DebugLogger.Info(StringTable.StringResource1631() + shaderName + StringTable.StringResource551() + magic + StringTable.StringResource1632() + bytes.Length + StringTable.StringResource540());
		}
		blob.Dispose();
		result.Dispose();
		return bytes;
	}

	private static string EnsureShaderCacheDirectory()
	{
		// Directory.CreateDirectory does nothing if the folder already exists. It throws if the
		// base directory cannot be written.
		var exe = AppContext.BaseDirectory;
		var dir = Path.Combine(exe, StringTable.StringResource1633());
		Directory.CreateDirectory(dir);
		return dir;
	}

	private static string ComputeCacheKey(string srcFile, string entryPoint)
	{
		// SHA-256 runs over the UTF-8 bytes of the source name, a separator, and the entry point.
		// The key depends only on these strings, not on the shader text.
		using var sha = System.Security.Cryptography.SHA256.Create();
		byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(srcFile + StringTable.StringResource1376() + entryPoint));
		// The first 16 uppercase hex characters keep 8 of the 32 hash bytes, or 64 bits.
		return Convert.ToHexString(hash)[..16];
	}
}
