/*
 * Handles runtime changes for the DX12 renderer: it compiles per-mode pixel shaders into pipeline
 * states, flips HUD and overlay flags, and copies per-frame audio, analysis, HUD meter and VR pose
 * data into mapped GPU memory. The shader methods read an HLSL file, resolve its includes, compile
 * it and build a pipeline state from the shared vertex bytecode with an R16G16B16A16_Float target.
 * The result is stored in Pipelines under the mode name. The data methods write through stored
 * pointers or an upload buffer, then set dirty flags that the render loop reads. UpdateVRHeadPose
 * only stores pose fields, and UpdateHUD is what copies them to the GPU, so a pose set after
 * UpdateHUD waits until the next call.
 */
using App.Text;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Debug;
using Vortice.DXGI;
using Vortice.Mathematics;
using DXGI = Vortice.DXGI;

namespace DXRenderer
{
    public partial class DX12Renderer : IRenderer, IDisposable
    {
        /// <summary>
        /// Recompiles the pixel shader of the current mode and swaps in the new
        /// pipeline state. The previous pipeline state is kept in
        /// <c>retiredPipelines</c> instead of being released right away.
        /// </summary>
        public bool ReloadCurrentModeShader()
        {
            // Both the device and the shared vertex shader bytecode are needed to build a pipeline
            // state, and ModeNames must be non-empty because CurrentIndex indexes into it.
            if (device == null || shaderBytecode == null || ModeNames.Count == 0) return false;
            string name = ModeNames[CurrentIndex];
            // A mode whose name equals this string resource is never recompiled, and the method
            // returns false without touching Pipelines.
            if (name == StringTable.StringResource999())
            {
                DebugLogger.Info("Mode 0 uses embedded fallback shader — nothing to reload");
                return false;
            }
            try
            {
                // The lookup order is ShaderDirectory first, then the generated output; for a mode
                // named Foo the first candidate is ShaderDirectory/CSP_Foo.hlsl.
                string path = ShaderDirectory != null
                    ? System.IO.Path.Combine(ShaderDirectory, "CSP_" + name + ".hlsl")
                    : null;
                // Fall back to the generated output file for this mode.
                if (path == null || !File.Exists(path))
                    path = ModeBuilder.GeneratedFileFor(name);
                if (path == null || !File.Exists(path))
                {
                    DebugLogger.Warn("ReloadCurrentModeShader: no generated file for " + name);
                    return false;
                }
                // Includes are resolved into one source string before compiling, because
                // CompileShader receives only text and a file name.
                string source = ResolveShaderIncludes(File.ReadAllText(path), null);
                byte[] newPS = CompileShader(source, StringTable.StringResource366(), "CSP_" + name + ".hlsl",
                    StringTable.StringResource1499(), StringTable.StringResource368());
                // If compiling or creating the pipeline state throws, control jumps to the catch
                // block and the existing Pipelines entry stays in use.
                var newPSO  = device.CreateGraphicsPipelineState(
                    BuildPipelineStateDescription(shaderBytecode, newPS, Format.R16G16B16A16_Float));
                // Keep the prior PSO alive; the GPU may still be using it.
                if (Pipelines.TryGetValue(name, out var oldPSO))
                    retiredPipelines.Add(oldPSO);
                // When the name had no previous entry, nothing is retired and the new pipeline
                // state is simply added.
                Pipelines[name] = newPSO;
                // Tells the render loop that the pipeline for the current mode has changed.
                IsModeDirty = true;
                DebugLogger.Info($"Reloaded shader for mode '{name}': "
                    + $"{source.Length} chars "
                    + $"({newPS.Length} bytes DXIL)");
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"ReloadCurrentModeShader failed for {name}: {ex.Message}");
                // Each failure is also appended to hlsl_load_errors.txt in the log directory; if
                // that write itself throws, the exception leaves the method.
                var logPath = Path.Combine(DebugLogger.LogDirectory, "hlsl_load_errors.txt");
                File.AppendAllText(logPath, $"[{name}] {ex.Message}\n\n");
                return false;
            }
        }
        /// <summary>
        /// Registers a freshly generated mode: compiles its generated shader
        /// into a new pipeline state and appends the mode name to
        /// <c>Pipelines</c> and <c>ModeNames</c>.
        /// Returns true without changes if the name is already registered.
        /// </summary>
        public bool RegisterRuntimeMode(string name)
        {
            if (device == null || shaderBytecode == null) return false;
            // Returning true for an existing name means callers cannot tell a new registration
            // from a repeat one.
            if (ModeNames.Contains(name)) return true;       // already present; no-op
            // Unlike ReloadCurrentModeShader, this checks only the generated file, and it does not
            // test whether the file exists; a missing file makes ReadAllText throw inside the try,
            // and the method logs and returns false.
            string path = ModeBuilder.GeneratedFileFor(name);
            if (path == null)
            {
                DebugLogger.Warn($"RegisterRuntimeMode: no generated file for '{name}'");
                return false;
            }
            try
            {
                string source = ResolveShaderIncludes(File.ReadAllText(path), null);
                byte[] ps = CompileShader(source, StringTable.StringResource366(), "CSP_" + name + ".hlsl",
                    StringTable.StringResource1499(), StringTable.StringResource368());
                var pso  = device.CreateGraphicsPipelineState(
                    BuildPipelineStateDescription(shaderBytecode, ps, Format.R16G16B16A16_Float));
                // Pipelines is written before ModeNames, so an entry already in Pipelines under
                // this name is overwritten without being retired.
                Pipelines[name] = pso;
                // The new mode's index is ModeNames.Count - 1; the log prints Count as a one-based
                // mode number.
                ModeNames.Add(name);
                // Carry the title alongside so the HUD can show it.
                if (ModeBuilder.Titles.TryGetValue(name, out string title))
                    ModeTitles[name] = title;
                DebugLogger.Info($"RegisterRuntimeMode: '{name}' active, mode #{ModeNames.Count}");
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"RegisterRuntimeMode failed for {name}: {ex.Message}");
                var logPath = Path.Combine(DebugLogger.LogDirectory, "hlsl_load_errors.txt");
                File.AppendAllText(logPath, $"[{name} registration] {ex.Message}\n\n");
                return false;
            }
        }
        /// <summary>
        /// Only flags change here; no GPU objects are released, and the rebuild is left to code
        /// that reads gpuReady.
        /// </summary>
        public void ResetGPU()
        {
            presentEnabled = true;
            gpuReady = false;
            DebugLogger.Info("DX12 Renderer: GPU resources reset requested");
        }

        public void ToggleHUD()
        {
            // The flag flips even when hud is null, and it is applied to hud only when one exists.
            hudVisible = !hudVisible;
            if (hud != null)
                hud.Visible = hudVisible;
            DebugLogger.Info(StringTable.StringResource1697()
                + (hudVisible ? StringTable.StringResource107() : StringTable.StringResource108()));
        }

        public void ToggleGenHudDetails()
        {
            hudDetailsVisible = !hudDetailsVisible;
            DebugLogger.Info(StringTable.StringResource1698()
                + (hudDetailsVisible ? StringTable.StringResource107() : StringTable.StringResource108()));
        }

        public void ToggleValidator()
        {
            Validator?.Toggle();
        }

        public string GetValidatorHudLine()
        {
            // Returns the fallback string resource when no Validator is set.
            return Validator?.GetHudLine() ?? StringTable.StringResource1699();
        }

        public void ToggleSkiaOverlay()
        {
            skiaOverlayEnabled = !skiaOverlayEnabled;
            DebugLogger.Info(StringTable.StringResource1700()
                + (skiaOverlayEnabled ? StringTable.StringResource107() : StringTable.StringResource108()));
        }

        public void UpdateAudioData(ref AudioUBO ubo, float[] spectrum, float[] leftSpectrum = null, float[] rightSpectrum = null)
        {
            // The struct is kept in audioData and also copied to the mapped audio constant buffer
            // below.
            audioData = ubo;

            // Diagnostic snapshot every 60 frames when verbose logging is on.
            if (IsVerboseLogging() && (frameCounter % 60) == 0)
            {
                DebugLogger.Info(
                    $"[UBO] spectrumLen={spectrum?.Length ?? 0} " +
                    $"leftLen={leftSpectrum?.Length ?? 0} rightLen={rightSpectrum?.Length ?? 0}");
                DebugLogger.Info(
                    $"[UBO] Beat={ubo.Beat} Overall={ubo.Overall} BPM={ubo.BPM}");
            }

            // Update UBO
            Marshal.StructureToPtr(ubo, audioUboPtr, false);

            // Update time & resolution
            var timeData = new TimeCB
            {
                GlobalTime = globalTime,
                DeltaTime = deltaSeconds,
                RenderResolution = new Vector2(renderWidth, renderHeight)
            };
            // The time and resolution constants are refreshed on every audio update, using the
            // current globalTime, deltaSeconds and render size.
            Marshal.StructureToPtr(timeData, timeConstantPointer, false);

            // ── Pack left, mono and right spectra into one buffer ──
            int monoLen  = spectrum      != null ? Math.Min(spectrum.Length,      1024) : 0;
            // When a side channel is missing, its length falls back to the mono length so that the
            // mono data can fill its slot; a 2048-bin mono spectrum gives monoLen 1024, which
            // fills the left slot as well.
            int leftLen  = leftSpectrum  != null ? Math.Min(leftSpectrum.Length,  1024) : monoLen;
            int rightLen = rightSpectrum != null ? Math.Min(rightSpectrum.Length, 1024) : monoLen;
            // spectrumHistory is reused as the packing buffer with left at 0–1023, mono at
            // 1024–2047 and right at 2048–3071, so it must hold at least 3072 floats. Clearing it
            // first leaves zeros past the end of shorter inputs.
            float[] packed = spectrumHistory;
            Array.Clear(packed, 0, packed.Length);
            if (leftSpectrum != null)
            {
                for (int i = 0; i < leftLen; i++) packed[i] = leftSpectrum[i];
            }
            else if (spectrum != null)
            {
                for (int i = 0; i < monoLen; i++) packed[i] = spectrum[i];
            }
            if (spectrum != null)
                for (int i = 0; i < monoLen; i++) packed[1024 + i] = spectrum[i];
            if (rightSpectrum != null)
            {
                for (int i = 0; i < rightLen; i++) packed[2048 + i] = rightSpectrum[i];
            }
            else if (spectrum != null)
            {
                for (int i = 0; i < monoLen; i++) packed[2048 + i] = spectrum[i];
            }

            // The flag below is set only after this copy, so the render loop never sees it before
            // the data is in place.
            spectrumUploadBuffer.SetData(packed, 0);
            // Set after the upload so the render loop knows new spectrum data is in the upload
            // buffer.
            spectrumDirty = true;

            if (IsVerboseLogging() && (frameCounter % 60) == 0)
            {
                // These are averages over at most the first ten bins; the logged needsClear value
                // is spectrumDirty, which is always true at this point.
                float lAvg = leftSpectrum  != null ? leftSpectrum.Take(10).Average()  : 0f;
                float rAvg = rightSpectrum != null ? rightSpectrum.Take(10).Average() : 0f;
                DebugLogger.Info(
                    $"[UBO] Spectrum L/R bin0-9 avg = {lAvg:F6} / {rAvg:F6}  needsClear={spectrumDirty}");
            }
        }

        // Raw analysis data: left, mono and right, 1024 floats each.
        public unsafe void UpdateAnalysisData(
            float[] rawMono, float[] rawLeft, float[] rawRight,
            float dt,
            float inputGain = 1.0f,
            float hzPerBin  = 23.4375f)
        {
            // With no analysis pipeline, nothing is copied and analysisDirty stays unchanged.
            if (analysisPipeline == null) return;
            // The mapped analysis memory holds three 1024-float slots in the order left, mono,
            // right, which differs from the parameter order. Each copy is capped at 1024 floats
            // (4096 bytes). All three arrays must be non-null, because their Length is read.
            float* p = (float*)analysisPtr;
            fixed (float* srcL = rawLeft)
                System.Buffer.MemoryCopy(srcL, p,        4096, Math.Min(rawLeft.Length,  1024) * 4);
            fixed (float* srcM = rawMono)
                System.Buffer.MemoryCopy(srcM, p + 1024, 4096, Math.Min(rawMono.Length,  1024) * 4);
            fixed (float* srcR = rawRight)
                System.Buffer.MemoryCopy(srcR, p + 2048, 4096, Math.Min(rawRight.Length, 1024) * 4);
            // Timing, gain and bin width are stored for the render loop, which sees them through
            // analysisDirty.
            analysisDt      = dt;
            analysisGain = inputGain;
            analysisHzPerBin  = hzPerBin;
            analysisDirty = true;
        }

        /// <summary>
        /// Stores the latest visual frame and uploads the HUD meter values
        /// and the VR head-pose data to their GPU buffers.
        /// </summary>
        public void UpdateHUD(StageSimWASAPI.QuadBufferedVisuals.VisualFrame frame)
        {
            currentFrame = frame;
            // bandValues is reused as a 16-float staging array, and all 16 slots are rewritten on
            // every call before the copy.
            var hudData = bandValues;
            float rawMom = frame.MomentaryLUFS;
            // The noise floor is an exponential follower of momentary loudness. Any value below
            // -60, such as the starting value, snaps straight to the raw reading. Otherwise it
            // moves 15% of the gap each call: from -20 toward a raw -10 it becomes -20 + 10 × 0.15
            // = -18.5.
            noiseFloorDb = noiseFloorDb < -60f ? rawMom : noiseFloorDb + (rawMom - noiseFloorDb) * 0.15f;
            hudData[0]  = noiseFloorDb;
            hudData[1]  = frame.ShortTermLUFS;
            hudData[2]  = frame.IntegratedLUFS;
            hudData[3]  = frame.THDPercentage;
            hudData[4]  = frame.PhaseCorrelationDSP;
            hudData[5]  = frame.PeakDbL;
            hudData[6]  = frame.PeakDbR;
            hudData[7]  = frame.CrestFactorDbL;
            hudData[8]  = frame.DspBand0; hudData[9]  = frame.DspBand1;
            hudData[10] = frame.DspBand2; hudData[11] = frame.DspBand3;
            hudData[12] = frame.DspBand4; hudData[13] = frame.DspBand5;
            hudData[14] = frame.DspBand6; hudData[15] = frame.DspBand7;
            // Copies all 16 meter values to the DSP parameter buffer.
            Marshal.Copy(hudData, 0, dspParamsPointer, 16);
            // bandWeights is reused as 12 floats: position XYZ in slots 0–2, the VR flag in 3,
            // rotation XYZW in 4–7, ipd in 8, eye index in 9, fov in 10 and a constant in 11.
            var uboExData = bandWeights;
            uboExData[0] = headPosition.X; uboExData[1] = headPosition.Y; uboExData[2] = headPosition.Z;
            uboExData[3] = vrActive ? 1f : 0f;
            uboExData[4] = headRotation.X; uboExData[5] = headRotation.Y; uboExData[6] = headRotation.Z; uboExData[7] = headRotation.W;
            // ipd, eyeIndex and fov are the values UpdateVRHeadPose stored.
            uboExData[8] = ipd; uboExData[9] = eyeIndex; uboExData[10] = fov;
            uboExData[11] = 0.1f;
            Marshal.Copy(uboExData, 0, renderModelPointer, 12);
        }

        /// <summary>
        /// Stores the VR head pose and marks VR as active.
        /// </summary>
        public void UpdateVRHeadPose(System.Numerics.Vector3 headPos, System.Numerics.Quaternion headQuat,
            float ipd, int eyeIndex, float fov)
        {
            // The pose is only stored here; it reaches the GPU the next time UpdateHUD runs.
            headPosition = headPos;
            headRotation = headQuat;
            this.ipd = ipd;
            this.eyeIndex = eyeIndex;
            this.fov = fov;
            vrActive = true;
        }

        /// <summary>
        /// Only the flag is cleared; the last pose stays stored, and UpdateHUD keeps writing it
        /// with slot 3 set to 0.
        /// </summary>
        public void DisableVR() { vrActive = false; }

        public bool VRActive => vrActive;

    }
}
