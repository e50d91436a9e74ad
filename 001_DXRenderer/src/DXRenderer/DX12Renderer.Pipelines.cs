/*
 * Builds the renderer's Direct3D 12 pipeline states and switches between them at run time. Pixel
 * shader bytecode comes from an embedded resource when one exists; otherwise HLSL source is read
 * from a searched shader directory, its includes are resolved, and CompileShader compiles it,
 * trying DXC with an on-disk bytecode cache before falling back to FXC. InitializeModes fills
 * Pipelines and ModeNames for the registered modes, then builds the scene, overlay and post
 * states, while the other Create methods each build one state around the caller's vertex shader.
 * BuildStateStream assembles a pipeline from a hand-written subobject stream over pinned buffers.
 * NextMode, PrevMode, SetMode and SetModeIndex move CurrentIndex within ModeNames and set
 * IsModeDirty.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using App.Text;
using Vortice.D3DCompiler;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace DXRenderer
{
    /// <summary>
    /// DirectX 12 renderer - implements IRenderer interface
    /// </summary>
    public partial class DX12Renderer : IRenderer, IDisposable
    {
        // Pipeline state cache - stores compiled bytecode to avoid recompiling
        private static byte[]? LoadCachedShader(string shaderName, string targetProfile, string cacheKey)
        {
            // Returns the cached bytecode for this shader, profile and key, or null; null tells
            // CompileShader to compile.
            try
            {
                string cacheDir = EnsureShaderCacheDirectory();
                // The file name joins the shader name without its extension, the profile and the
                // key, each separated by the same string-table value. For example,
                // "shaders/mode.hlsl" contributes only "mode". SaveCachedShader builds the path
                // the same way, so both must change together or every lookup misses.
                string cachePath = Path.Combine(cacheDir,
                    $"{Path.GetFileNameWithoutExtension(shaderName)}{StringTable.StringResource542()}{targetProfile}{StringTable.StringResource542()}{cacheKey}{StringTable.StringResource1381()}");
                if (File.Exists(cachePath))
                    return File.ReadAllBytes(cachePath);
            }
            catch { } // Cache errors are non-fatal
            return null;
        }

        /// <summary>
        /// Writes DXC output under the same path LoadCachedShader reads. A failed write is ignored,
        /// and the next run compiles again.
        /// </summary>
        private static void SaveCachedShader(string shaderName, string targetProfile, string cacheKey, byte[] bytecode)
        {
            try
            {
                string cacheDir = EnsureShaderCacheDirectory();
                string cachePath = Path.Combine(cacheDir,
                    $"{Path.GetFileNameWithoutExtension(shaderName)}{StringTable.StringResource542()}{targetProfile}{StringTable.StringResource542()}{cacheKey}{StringTable.StringResource1381()}");
                File.WriteAllBytes(cachePath, bytecode);
            }
            catch { } // Cache errors are non-fatal
        }

        /// <summary>
        /// Compiles HLSL to bytecode. DXC is used when InitializeCompiler leaves DxcCompiler set,
        /// and the FXC path in Vortice.D3DCompiler is the fallback. The DXC profile names the cache
        /// file, and the FXC profile applies only to the fallback.
        /// </summary>
        private static byte[] CompileShader(string source, string entryPoint, string sourceName, string dxcProfile, string fxcProfile)
        {
            InitializeCompiler();
            if (DxcCompiler != null) {
                // ComputeCacheKey receives both the source text and the DXC profile, so the cache
                // entry is tied to exactly these inputs.
                string cacheKey = ComputeCacheKey(source, dxcProfile);
                byte[]? cached = LoadCachedShader(sourceName, dxcProfile, cacheKey);
                // A cache hit returns at once without running any compiler. The log line records
                // the cached byte count.
                if (cached != null) {
                    DebugLogger.Info($"{StringTable.StringResource1634()}{sourceName}{StringTable.StringResource444()}{cached.Length}{StringTable.StringResource540()}");
                    return cached;
                }
                try {
                    // A null result or an exception from the DXC call drops through to FXC. The
                    // exception is logged as a warning, not rethrown.
                    byte[]? c = CompileShader(source, entryPoint, dxcProfile, sourceName);
                    // Only DXC output is saved to the cache. FXC output is recompiled on every
                    // call.
                    if (c != null) { SaveCachedShader(sourceName, dxcProfile, cacheKey, c); return c; }
                } catch (Exception ex) { DebugLogger.Warn(StringTable.StringResource1635() + sourceName + StringTable.StringResource46() + ex.Message); }
            }
            // FXC compilation errors are not caught here and propagate to the caller's try block.
            // The compiled blob is copied into a new managed array.
            return Compiler.Compile(source, entryPoint, sourceName, fxcProfile, ShaderFlags.None, EffectFlags.None).ToArray();
        }

        /// <summary>
        /// Loads every registered mode's pixel shader, pairs it with vsBytecode, and creates one
        /// graphics pipeline per mode. It finishes by creating the fixed pipelines. A mode that
        /// fails is logged and left out of ModeNames, so mode switching never selects it.
        /// </summary>
        private void InitializeModes(ReadOnlySpan<byte> vsBytecode)
        {
            // Candidate shader directories are built relative to the executable's base directory
            // and checked in the listed order.
            string[] paths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource1371())
            };

            // This default is kept when none of the candidates exists.
            string shaderDir = StringTable.StringResource94();

            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                {
                    // The first existing candidate wins. Reordering the array changes which copy
                    // of the shaders is used.
                    shaderDir = path;
                    break;
                }
            }

            // ShaderDirectory is only assigned when a non-empty directory was chosen. Otherwise it
            // keeps its earlier value and only a message is logged.
            if (!string.IsNullOrEmpty(shaderDir))
            {
                DebugLogger.Info(StringTable.StringResource1636() + shaderDir);
                ShaderDirectory = shaderDir;
            }
            else
            {
                DebugLogger.Info(StringTable.StringResource1637());
            }

            // Load all modes from ModeRegistry (built-in + custom)
            foreach (string modeName in ModeRegistry.All.Concat(ModeRegistry.Custom).ToArray())
            {
                // This one mode is added to ModeNames without a pipeline state, so Pipelines has
                // no entry for it. Code that looks up the current mode's state must allow for
                // that.
                if (modeName == StringTable.StringResource999())
                {
                    ModeNames.Add(modeName);
                    DebugLogger.Info(StringTable.StringResource1638() + modeName + StringTable.StringResource1639());
                    continue;
                }

                try
                {
                    // An embedded resource named by the prefix plus the mode name takes priority
                    // over any file on disk. When it is present, no source is read and nothing is
                    // compiled.
                    byte[]? psBytecode = LoadManifestResource(StringTable.StringResource536() + modeName);
                    GraphicsPipelineStateDescription desc;
                    ID3D12PipelineState state;
                    string source;

                    if (psBytecode == null)
                    {
                        // The source file name is the same prefix plus the mode name, with a fixed
                        // extension, inside the directory chosen above.
                        string shaderFile = Path.Combine(shaderDir, StringTable.StringResource536() + modeName + StringTable.StringResource537());

                        if (!File.Exists(shaderFile))
                        {
                            // When the directory has no file for the mode, ModeBuilder may supply
                            // a generated file instead.
                            string genPath = ModeBuilder.GeneratedFileFor(modeName);

                            // With no generated file either, the mode is skipped silently. It is
                            // not logged and not added to ModeNames.
                            if (genPath != null)
                            {
                                shaderFile = genPath;
                            }
                            else { continue; }
                        }

                        source = File.ReadAllText(shaderFile);

                        // Include directives are expanded into the source before compiling,
                        // because CompileShader receives only a single source string.
                        source = ResolveShaderIncludes(source, null);
                        DebugLogger.Info($"{StringTable.StringResource1640()}{modeName}{StringTable.StringResource444()}{source.Length}{StringTable.StringResource1641()}");

                        // The entry point and both compiler profiles are fixed string-table
                        // values. The display name passed here becomes the cache file's base name
                        // inside CompileShader.
                        psBytecode = CompileShader(source, StringTable.StringResource366(), StringTable.StringResource536() + modeName + StringTable.StringResource537(), StringTable.StringResource1499(), StringTable.StringResource368());
                    }

                    DebugLogger.Info($"{StringTable.StringResource1642()}{modeName}{StringTable.StringResource46()}{psBytecode.Length}{StringTable.StringResource1643()}");

                    // All mode pipelines target a 16-bit-per-channel float render target. They
                    // must be drawn into a target of that format.
                    desc = BuildPipelineStateDescription(vsBytecode, psBytecode, Format.R16G16B16A16_Float);
                    state = device.CreateGraphicsPipelineState(desc);

                    // The state is stored before the name is added, and both happen only after
                    // creation succeeds. A throw anywhere above therefore leaves no partial entry.
                    // Assigning by key replaces any earlier state stored under the same name.
                    Pipelines[modeName] = state;
                    ModeNames.Add(modeName);
                    // A display title is recorded only when ModeBuilder has one. SetMode uses
                    // these titles as a second way to look up a mode.
                    if (ModeBuilder.Titles.TryGetValue(modeName, out var t)) ModeTitles[modeName] = t;
                    DebugLogger.Info(StringTable.StringResource1638() + modeName);
                }
                catch (Exception ex)
                {
                    // A failure in one mode does not stop the loop. The error is logged, and the
                    // message and stack trace are appended to a file in the log directory.
                    DebugLogger.Error(StringTable.StringResource1644() + modeName + StringTable.StringResource46() + ex.Message);
                    string errorFile = Path.Combine(DebugLogger.LogDirectory, StringTable.StringResource994());
                    File.AppendAllText(errorFile, $"{StringTable.StringResource56()}{modeName}{StringTable.StringResource58()}{ex.Message}{StringTable.StringResource323()}{ex.StackTrace}{StringTable.StringResource323()}");
                }
            }

            // The count logged includes the pipeline-less mode and excludes every skipped or
            // failed one.
            DebugLogger.Info($"{StringTable.StringResource1645()}{ModeNames.Count}");
            LogShaderDirectory(shaderDir);
            // The fixed pipelines are built after the mode loop and use the directory chosen above
            // for their fallback source files.
            CreateFixedPipelines(shaderDir, shaderBytecode);
        }

        private void LogShaderDirectory(string shaderDir)
        {
            DebugLogger.Info(StringTable.StringResource1646());
        }

        /// <summary>Create pipeline state from a custom subobject stream.</summary>
        private ID3D12PipelineState BuildStateStream(byte[] geometryBytes, byte[] indexBytes, byte[] constantBytes)
        {
            // The builder carries the renderer and the three byte buffers, and its record writers
            // read them while the stream is written.
            var builder = new PipelineStreamBuilder();
            builder.Renderer = this;
            builder.GeometryBytes = geometryBytes;
            builder.IndexBytes = indexBytes;
            builder.ConstantBytes = constantBytes;
            // Each buffer is pinned so its address stays fixed while records in the stream point
            // at it. The pins are held until the device call completes and are released in the
            // outer finally, even when creation throws.
            builder.GeometryHandle = GCHandle.Alloc(builder.GeometryBytes, GCHandleType.Pinned);
            builder.IndexHandle = GCHandle.Alloc(builder.IndexBytes, GCHandleType.Pinned);
            builder.ConstantHandle = GCHandle.Alloc(builder.ConstantBytes, GCHandleType.Pinned);
            try
            {
                // 512 is only the stream's starting capacity, and it grows as records are written.
                using (builder.Stream = new MemoryStream(512))
                using (builder.Writer = new BinaryWriter(builder.Stream))
                {
                    // Each record pairs a subobject type tag with a writer method. The records are
                    // written back to back in this order, so the stream layout follows the call
                    // order exactly. The pointer-body flag is set only for the four records that
                    // refer to the root signature or to the pinned buffers.
                    builder.WriteRecord(0u, 8, builder.WriteRootSignature, pointerBody: true);
                    builder.WriteRecord(20u, 16, builder.WriteGeometryRef, pointerBody: true);
                    builder.WriteRecord(21u, 16, builder.WriteIndexRef, pointerBody: true);
                    builder.WriteRecord(2u, 16, builder.WriteConstantRef, pointerBody: true);
                    builder.WriteRecord(7u, 0, builder.WriteBlendState);
                    builder.WriteRecord(8u, 4, builder.WriteSampleMask);
                    builder.WriteRecord(9u, 0, builder.WriteRasterizerState);
                    builder.WriteRecord(10u, 0, builder.WriteDepthStencilState);
                    builder.WriteRecord(13u, 4, builder.WriteTopology);
                    builder.WriteRecord(14u, 0, builder.WriteRenderTargetFormats);
                    builder.WriteRecord(16u, 8, builder.WriteSampleDescription);

                    // ToArray copies every byte written so far, and its length becomes the stream
                    // size given to the device.
                    byte[] data = builder.Stream.ToArray();
                    // The stream is copied into unmanaged memory because the description carries a
                    // raw pointer, not a managed array. The block is freed as soon as the device
                    // call returns or throws.
                    IntPtr psoPtr = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, psoPtr, data.Length);
                    var streamDesc = new PipelineStateStreamDescription
                    {
                        SizeInBytes = (nuint)data.Length,
                        SubObjectStream = psoPtr
                    };
                    try
                    {
                        // The finally block frees the unmanaged copy after the device call
                        // returns, whether it succeeded or threw.
                        return device.CreatePipelineState<PipelineStateStreamDescription>(streamDesc);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(psoPtr);
                    }
                }
            }
            catch (Exception ex) { DebugLogger.Error(StringTable.StringResource1647() + ex.Message); throw; }
            finally { builder.GeometryHandle.Free(); builder.IndexHandle.Free(); builder.ConstantHandle.Free(); }
        }

        /// <summary>
        /// Builds the scene, overlay and post pipelines, in that order, from the shared vertex
        /// shader and the 16-bit float target format. Each pixel shader comes from an embedded
        /// resource if present, otherwise from a file in shaderDir. All three share one try block,
        /// so the first failure skips the remaining pipelines, leaves any already created in place,
        /// and sets IsReady to false.
        /// </summary>
        private void CreateFixedPipelines(string shaderDir, byte[] vsBytecode)
        {
            try
            {
                byte[]? sceneBytecode = LoadManifestResource(StringTable.StringResource1648());
                if (sceneBytecode == null)
                {
                    // A missing source file makes ReadAllText throw. That exception is handled by
                    // the catch below and marks the renderer not ready.
                    sceneBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(Path.Combine(shaderDir, StringTable.StringResource1649())), null),
                        StringTable.StringResource366(), StringTable.StringResource1649(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                ScenePipelineState = device.CreateGraphicsPipelineState(BuildPipelineStateDescription(vsBytecode, sceneBytecode, Format.R16G16B16A16_Float));
                DebugLogger.Info(StringTable.StringResource1650());

                byte[]? overlayBytecode = LoadManifestResource(StringTable.StringResource1651());
                if (overlayBytecode == null)
                {
                    overlayBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(Path.Combine(shaderDir, StringTable.StringResource1652())), null),
                        StringTable.StringResource366(), StringTable.StringResource1652(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                OverlayPipelineState = device.CreateGraphicsPipelineState(BuildPipelineStateDescription(vsBytecode, overlayBytecode, Format.R16G16B16A16_Float));
                DebugLogger.Info(StringTable.StringResource1653());

                byte[]? postBytecode = LoadManifestResource(StringTable.StringResource1654());
                if (postBytecode == null)
                {
                    postBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(Path.Combine(shaderDir, StringTable.StringResource1655())), null),
                        StringTable.StringResource366(), StringTable.StringResource1655(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                PostPipelineState = device.CreateGraphicsPipelineState(BuildPipelineStateDescription(vsBytecode, postBytecode, Format.R16G16B16A16_Float));
                DebugLogger.Info(StringTable.StringResource1656());
            }
            catch (Exception ex)
            {
                DebugLogger.Error(StringTable.StringResource1657() + ex.Message);
                IsReady = false;
            }
        }

        private void NoOp()
        {
        }

        /// <summary>
        /// Builds WidePipelineState around the caller's vertex shader for an 8-bit
        /// unsigned-normalized target. Failures are only logged, and the field is not assigned.
        /// </summary>
        private void CreateWidePipeline(ReadOnlySpan<byte> vsBytecode)
        {
            // These candidates differ from InitializeModes: the base directory is checked second,
            // and the last entry is a plain string-table path rather than one relative to the base
            // directory.
            string[] searchPaths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                StringTable.StringResource1658()
            };
            string shaderRoot = StringTable.StringResource94();
            foreach (string path in searchPaths) { if (Directory.Exists(path)) { shaderRoot = path; break; } }
            string psFile = Path.Combine(shaderRoot, StringTable.StringResource1659());
            // The source-file check runs before the embedded-resource lookup, so when the file is
            // absent the method returns with a warning even if an embedded copy exists.
            if (!File.Exists(psFile)) { DebugLogger.Warn(StringTable.StringResource1660()); return; }

            try
            {
                byte[]? psBytecode = LoadManifestResource(StringTable.StringResource1661());
                if (psBytecode == null)
                {
                    psBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(psFile), null),
                        StringTable.StringResource366(), StringTable.StringResource1659(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                // This target format differs from the mode pipelines, so this state must be bound
                // with an 8-bit render target.
                GraphicsPipelineStateDescription desc = BuildPipelineStateDescription(vsBytecode, psBytecode, Format.R8G8B8A8_UNorm);
                WidePipelineState = device.CreateGraphicsPipelineState(desc);
                DebugLogger.Info(StringTable.StringResource1662());
            }
            catch (Exception ex) { DebugLogger.Error(StringTable.StringResource1663() + ex.Message); }
        }

        /// <summary>
        /// Same search, file check and embedded-then-compile steps as the wide pipeline. This one
        /// targets the 16-bit float format and assigns NarrowPipelineState.
        /// </summary>
        private void CreateNarrowPipeline(ReadOnlySpan<byte> vsBytecode)
        {
            string[] searchPaths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                StringTable.StringResource1658()
            };
            string shaderRoot = StringTable.StringResource94();
            foreach (string path in searchPaths) { if (Directory.Exists(path)) { shaderRoot = path; break; } }
            string psFile = Path.Combine(shaderRoot, StringTable.StringResource1664());
            if (!File.Exists(psFile)) { DebugLogger.Warn(StringTable.StringResource1665()); return; }

            try
            {
                byte[]? psBytecode = LoadManifestResource(StringTable.StringResource1666());
                if (psBytecode == null)
                {
                    psBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(psFile), null),
                        StringTable.StringResource366(), StringTable.StringResource1664(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                GraphicsPipelineStateDescription desc = BuildPipelineStateDescription(vsBytecode, psBytecode, Format.R16G16B16A16_Float);
                NarrowPipelineState = device.CreateGraphicsPipelineState(desc);
                DebugLogger.Info(StringTable.StringResource1667());
            }
            catch (Exception ex) { DebugLogger.Error(StringTable.StringResource1668() + ex.Message); }
        }

        /// <summary>
        /// Same steps again for TexturedPipelineState, also targeting the 16-bit float format.
        /// </summary>
        private void CreateTexturedPipeline(ReadOnlySpan<byte> vsBytecode)
        {
            string[] searchPaths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                StringTable.StringResource1658()
            };
            string shaderRoot = StringTable.StringResource94();
            foreach (string path in searchPaths) { if (Directory.Exists(path)) { shaderRoot = path; break; } }
            string psFile = Path.Combine(shaderRoot, StringTable.StringResource1669());
            if (!File.Exists(psFile)) { DebugLogger.Warn(StringTable.StringResource1670()); return; }

            try
            {
                byte[]? psBytecode = LoadManifestResource(StringTable.StringResource1671());
                if (psBytecode == null)
                {
                    psBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(psFile), null),
                        StringTable.StringResource366(), StringTable.StringResource1669(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                GraphicsPipelineStateDescription desc = BuildPipelineStateDescription(vsBytecode, psBytecode, Format.R16G16B16A16_Float);
                TexturedPipelineState = device.CreateGraphicsPipelineState(desc);
                DebugLogger.Info(StringTable.StringResource1672());
            }
            catch (Exception ex) { DebugLogger.Error(StringTable.StringResource1673() + ex.Message); }
        }

        /// <summary>
        /// Same steps for DepthPipelineState, but with the 8-bit unsigned-normalized target format
        /// like the wide pipeline.
        /// </summary>
        private void CreateDepthPipeline(ReadOnlySpan<byte> vsBytecode)
        {
            string[] searchPaths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                StringTable.StringResource1658()
            };
            string shaderRoot = StringTable.StringResource94();
            foreach (string path in searchPaths) { if (Directory.Exists(path)) { shaderRoot = path; break; } }
            string psFile = Path.Combine(shaderRoot, StringTable.StringResource1674());
            if (!File.Exists(psFile)) { DebugLogger.Warn(StringTable.StringResource1675()); return; }

            try
            {
                byte[]? psBytecode = LoadManifestResource(StringTable.StringResource1676());
                if (psBytecode == null)
                {
                    psBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(psFile), null),
                        StringTable.StringResource366(), StringTable.StringResource1674(), StringTable.StringResource1499(), StringTable.StringResource368());
                }
                GraphicsPipelineStateDescription desc = BuildPipelineStateDescription(vsBytecode, psBytecode, Format.R8G8B8A8_UNorm);
                DepthPipelineState = device.CreateGraphicsPipelineState(desc);
                DebugLogger.Info(StringTable.StringResource1677());
            }
            catch (Exception ex) { DebugLogger.Error(StringTable.StringResource1678() + ex.Message); }
        }

        /// <summary>
        /// Builds BlendPipelineState from its own description instead of
        /// BuildPipelineStateDescription. It uses graphicsRootSignature, a two-element vertex
        /// layout and alpha blending over an 8-bit target.
        /// </summary>
        private void CreateBlendPipeline(ReadOnlySpan<byte> vsBytecode)
        {
            string[] searchPaths = {
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource213(), StringTable.StringResource1371()),
                Path.Combine(AppContext.BaseDirectory, StringTable.StringResource1371()),
                StringTable.StringResource1658()
            };
            string shaderRoot = StringTable.StringResource94();
            foreach (string path in searchPaths) { if (Directory.Exists(path)) { shaderRoot = path; break; } }
            string psFile = Path.Combine(shaderRoot, StringTable.StringResource1679());
            if (!File.Exists(psFile)) { DebugLogger.Warn(StringTable.StringResource1680()); return; }

            try
            {
                byte[]? psBytecode = LoadManifestResource(StringTable.StringResource1681());
                if (psBytecode == null)
                {
                    psBytecode = CompileShader(ResolveShaderIncludes(File.ReadAllText(psFile), null),
                        StringTable.StringResource366(), StringTable.StringResource1679(), StringTable.StringResource1499(), StringTable.StringResource368());
                }

                // Blend operations
                BlendDescription blendDesc = new BlendDescription();
                blendDesc.AlphaToCoverageEnable = false;
                // With independent blending off, every bound render target uses the
                // RenderTarget[0] settings, so only that entry is filled.
                blendDesc.IndependentBlendEnable = false;
                // Source One over InverseSourceAlpha expects colors already multiplied by their
                // alpha. For example, a source value of 0.5 with alpha 0.5 over a destination of
                // 1.0 gives 0.5 + 1.0 × (1 − 0.5) = 1.0. Alpha is combined the same way.
                blendDesc.RenderTarget[0] =
                    new RenderTargetBlendDescription
                    {
                        BlendEnable = true,
                        SourceBlend = Blend.One,
                        DestinationBlend = Blend.InverseSourceAlpha,
                        BlendOperation = BlendOperation.Add,
                        SourceBlendAlpha = Blend.One,
                        DestinationBlendAlpha = Blend.InverseSourceAlpha,
                        BlendOperationAlpha = BlendOperation.Add,
                        RenderTargetWriteMask = ColorWriteEnable.All
                    };

                // The first input element is three 32-bit floats at offset 0. The second is two
                // floats at offset 12, directly after those 12 bytes, so each vertex is 20 bytes
                // and the vertex buffer must match that layout.
                BlendPipelineState = device.CreateGraphicsPipelineState(
                    new GraphicsPipelineStateDescription
                    {
                        RootSignature = graphicsRootSignature,
                        VertexShader = vsBytecode.ToArray(),
                        PixelShader = psBytecode.ToArray(),

                        InputLayout = new InputLayoutDescription(new InputElementDescription[]
                        {
                            new InputElementDescription(StringTable.StringResource372(), 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerVertexData, 0),
                            new InputElementDescription(StringTable.StringResource373(), 0, Format.R32G32_Float, 12, 0, InputClassification.PerVertexData, 0)
                        }),

                        SampleMask = uint.MaxValue,
                        PrimitiveTopologyType = PrimitiveTopologyType.Triangle,

                        RasterizerState = RasterizerDescription.CullNone,
                        BlendState = blendDesc,

                        DepthStencilState = new DepthStencilDescription
                        {
                            DepthEnable = false,  // no depth test/write — renders over existing pixels
                            DepthWriteMask = DepthWriteMask.All,
                            StencilEnable = false
                        },

                        RenderTargetFormats = new[] { Format.R8G8B8A8_UNorm },
                        SampleDescription = new SampleDescription(1, 0),

                        NodeMask = 0,
                        CachedPSO = default(CachedPipelineState),
                        Flags = PipelineStateFlags.None,
                    });

                DebugLogger.Info(StringTable.StringResource1682());
            }
            catch (Exception ex)
            {
                DebugLogger.Error(StringTable.StringResource1683() + ex.Message);
            }
        }

        /// <summary>
        /// The modulo wraps past the last mode back to the first: with 5 modes, index 4 becomes 0.
        /// The empty-list guard avoids a modulo by zero. The validator is reset so checks restart
        /// on the new mode.
        /// </summary>
        public void NextMode() { if (ModeNames.Count == 0) return; CurrentIndex = (CurrentIndex + 1) % ModeNames.Count; IsModeDirty = true; Validator?.Reset(); DebugLogger.Info(StringTable.StringResource1684() + CurrentMode); }

        /// <summary>
        /// Adding Count before the modulo keeps the result non-negative: with 5 modes, index 0
        /// becomes (0 − 1 + 5) % 5 = 4.
        /// </summary>
        public void PrevMode() { if (ModeNames.Count == 0) return; CurrentIndex = (CurrentIndex - 1 + ModeNames.Count) % ModeNames.Count; IsModeDirty = true; Validator?.Reset(); DebugLogger.Info(StringTable.StringResource1684() + CurrentMode); }

        /// <summary>
        /// Matches the internal mode name first. If that fails, it searches the display titles and
        /// maps the first matching title back to its mode name. A name found in neither leaves
        /// CurrentIndex and IsModeDirty unchanged.
        /// </summary>
        public void SetMode(string name) { int idx = ModeNames.IndexOf(name); if (idx < 0) { foreach (var kvp in ModeTitles) { if (kvp.Value == name) { idx = ModeNames.IndexOf(kvp.Key); break; } } } if (idx >= 0) { CurrentIndex=idx; IsModeDirty=true; DebugLogger.Info(StringTable.StringResource1684() + CurrentMode); } }

        /// <summary>
        /// An index outside 0 to Count − 1 is ignored without logging, which covers any index when
        /// the list is empty.
        /// </summary>
        public void SetModeIndex(int idx) { if (idx>=0 && idx<ModeNames.Count) { CurrentIndex=idx; IsModeDirty=true; DebugLogger.Info(StringTable.StringResource1684() + CurrentMode); } }
    }
}
