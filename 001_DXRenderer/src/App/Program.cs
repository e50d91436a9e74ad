/*
 * Hosts an audio-reactive visualizer in a Windows Forms window. Main builds one ShellState, wires
 * its handlers to the form, the mode combo box and Application.Idle, then runs the message loop.
 * OnShown creates the renderer (Direct3D 12 with a Direct3D 11 fallback), the compute dispatcher,
 * the audio bridge, the analysis and director helpers and, on Direct3D 12 only, an optional OpenXR
 * manager. OnIdle then renders frames back to back while no window message is waiting: it polls
 * audio, updates the helpers, uploads spectra and uniform blocks, and draws to the window or to a
 * VR headset. OnKeyDown maps shortcut keys onto that shared state, and OnFormClosing disposes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;
using DXRenderer;
using DXRenderer.Hal;
using DXRenderer.Hal.Backends;
using StageSimWASAPI;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace App;

/// <summary>
/// Holds the native message probe, the renderer factory and the entry point; all per-run state
/// lives in the nested ShellState object whose methods are the event handlers.
/// </summary>
internal static class Launcher
{
    /// <summary>
    /// Mirrors the Win32 MSG layout field by field so PeekMessage can fill it; pointer-sized fields
    /// use nint so the layout fits both 32- and 64-bit processes. The filled value is never read.
    /// </summary>
    private struct NativeMessage
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point CursorPosition;
    }

    /// <summary>
    /// Called with a remove flag of 0, so a waiting message is only inspected and stays queued for
    /// the Windows Forms loop to process.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    private static extern bool PeekMessage(out NativeMessage message, nint hwnd, uint filterMin, uint filterMax, uint removeFlags);

    /// <summary>
    /// Windows Forms needs the UI thread in a single-threaded apartment, so the entry point carries
    /// this attribute.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Startup.Initialize();
        // 1920 by 1080 sizes the form, positions the mode selector and is passed to the renderer
        // when it is created.
        ShellState state = new ShellState
        {
            windowWidth = 1920,
            windowHeight = 1080
        };
        // Each argument that starts with a resource string (ignoring case) sets modeToLoad to the
        // rest of the argument; if several match, the last one wins. With no match modeToLoad
        // stays null and OnShown loads no named mode.
        foreach (string arg in args)
        {
            if (arg.StartsWith(StringTable.StringResource1165(), StringComparison.OrdinalIgnoreCase))
            {
                state.modeToLoad = arg.Substring(StringTable.StringResource1165().Length);
            }
        }

        // Only the form is built here; OnShown creates the renderer from the form's handle the
        // first time the form is shown.
        Form form = new Form();
        form.Text = StringTable.StringResource1166();
        form.Width = state.windowWidth;
        form.Height = state.windowHeight;
        form.StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview makes the form get key events before the focused child, so shortcuts still
        // work while the combo box has focus.
        form.KeyPreview = true;
        state.mainForm = form;
        // Three 1024-float buffers are allocated once and refilled every frame with raw spectra
        // for the compute dispatch, whose payload is 1024 wide.
        state.spectrumBuffer = new float[1024];
        state.leftBuffer = new float[1024];
        state.rightBuffer = new float[1024];
        // The stopwatch starts before the window appears and previousElapsed starts at 0, so the
        // first frame's dt is the whole startup delay, clamped to 0.25 in OnIdle.
        state.frameTimer = Stopwatch.StartNew();
        // The selector stays hidden until OnShown fills it. Left is width minus 220, so the
        // 200-pixel box ends 20 pixels from the right: 1920 - 220 = 1700.
        state.modeSelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 200,
            Top = 8,
            Left = state.windowWidth - 220,
            Visible = false
        };
        state.modeSelector.SelectedIndexChanged += state.OnModeSelected;
        state.modeSelector.DropDownClosed += state.OnDropDownClosed;
        state.mainForm.Controls.Add(state.modeSelector);
        state.mainForm.Shown += state.OnShown;
        state.mainForm.KeyDown += state.OnKeyDown;
        // Application.Idle fires once the message queue empties; OnIdle then keeps rendering until
        // a message arrives, and the event fires again after that message is handled.
        Application.Idle += state.OnIdle;
        state.mainForm.FormClosing += state.OnFormClosing;
        // Blocks until the main form closes; OnFormClosing runs the cleanup.
        Application.Run(state.mainForm);
    }

    /// <summary>
    /// Runs ModeBuilder.Scan, then tries Direct3D 12 unless the environment variable named by one
    /// resource string equals another resource string. A failed Direct3D 12 constructor only logs a
    /// warning and falls through to Direct3D 11. If that also fails, the error is logged and
    /// rethrown as InvalidOperationException wrapping the cause, which OnShown's catch turns into a
    /// message box and a closed window.
    /// </summary>
    private static IRenderer CreateRenderer(nint hwnd, int width, int height)
    {
        ModeBuilder.Scan();
        if (Environment.GetEnvironmentVariable(StringTable.StringResource1167()) != StringTable.StringResource1168())
        {
            try
            {
                return new DX12Renderer(hwnd, width, height);
            }
            catch (Exception ex)
            {
                DebugLogger.Warn(StringTable.StringResource1169() + ex.Message + StringTable.StringResource1170());
            }
        }
        else
        {
            DebugLogger.Warn(StringTable.StringResource1171());
        }
        try
        {
            return new DX11Renderer(hwnd, width, height);
        }
        catch (Exception ex)
        {
            DebugLogger.Error(StringTable.StringResource1172() + ex.Message);
            throw new InvalidOperationException(StringTable.StringResource1173(), ex);
        }
    }

    /// <summary>
    /// A zero window handle and a 0..0 filter range test for any message on this thread's queue, so
    /// a true result means the idle loop can draw one more frame.
    /// </summary>
    private static bool IsApplicationIdle()
    {
        return !PeekMessage(out NativeMessage message, IntPtr.Zero, 0u, 0u, 0u);
    }

    /// <summary>
    /// Shared state for every handler. Fields stay null until OnShown fills them, so each handler
    /// null-checks what it uses.
    /// </summary>
    private sealed class ShellState
    {
        /// <summary>
        /// Set around every programmatic change of the combo selection so OnModeSelected does not
        /// push the same index back into the renderer; each setter clears it again right away.
        /// </summary>
        public bool suppressModeEvents;

        public IRenderer renderer;

        public ComboBox modeSelector;

        public Form mainForm;

        /// <summary>
        /// Makes OnShown run its setup only once, even if Shown is raised again.
        /// </summary>
        public bool initialized;

        public int windowWidth;

        public int windowHeight;

        /// <summary>
        /// Same object as renderer when the Direct3D 12 backend was chosen, otherwise null; a null
        /// value turns off the compute callback, VR, and the keys that need Direct3D 12.
        /// </summary>
        public DX12Renderer dx12Renderer;

        public ComputeDispatcher computeDispatcher;

        public AudioBridge audioBridge;

        public VisualSmoother visualSmoother;

        public VisualDirectorBot director;

        public LightingBrain lightingBrain;

        public OllamaVisionFeedback visionFeedback;

        public MusicBrainAI musicBrain;

        public DirectorHUD directorHud;

        public OpenXRManager openXr;

        public string modeToLoad;

        public ModeBuilderEditor modeBuilderEditor;

        public GenerativeSettingsPanel generativeSettingsPanel;

        public bool vrSessionActive;

        public float elapsedSeconds;

        public Stopwatch frameTimer;

        public float previousElapsed;

        /// <summary>
        /// Counts every frame OnIdle tries to draw, including frames that throw; the lighting log
        /// is written when it is a multiple of 60.
        /// </summary>
        public int frameCounter;

        public float[] spectrumBuffer;

        public float[] leftBuffer;

        public float[] rightBuffer;

        /// <summary>
        /// Environment.TickCount64 stamps in milliseconds that throttle the GPU backend log to once
        /// per 10 seconds and the band comparison log to once per 500 ms.
        /// </summary>
        public long lastGpuLogTick;

        public long lastCpuLogTick;

        /// <summary>
        /// Applies a selection the user made in the combo box. The index is passed on only when it
        /// lies inside 0..ModeCount-1, and focus goes back to the form either way.
        /// </summary>
        public void OnModeSelected(object sender, EventArgs e)
        {
            if (suppressModeEvents)
            {
                return;
            }
            if (renderer != null && modeSelector.SelectedIndex >= 0 && modeSelector.SelectedIndex < renderer.ModeCount)
            {
                renderer.SetModeIndex(modeSelector.SelectedIndex);
            }
            mainForm.Focus();
        }

        /// <summary>
        /// Returns focus to the form even when the user closes the list without choosing, so the
        /// selector does not keep keyboard focus.
        /// </summary>
        public void OnDropDownClosed(object sender, EventArgs e)
        {
            mainForm.Focus();
        }

        /// <summary>
        /// Builds every component in dependency order. The renderer comes first because capability
        /// probing needs to know whether it is Direct3D 12, and the dispatcher's GPU backend calls
        /// back into it. Any exception in this chain writes a crash log, shows the error and closes
        /// the form, which leaves OnIdle stuck at its null check.
        /// </summary>
        public void OnShown(object sender, EventArgs e)
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            try
            {
                DebugLogger.Info(StringTable.StringResource1796());
                renderer = CreateRenderer(mainForm.Handle, windowWidth, windowHeight);
                DebugLogger.Info(StringTable.StringResource1797() + renderer.BackendName + StringTable.StringResource1798() + renderer.ModeCount);
                // as gives null for the Direct3D 11 renderer, and Probe is told only whether
                // Direct3D 12 is present.
                dx12Renderer = renderer as DX12Renderer;
                HalCapabilities capabilities = HalCapabilities.Probe(dx12Renderer != null);
                // The compute backends are listed roughly from most to least capable, with the GPU
                // path first and a CPU inline path last.
                computeDispatcher = new ComputeDispatcher(capabilities, new IComputeBackend[]
                {
                    new Dx12ComputeBackend(ComputeSpectrum, IsAnalysisActive),
                    new CpuAvxBackend(),
                    new CpuPoolBackend(capabilities.WorkerThreads),
                    new CpuInlineBackend()
                });
                DebugLogger.Info(StringTable.StringResource1799() + capabilities.Dx12Compute + StringTable.StringResource1800() + capabilities.Avx2 + StringTable.StringResource1801() + capabilities.Avx512 + StringTable.StringResource1802() + capabilities.SimdWidth + StringTable.StringResource1803() + capabilities.WorkerThreads);
                // OnIdle does nothing until renderer and audioBridge are both set, so frames start
                // only after this point.
                audioBridge = new AudioBridge();
                audioBridge.Start();
                visualSmoother = new VisualSmoother();
                director = new VisualDirectorBot();
                lightingBrain = new LightingBrain();
                DebugLogger.Info(StringTable.StringResource1804());
                visionFeedback = new OllamaVisionFeedback(mainForm.Handle, StringTable.StringResource1805(), null, 6f, StringTable.StringResource1056());
                visionFeedback.Start();
                // The director and the vision feedback are linked both ways: the director gets the
                // feedback object, and the feedback shares the director's adaptive profiles.
                if (director != null)
                {
                    director.VisionFeedback = visionFeedback;
                    visionFeedback.AdaptiveProfiles = director.AdaptiveProfiles;
                }
                musicBrain = new MusicBrainAI();
                musicBrain.Start();
                DebugLogger.Info(StringTable.StringResource1806());
                // The HUD is created hidden; the B and C keys show it, and both recreate it if it
                // has been disposed.
                directorHud = new DirectorHUD(director, visionFeedback, musicBrain);
                directorHud.Hide();
                DebugLogger.Info(StringTable.StringResource1807() + renderer.BackendName + StringTable.StringResource1808());
                DebugLogger.Info(StringTable.StringResource1809());
                DebugLogger.Info(StringTable.StringResource1810());
                DebugLogger.Info(StringTable.StringResource1811());
                DebugLogger.Info(StringTable.StringResource1812() + renderer.SupportsWorkGraphs);
                DebugLogger.Info(StringTable.StringResource1813() + renderer.CurrentMode);
                DebugLogger.Info(StringTable.StringResource1814());
                // OpenXR is tried only on Direct3D 12 because it is given the native device and
                // command queue. A false result or an exception disposes the manager and sets it
                // to null, and the V key then only logs that VR is unavailable.
                if (renderer is DX12Renderer dx12)
                {
                    dx12Renderer = dx12;
                    try
                    {
                        openXr = new OpenXRManager();
                        if (openXr.Initialize(dx12.NativeDevice, dx12.NativeCommandQueue))
                        {
                            DebugLogger.Info(StringTable.StringResource1815());
                            DebugLogger.Info(StringTable.StringResource1816());
                        }
                        else
                        {
                            DebugLogger.Info(StringTable.StringResource1817());
                            openXr.Dispose();
                            openXr = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLogger.Warn(StringTable.StringResource1818() + ex.Message);
                        openXr?.Dispose();
                        openXr = null;
                    }
                }
                // Item i is labelled with i + 1, a separator string and the mode name, so combo
                // indices line up with renderer mode indices; for example mode 0 shows as "1"
                // followed by the separator and its name.
                modeSelector.Items.Clear();
                for (int index = 0; index < renderer.ModeCount; index++)
                {
                    string modeName = renderer.GetModeName(index);
                    modeSelector.Items.Add(index + 1 + StringTable.StringResource429() + modeName);
                }
                // Not wrapped in suppression, so this raises OnModeSelected and sets the renderer
                // to mode 0. With zero modes, index 0 is out of range and the catch below closes
                // the window.
                modeSelector.SelectedIndex = 0;
                modeSelector.Visible = true;
                // A mode given on the command line is applied by name, on Direct3D 12 only. The
                // selector is then moved to whatever index the renderer reports, with events
                // suppressed so the choice is not sent back.
                if (!string.IsNullOrEmpty(modeToLoad) && renderer is DX12Renderer dx12Mode)
                {
                    dx12Mode.SetMode(modeToLoad);
                    suppressModeEvents = true;
                    modeSelector.SelectedIndex = renderer.CurrentModeIndex;
                    suppressModeEvents = false;
                }
            }
            catch (Exception ex)
            {
                DebugLogger.WriteCrash(ex, StringTable.StringResource1819());
                MessageBox.Show(StringTable.StringResource1820() + ex, StringTable.StringResource1821(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                mainForm.Close();
            }
        }

        /// <summary>
        /// Callback that Dx12ComputeBackend invokes for spectrum work: it hands the three input
        /// arrays to the renderer's GPU analysis and returns an empty, resident result, so nothing
        /// is read back to the CPU. It returns null when there is no Direct3D 12 renderer.
        /// </summary>
        internal ComputeResult ComputeSpectrum(ComputeTask task, ComputePayload payload)
        {
            if (dx12Renderer == null)
            {
                return null;
            }
            // Params[0] is the gain and Params[1] the frame delta; missing entries default to 1
            // and 0.016. For example {0.8, 0.02} gives gain 0.8 and dt 0.02, while {0.8} gives
            // gain 0.8 and dt 0.016.
            float gain = ((payload.Params != null && payload.Params.Length != 0) ? payload.Params[0] : 1f);
            float deltaTime = ((payload.Params != null && payload.Params.Length > 1) ? payload.Params[1] : 0.016f);
            dx12Renderer.UpdateAnalysisData(payload.Input, payload.Input2, payload.Input3, deltaTime, gain);
            return new ComputeResult
            {
                Output = Array.Empty<float>(),
                Backend = ComputeBackend.Dx12Compute,
                DurationMs = 0.0,
                Task = task,
                Width = payload.Width,
                Height = payload.Height,
                Resident = true
            };
        }

        /// <summary>
        /// Reports the renderer's analysis flag to the GPU compute backend, and false when Direct3D
        /// 12 is not in use.
        /// </summary>
        internal bool IsAnalysisActive()
        {
            if (dx12Renderer != null)
            {
                return dx12Renderer.AnalysisActive;
            }
            return false;
        }

        /// <summary>
        /// While the current mode's name equals a resource string, any key other than Escape, M, N,
        /// H, B, P, S, F5 and F8 goes to the generative handler first, and a true return consumes
        /// it. D, O, K, A, G, Y, C and V are not excluded, so in that mode they reach the switch
        /// only if the generative handler declines them.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (dx12Renderer != null && dx12Renderer.CurrentMode == StringTable.StringResource1389() && e.KeyCode != Keys.Escape && e.KeyCode != Keys.M && e.KeyCode != Keys.N && e.KeyCode != Keys.H && e.KeyCode != Keys.B && e.KeyCode != Keys.P && e.KeyCode != Keys.S && e.KeyCode != Keys.F5 && e.KeyCode != Keys.F8 && dx12Renderer.HandleGenerativeKeyDown(e.KeyCode))
            {
                e.Handled = true;
                return;
            }
            switch (e.KeyCode)
            {
            case Keys.Escape:
                mainForm.Close();
                return;
            // M and N step the renderer's mode, then move the combo box to match under suppression
            // so the change is not applied twice.
            case Keys.M:
                renderer?.NextMode();
                if (renderer != null)
                {
                    suppressModeEvents = true;
                    modeSelector.SelectedIndex = renderer.CurrentModeIndex;
                    suppressModeEvents = false;
                }
                return;
            case Keys.N:
                renderer?.PrevMode();
                if (renderer != null)
                {
                    suppressModeEvents = true;
                    modeSelector.SelectedIndex = renderer.CurrentModeIndex;
                    suppressModeEvents = false;
                }
                return;
            case Keys.F5:
                if (dx12Renderer != null)
                {
                    dx12Renderer.ReloadCurrentModeShader();
                }
                return;
            // The editor is recreated when it has never existed or has been disposed by closing,
            // and it gets AddModeItem and SyncModeSelection so it can keep the selector in step.
            // Otherwise F8 just toggles its visibility.
            case Keys.F8:
                if (dx12Renderer == null)
                {
                    return;
                }
                if (modeBuilderEditor == null || modeBuilderEditor.IsDisposed)
                {
                    modeBuilderEditor = new ModeBuilderEditor(dx12Renderer, AddModeItem, SyncModeSelection);
                    modeBuilderEditor.Show();
                }
                else
                {
                    modeBuilderEditor.Visible = !modeBuilderEditor.Visible;
                    if (modeBuilderEditor.Visible)
                    {
                        modeBuilderEditor.BringToFront();
                    }
                }
                DebugLogger.Info(StringTable.StringResource1822() + (modeBuilderEditor.Visible ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            case Keys.H:
                renderer?.ToggleHUD();
                return;
            case Keys.P:
                renderer?.ToggleSkiaOverlay();
                return;
            // On first creation the panel is shown with its own log message and the handler
            // returns; later presses toggle visibility and log the new state.
            case Keys.S:
                if (dx12Renderer == null)
                {
                    return;
                }
                if (generativeSettingsPanel == null || generativeSettingsPanel.IsDisposed)
                {
                    generativeSettingsPanel = new GenerativeSettingsPanel(dx12Renderer);
                    generativeSettingsPanel.Show();
                    generativeSettingsPanel.BringToFront();
                    DebugLogger.Info(StringTable.StringResource1823());
                    return;
                }
                generativeSettingsPanel.Visible = !generativeSettingsPanel.Visible;
                if (generativeSettingsPanel.Visible)
                {
                    generativeSettingsPanel.BringToFront();
                }
                DebugLogger.Info(StringTable.StringResource1824() + (generativeSettingsPanel.Visible ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            case Keys.B:
                if (directorHud == null || directorHud.IsDisposed)
                {
                    directorHud = new DirectorHUD(director, visionFeedback, musicBrain);
                    directorHud.Show();
                    directorHud.BringToFront();
                }
                else
                {
                    directorHud.Visible = !directorHud.Visible;
                }
                DebugLogger.Info(StringTable.StringResource1825() + ((directorHud != null && !directorHud.IsDisposed && directorHud.Visible) ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            // Cycles the director mode Auto to Observe to Off and back to Auto; any value other
            // than Observe or Auto also becomes Auto. With no director the key falls out of the
            // switch without logging.
            case Keys.D:
            {
                if (director == null)
                {
                    break;
                }
                director.Mode = director.Mode switch
                {
                    VisualDirectorBot.DirectorMode.Observe => VisualDirectorBot.DirectorMode.Off,
                    VisualDirectorBot.DirectorMode.Auto => VisualDirectorBot.DirectorMode.Observe,
                    _ => VisualDirectorBot.DirectorMode.Auto
                };
                DebugLogger.Info(StringTable.StringResource1826() + director.ModeLabel);
                return;
            }
            // Toggles vision feedback when it exists; the log reports it as off when the object is
            // null.
            case Keys.O:
                if (visionFeedback != null)
                {
                    visionFeedback.Enabled = !visionFeedback.Enabled;
                }
                DebugLogger.Info(StringTable.StringResource1827() + ((visionFeedback?.Enabled ?? false) ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            case Keys.K:
                dx12Renderer?.ToggleValidator();
                return;
            case Keys.A:
                DebugLogger.Info(StringTable.StringResource1828());
                return;
            case Keys.G:
            {
                if (musicBrain != null)
                {
                    musicBrain.Enabled = !musicBrain.Enabled;
                }
                DebugLogger.Info(StringTable.StringResource1829() + ((musicBrain?.Enabled ?? false) ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            }
            // VSync can be toggled only on Direct3D 12; otherwise the key leaves the switch
            // without a message.
            case Keys.Y:
                if (dx12Renderer == null)
                {
                    break;
                }
                dx12Renderer.VSyncEnabled = !dx12Renderer.VSyncEnabled;
                DebugLogger.Info(StringTable.StringResource449() + (dx12Renderer.VSyncEnabled ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            // Unlike B, a C press that shows the HUD always brings it to the front as well.
            case Keys.C:
                if (directorHud == null || directorHud.IsDisposed)
                {
                    directorHud = new DirectorHUD(director, visionFeedback, musicBrain);
                    directorHud.Show();
                    directorHud.BringToFront();
                }
                else if (directorHud.Visible)
                {
                    directorHud.Hide();
                }
                else
                {
                    directorHud.Show();
                    directorHud.BringToFront();
                }
                DebugLogger.Info(StringTable.StringResource1825() + (directorHud.Visible ? StringTable.StringResource107() : StringTable.StringResource108()));
                return;
            // Starts a VR session when none is active and keeps vrSessionActive false if
            // BeginSession fails. Ending a session also tells the renderer to turn VR off, so
            // desktop rendering resumes on the next frame.
            case Keys.V:
                if (openXr != null && openXr.IsInitialized)
                {
                    if (!vrSessionActive)
                    {
                        if (openXr.BeginSession())
                        {
                            vrSessionActive = true;
                            DebugLogger.Info(StringTable.StringResource1830());
                        }
                    }
                    else
                    {
                        openXr.EndSession();
                        vrSessionActive = false;
                        renderer?.DisableVR();
                        DebugLogger.Info(StringTable.StringResource1831());
                    }
                }
                else
                {
                    DebugLogger.Info(StringTable.StringResource1832());
                }
                break;
            }
        }

        /// <summary>
        /// The new item's label comes from the renderer's name at the index equal to the current
        /// item count, so the item lands at the same index as the mode it names; for example with
        /// 12 items the new one is labelled 13 with GetModeName(12).
        /// </summary>
        internal void AddModeItem(string modeName)
        {
            suppressModeEvents = true;
            int count = modeSelector.Items.Count;
            modeSelector.Items.Add(count + 1 + StringTable.StringResource429() + dx12Renderer.GetModeName(count));
            suppressModeEvents = false;
        }

        /// <summary>
        /// Called by the mode editor after it changes the active mode; it moves the selector to the
        /// renderer's index without sending that index back.
        /// </summary>
        internal void SyncModeSelection()
        {
            suppressModeEvents = true;
            modeSelector.SelectedIndex = dx12Renderer.CurrentModeIndex;
            suppressModeEvents = false;
        }

        /// <summary>
        /// Draws frames in a loop for as long as the queue is empty, one frame per pass. An
        /// exception writes a crash log and leaves the loop, and the next Idle event starts it
        /// again, so one bad frame does not stop rendering.
        /// </summary>
        public void OnIdle(object sender, EventArgs e)
        {
            if (renderer == null || audioBridge == null)
            {
                return;
            }
            while (IsApplicationIdle())
            {
                elapsedSeconds = (float)frameTimer.Elapsed.TotalSeconds;
                // dt is the time since the last frame, clamped to 0.0001..0.25 seconds. Going from
                // 1.000 to 1.016 gives 0.016, a 2-second stall gives 0.25, and two equal
                // timestamps give 0.0001 rather than zero.
                float dt = Math.Clamp(elapsedSeconds - previousElapsed, 0.0001f, 0.25f);
                previousElapsed = elapsedSeconds;
                frameCounter++;
                try
                {
                    // The bridge is polled before the latest frame is taken, and that single
                    // VisualFrame feeds every consumer below.
                    audioBridge.PollFrame();
                    VisualFrame latestFrame = audioBridge.GetLatestFrame();
                    // The lighting brain, vision context, director labels, music brain and GPU
                    // reset are all handled inside this block, so none of them run while the
                    // bridge has no analyzer.
                    if (lightingBrain != null && audioBridge.Analyzer != null)
                    {
                        lightingBrain.Update(audioBridge.Analyzer, dt);
                        if (frameCounter % 60 == 0)
                        {
                            DebugLogger.Info(StringTable.StringResource1833() + lightingBrain.GetGenreName() + StringTable.StringResource448() + lightingBrain.GenreConfidence.ToString(StringTable.StringResource6()) + StringTable.StringResource1834() + lightingBrain.GetSectionName() + StringTable.StringResource1835() + lightingBrain.RecommendedMode + StringTable.StringResource1836() + lightingBrain.ShouldChangeMode);
                        }
                        // Vision metrics feed the lighting brain only while feedback is enabled
                        // and connected.
                        if (visionFeedback != null && visionFeedback.Enabled && visionFeedback.IsConnected)
                        {
                            lightingBrain.UpdateVisionFeedback(visionFeedback.VisualEnergy, visionFeedback.VisualMood, visionFeedback.ColorBalance, visionFeedback.Complexity);
                        }
                        if (visionFeedback != null && renderer != null)
                        {
                            visionFeedback.UpdatePipelineContext(renderer.CurrentMode, director?.Mood.ToString() ?? StringTable.StringResource94(), latestFrame.BPM, latestFrame.Overall, latestFrame.Section);
                        }
                        if (director != null && renderer != null)
                        {
                            director.CurrentModeName = renderer.CurrentMode;
                            director.CurrentGenre = lightingBrain.GetGenreName();
                        }
                        if (musicBrain != null && lightingBrain != null)
                        {
                            musicBrain.UpdateBrainState(lightingBrain);
                        }
                        if (lightingBrain.ShouldResetGPU && renderer != null)
                        {
                            renderer.ResetGPU();
                        }
                    }
                    // Without a director an empty render graph is used, and the smoother merges
                    // the graph with the frame into the uniform block that the renderer uploads.
                    RenderGraph renderGraph = ((director != null) ? director.Compose(latestFrame, dt) : new RenderGraph());
                    AudioUBO audioUbo = visualSmoother.Smooth(renderGraph, latestFrame);
                    float[] spectrum = audioBridge.GetSpectrum();
                    float[] leftSpectrum = audioBridge.GetLeftSpectrum();
                    float[] rightSpectrum = audioBridge.GetRightSpectrum();
                    // A missing mono spectrum becomes 1024 zeros, and missing left or right
                    // spectra reuse the mono one, so the renderer always gets three arrays.
                    spectrum ??= new float[1024];
                    leftSpectrum ??= spectrum;
                    rightSpectrum ??= spectrum;
                    renderer.UpdateAudioData(ref audioUbo, spectrum, leftSpectrum, rightSpectrum);
                    // On Direct3D 12 the raw spectra are copied into the reusable buffers and sent
                    // as a 1024-by-3 SpectrumProcess job, one row per buffer. Params carry gain
                    // then dt, in the order ComputeSpectrum reads them.
                    if (renderer is DX12Renderer dx12)
                    {
                        audioBridge.GetRawSpectrumsInto(spectrumBuffer, leftBuffer, rightBuffer);
                        computeDispatcher?.BeginFrame();
                        ComputeResult computeResult = computeDispatcher?.Dispatch(ComputeTask.SpectrumProcess, new ComputePayload
                        {
                            Width = 1024,
                            Height = 3,
                            Input = spectrumBuffer,
                            Input2 = leftBuffer,
                            Input3 = rightBuffer,
                            Params = new float[2] { audioBridge.Analyzer?.InputGain ?? 1f, dt },
                            OutputKey = StringTable.StringResource1837(),
                            Readback = false
                        });
                        // A null result, from a missing dispatcher or a backend that returned
                        // nothing, sends the buffers straight to the renderer so the GPU analysis
                        // is still updated.
                        if (computeResult == null)
                        {
                            dx12.UpdateAnalysisData(spectrumBuffer, leftBuffer, rightBuffer, dt, audioBridge.Analyzer?.InputGain ?? 1f);
                        }
                        // The bridge is told GPU analysis is active when the result came from the
                        // Direct3D 12 compute backend, or, with no result, when the renderer
                        // reports its analysis flag.
                        audioBridge.SetGpuAnalysisActive(computeResult != null ? computeResult.Backend == ComputeBackend.Dx12Compute : dx12.AnalysisActive);
                        if (Environment.TickCount64 - lastGpuLogTick > 10000L && computeResult != null)
                        {
                            lastGpuLogTick = Environment.TickCount64;
                            DebugLogger.Info(StringTable.StringResource1838() + computeResult.Backend + StringTable.StringResource444() + computeResult.DurationMs.ToString(StringTable.StringResource111()) + StringTable.StringResource1135() + (computeResult.Resident ? StringTable.StringResource1839() : StringTable.StringResource94()));
                        }
                        // GPU-derived features are pushed into the analyzer every Direct3D 12
                        // frame, whichever path updated them.
                        audioBridge.Analyzer?.ApplyGpuFeatures(dx12.GpuBands, dx12.GpuCentroid, dx12.GpuClarity, dx12.GpuEnv, dx12.GpuLevelEnv, dx12.GpuFluxTotal);
                        // Every 500 ms the first four GPU bands are logged next to the CPU bands,
                        // followed by a summary of GpuPercept.
                        if (Environment.TickCount64 - lastCpuLogTick > 500L)
                        {
                            lastCpuLogTick = Environment.TickCount64;
                            AudioAnalyzer analyzer = audioBridge.Analyzer;
                            float[] cpuBands = analyzer?.CpuBands;
                            if (cpuBands != null)
                            {
                                DebugLogger.Info(string.Format(StringTable.StringResource1840(), dx12.GpuBands[0], dx12.GpuBands[1], dx12.GpuBands[2], dx12.GpuBands[3], dx12.GpuFluxTotal, dx12.GpuCentroid, dx12.GpuLevelEnv, cpuBands[0], cpuBands[1], cpuBands[2], cpuBands[3], analyzer.CpuSpectralCentroid, analyzer.CpuEnvelope, dx12.GpuRoughness));
                                float minLevel = 99f;
                                float maxLevel = 0f;
                                float maxDelta = 0f;
                                float deltaSum = 0f;
                                float maxPeak = 0f;
                                // The loop reads 24 values at GpuPercept[96..119] and subtracts
                                // the matching value 24 slots later, keeping only increases: 0.5
                                // against 0.3 gives 0.2, while 0.3 against 0.5 gives 0. Max peak
                                // comes from slots 144..167, and minLevel starts at 99 so the
                                // first level replaces it.
                                for (int i = 0; i < 24; i++)
                                {
                                    float level = dx12.GpuPercept[96 + i];
                                    float delta = Math.Max(0f, level - dx12.GpuPercept[120 + i]);
                                    minLevel = Math.Min(minLevel, level);
                                    maxLevel = Math.Max(maxLevel, level);
                                    maxDelta = Math.Max(maxDelta, delta);
                                    deltaSum += delta;
                                    maxPeak = Math.Max(maxPeak, dx12.GpuPercept[144 + i]);
                                }
                                DebugLogger.Info(string.Format(StringTable.StringResource1841(), minLevel, maxLevel, maxDelta, deltaSum / 24f, maxPeak));
                            }
                        }
                    }
                    // Packs brain and frame fields into the extended uniform block. Genre is the
                    // lighting brain's enum cast to float, and both genre fields are 0 without a
                    // brain. RoomAmb's fourth component is fixed at 0.
                    BrainExtUBO brainExt = new BrainExtUBO
                    {
                        Genre = ((lightingBrain != null) ? ((float)lightingBrain.CurrentGenre) : 0f),
                        GenreConfidence = (lightingBrain?.GenreConfidence ?? 0f),
                        SectionConfidence = latestFrame.SectionConfidence,
                        BeatCount = latestFrame.BeatCount,
                        ProfileEnergy = latestFrame.ProfileEnergy,
                        ProfileBass = latestFrame.ProfileBass,
                        ProfileTreble = latestFrame.ProfileTreble,
                        ProfileTempo = latestFrame.ProfileTempo,
                        ProfilePunch = latestFrame.ProfilePunch,
                        ProfileStereo = latestFrame.ProfileStereo,
                        ProfileDynamic = latestFrame.ProfileDynamic,
                        ProfileGlow = latestFrame.ProfileGlow,
                        Atmosphere = latestFrame.AtmosphereDensity,
                        MotionPersistence = latestFrame.MotionPersistence,
                        SpectralClarity = latestFrame.SpectralClarity,
                        EffectIntensity = latestFrame.EffectIntensity,
                        BurstTrigger = latestFrame.TriggerEffectBurst,
                        BurstType = latestFrame.EffectBurstType,
                        BurstIntensity = latestFrame.EffectBurstIntensity,
                        ColorPulse = latestFrame.ColorPulse,
                        GroupBehaviorMode = latestFrame.GroupBehaviorMode,
                        GroupBehaviorPhase = latestFrame.GroupBehaviorPhase,
                        DesiredEffectMode = latestFrame.DesiredEffectMode,
                        ShouldChangeEffect = latestFrame.ShouldChangeEffectMode,
                        ProfileBarScale = latestFrame.ProfileBarScale,
                        ProfileMotionSpeed = latestFrame.ProfileMotionSpeed,
                        ProfileSaturation = latestFrame.ProfileSaturation,
                        ProfilePerspective = latestFrame.ProfilePerspective,
                        Stream0 = new System.Numerics.Vector4(latestFrame.Stream0F0, latestFrame.Stream0Energy, latestFrame.Stream0Onset, latestFrame.Stream0Harm),
                        Stream1 = new System.Numerics.Vector4(latestFrame.Stream1F0, latestFrame.Stream1Energy, latestFrame.Stream1Onset, latestFrame.Stream1Harm),
                        Stream2 = new System.Numerics.Vector4(latestFrame.Stream2F0, latestFrame.Stream2Energy, latestFrame.Stream2Onset, latestFrame.Stream2Harm),
                        Stream3 = new System.Numerics.Vector4(latestFrame.Stream3F0, latestFrame.Stream3Energy, latestFrame.Stream3Onset, latestFrame.Stream3Harm),
                        StreamStab = new System.Numerics.Vector4(latestFrame.Stream0Stab, latestFrame.Stream1Stab, latestFrame.Stream2Stab, latestFrame.Stream3Stab),
                        StreamType = new System.Numerics.Vector4(latestFrame.Stream0Type, latestFrame.Stream1Type, latestFrame.Stream2Type, latestFrame.Stream3Type),
                        RoomGeom = new System.Numerics.Vector4(latestFrame.RoomSize, latestFrame.RoomWallHard, latestFrame.RoomEcho, latestFrame.RoomReverb),
                        RoomAmb = new System.Numerics.Vector4(latestFrame.RoomFloor, latestFrame.RoomTilt, latestFrame.EnfHarm, 0f),
                        EnfData = new System.Numerics.Vector4(latestFrame.EnfFreqDev, latestFrame.EnfAmp, latestFrame.EnfRegion, latestFrame.EnfDrift)
                    };
                    renderer.UpdateBrainExtData(ref brainExt);
                    // RenderLatencyMs is read before this frame's Render call, so the HUD gets the
                    // latency the renderer last recorded, also added to the total pipeline figure.
                    latestFrame.LatRenderMs = renderer.RenderLatencyMs;
                    latestFrame.LatTotalPipelineMs += renderer.RenderLatencyMs;
                    renderer.UpdateHUD(latestFrame);
                    // While a VR session is flagged and OpenXR is ready, each frame goes to the
                    // headset instead of the window. Every BeginFrame is paired with an EndFrame,
                    // even when the runtime says not to render.
                    if (vrSessionActive && openXr != null && openXr.IsInitialized && dx12Renderer != null)
                    {
                        openXr.PollEvents();
                        if (openXr.IsSessionRunning)
                        {
                            openXr.WaitFrame();
                            openXr.BeginFrame();
                            if (openXr.ShouldRender)
                            {
                                EyePose[] eyes = openXr.LocateViews();
                                for (int eye = 0; eye < 2; eye++)
                                {
                                    System.Numerics.Vector3 position = eyes[eye].Position;
                                    System.Numerics.Quaternion orientation = eyes[eye].Orientation;
                                    // The field of view passed on is the larger of the horizontal
                                    // and vertical spans. For example left -0.8, right 0.8, up
                                    // 0.9, down -0.8 gives max(1.6, 1.7) = 1.7.
                                    float fov = Math.Max(Math.Abs(eyes[eye].FovRight - eyes[eye].FovLeft), Math.Abs(eyes[eye].FovUp - eyes[eye].FovDown));
                                    dx12Renderer.UpdateVRHeadPose(position, orientation, openXr.IPD, eye, fov);
                                    nint colorImage = openXr.AcquireColorImage(eye);
                                    // An eye is drawn and its image released only when a swapchain
                                    // image was acquired; a zero handle skips that eye.
                                    if (colorImage != IntPtr.Zero)
                                    {
                                        dx12Renderer.RenderToVRTexture(colorImage, openXr.EyeWidth, openXr.EyeHeight, elapsedSeconds);
                                        openXr.ReleaseColorImage(eye);
                                    }
                                }
                            }
                            openXr.EndFrame();
                        }
                        else
                        {
                            // The runtime stopped the session, so VR is turned off and this frame
                            // is drawn to the window instead.
                            vrSessionActive = false;
                            renderer.DisableVR();
                            renderer.Render(elapsedSeconds);
                        }
                    }
                    else
                    {
                        renderer.Render(elapsedSeconds);
                    }
                    // The HUD snapshot is updated after rendering, with this frame's data and
                    // render graph.
                    directorHud?.UpdateSnapshot(latestFrame, renderGraph, director, visionFeedback);
                }
                catch (Exception ex)
                {
                    DebugLogger.WriteCrash(ex, StringTable.StringResource1842());
                    break;
                }
            }
        }

        /// <summary>
        /// Audio capture stops first and the renderer is disposed last, after OpenXR, which was
        /// initialized with the renderer's device and command queue.
        /// </summary>
        public void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            DebugLogger.Info(StringTable.StringResource1843());
            audioBridge?.Stop();
            visionFeedback?.Dispose();
            musicBrain?.Dispose();
            directorHud?.Dispose();
            openXr?.Dispose();
            renderer?.Dispose();
        }
    }
}
