/*
 * Drives the main window's private ShellState through reflection: Open builds the state and its
 * form the way Main does, and the tests then fire its Shown, KeyDown, Idle, FormClosing and
 * mode-box handlers. The constructor starts a planning server and a model server on free loopback
 * ports and points environment variables at them. It also writes a one-second 440 Hz stereo float
 * WAV and sets the variable the capture reads. Every helper reads fields of the state object that
 * Open creates, so each test calls Open first. Dispose closes the form, stops both servers, clears
 * the capture variable and deletes the WAV.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;
using StageSimWASAPI;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>
/// The main window as Main builds it: its ShellState, with the stand-ins for the renderer, the
/// capture device, OpenXR and the model and planning servers (on loopback ports).
/// </summary>
[Collection("Audio capture")]
public class ShellTests : IDisposable
{
    /// <summary>
    /// This is looked up once from the program assembly. With throwOnError set, a renamed nested
    /// type fails when the class is first used rather than as a null further on.
    /// </summary>
    private static readonly Assembly Program = typeof(App.Startup).Assembly;
    private static readonly Type ShellType = Program.GetType("App.Launcher+ShellState", true);
    private readonly MusicBrainServer.PlanningServer planning;
    private readonly OllamaServer.Server vision;
    private readonly string wav;
    /// <summary>
    /// This is null until Open runs. Form and Dispose check it, so a test that fails before opening
    /// still cleans up.
    /// </summary>
    private object state;

    public ShellTests()
    {
        App.Startup.Initialize();
        // Each server gets its own free port, and its address is fixed before the server starts.
        string plans = $"http://127.0.0.1:{MainWindowShell.FreePort()}/";
        planning = new MusicBrainServer.PlanningServer(plans);
        planning.Start();
        // This is set in the constructor, before any Open, so the variable is already in place
        // when OnShown creates the parts.
        Environment.SetEnvironmentVariable("MUSICBRAIN_URL", plans);
        string model = $"http://127.0.0.1:{MainWindowShell.FreePort()}";
        vision = new OllamaServer.Server(model);
        Environment.SetEnvironmentVariable("OLLAMA_HOST", model);
        // A 440 Hz tone as the captured mix.
        wav = Path.Combine(Path.GetTempPath(), "shell-test-tone.wav");
        using (var writer = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
        {
            // One second of interleaved stereo: 48000 frames times 2 channels gives 96000 floats.
            var block = new float[48000 * 2];
            // i / 2 is integer division, so both channels of a frame get the same sample. For
            // example, i = 2 and i = 3 both use frame 1, at 1/48000 s.
            for (int i = 0; i < block.Length; i++) block[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000.0);
            writer.WriteSamples(block, 0, block.Length);
        }
        Environment.SetEnvironmentVariable("STAGESIM_CAPTURE_WAV", wav);
    }

    public void Dispose()
    {
        // Close raises FormClosing, which Open wired to OnFormClosing, so the parts stop as they
        // do when the window closes. A test such as the Esc one may already have disposed the
        // form.
        if (state != null && !Form.IsDisposed) Form.Close();
        Form?.Dispose();
        planning.Stop();
        vision.Dispose();
        Environment.SetEnvironmentVariable("STAGESIM_CAPTURE_WAV", null);
        File.Delete(wav);
    }


    /// <summary>
    /// GetField with no binding flags finds only public fields. A name that matches no public field
    /// returns null, and the call then throws.
    /// </summary>
    private T Get<T>(string field) => (T)ShellType.GetField(field).GetValue(state);
    private void Set(string field, object value) => ShellType.GetField(field).SetValue(state, value);
    /// <summary>
    /// The handler may be private, hence NonPublic. It is invoked with the form as sender, as the
    /// event wiring in Open does.
    /// </summary>
    private void Call(string handler, object args) => ShellType.GetMethod(handler, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(state, new[] { Form, args });
    private Form Form => state == null ? null : Get<Form>("mainForm");
    private DX12Renderer Renderer => Get<DX12Renderer>("dx12Renderer");
    private ComboBox Combo => Get<ComboBox>("modeSelector");

    /// <summary>
    /// This calls OnKeyDown directly, bypassing the message queue and window focus.
    /// </summary>
    private void Key(Keys key) => Call("OnKeyDown", new KeyEventArgs(key));
    /// <summary>Idles until n frames are drawn; the user32 stand-in's queue reads busy every other time.</summary>
    private int Frames(int n)
    {
        int start = Get<int>("frameCounter"), idles = 0;
        // The loop ends after n new frames or after 4n idles, whichever comes first, so a shell
        // that never draws still ends the loop; for n = 5 the cap is 20. The returned idle count
        // shows how many idles a frame took.
        while (Get<int>("frameCounter") < start + n && idles++ < 4 * n) { Call("OnIdle", EventArgs.Empty); Thread.Sleep(20); }
        return idles;
    }

    /// <summary>The ShellState and form as Main makes them, then the form shown.</summary>
    private void Open(string modeToLoad = null)
    {
        // nonPublic is true, so the type's non-public constructor can be used.
        state = Activator.CreateInstance(ShellType, true);
        // These are fields that Main fills before showing the window; OnShown and OnIdle read
        // them.
        Set("windowWidth", 1920); Set("windowHeight", 1080); Set("modeToLoad", modeToLoad);
        Set("spectrumBuffer", new float[1024]); Set("leftBuffer", new float[1024]); Set("rightBuffer", new float[1024]);
        Set("frameTimer", System.Diagnostics.Stopwatch.StartNew());
        var form = new Form { Width = 1920, Height = 1080, StartPosition = FormStartPosition.CenterScreen, KeyPreview = true };
        Set("mainForm", form);
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Top = 8, Left = 1700, Visible = false };
        Set("modeSelector", combo);
        // Each delegate is bound to this state by handler name, so the handlers run on this
        // instance. CreateDelegate throws if a name or signature stops matching.
        combo.SelectedIndexChanged += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), state, "OnModeSelected");
        form.Controls.Add(combo);
        form.Shown += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), state, "OnShown");
        form.KeyDown += (KeyEventHandler)Delegate.CreateDelegate(typeof(KeyEventHandler), state, "OnKeyDown");
        form.FormClosing += (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), state, "OnFormClosing");
        form.Show();
        // Shown is posted through the message queue rather than raised inside Show, so DoEvents
        // lets OnShown build the parts before the test reads them.
        Application.DoEvents();
    }

    /// <summary>A custom mode as the Mode Builder saves it, found by the start's mode scan.</summary>
    private static string WriteCustomMode(string name)
    {
        Directory.CreateDirectory(ModeBuilder.CustomDir);
        string path = Path.Combine(ModeBuilder.CustomDir, name + ".json");
        // The name is used both as the file name and as the Name key, and the mode scan at OnShown
        // picks the file up.
        File.WriteAllText(path, "{\"Name\":\"" + name + "\",\"Title\":\"Shell test\",\"Objects\":[{\"Shape\":\"\",\"Count\":2}]}");
        return path;
    }

    [Fact]
    public void TheModeGivenAtTheStartIsPickedWhenTheWindowOpens()
    {
        // With the table's blank prefix Main takes a whole argument as the mode's name.
        string name = "shelltestmain", json = WriteCustomMode(name);
        try
        {
            Open(modeToLoad: name);
            Assert.Equal(name, Renderer.CurrentModeKey);
            Assert.Equal(Renderer.ModeCount - 1, Renderer.CurrentModeIndex);   // custom modes are listed last
            Assert.Equal(Renderer.CurrentModeIndex, Combo.SelectedIndex);
        }
        finally
        {
            File.Delete(json);
            // ModeRegistry.Custom is shared by every test. Removing the entry and the generated
            // shader keeps other tests' mode counts unchanged.
            File.Delete(Path.Combine(ModeBuilder.GenDir, $"custom_{name}.hlsl"));
            ModeRegistry.Custom.Remove(name);
        }
    }

    [Fact]
    public void OnShownCreatesEveryPartAndFillsTheModeList()
    {
        Open();
        Assert.NotNull(Renderer);
        Assert.Same(Renderer, Get<IRenderer>("renderer"));
        Assert.NotNull(Get<DXRenderer.Hal.ComputeDispatcher>("computeDispatcher"));
        Assert.NotNull(Get<AudioBridge>("audioBridge"));
        Assert.NotNull(Get<VisualSmoother>("visualSmoother"));
        var director = Get<VisualDirectorBot>("director");
        var feedback = Get<OllamaVisionFeedback>("visionFeedback");
        // OnShown hands the same vision feedback object to the director.
        Assert.Same(feedback, director.VisionFeedback);
        Assert.NotNull(Get<LightingBrain>("lightingBrain"));
        Assert.NotNull(Get<MusicBrainAI>("musicBrain"));
        var hud = Get<DirectorHUD>("directorHud");
        Assert.False(hud.Visible);
        Assert.True(Get<OpenXRManager>("openXr").IsInitialized);
        // The box gets one item per renderer mode, and the selection starts on the first.
        Assert.Equal(Renderer.ModeCount, Combo.Items.Count);
        Assert.Equal(0, Combo.SelectedIndex);
        Assert.True(Combo.Visible);
    }

    [Fact]
    public void EachIdleDrawsAFrameAndPassesTheAnalysisOn()
    {
        Open();
        var bridge = Get<AudioBridge>("audioBridge");
        // This waits up to 100 × 20 ms = 2 s for the capture to analyse the tone, so the frames
        // drawn below carry a non-zero level.
        for (int i = 0; i < 100 && bridge.GetLatestFrame().Overall <= 0f; i++) Thread.Sleep(20);
        int before = Get<int>("frameCounter");
        Assert.True(Frames(5) <= 6);                            // one frame per idle, as the queue alternates
        Assert.Equal(before + 5, Get<int>("frameCounter"));
        var shown = MainWindowShell.Field<QuadBufferedVisuals.VisualFrame>(Renderer, "currentFrame");
        Assert.True(shown.Overall > 0f);                        // the tone's frame reached the renderer
        Assert.True(MainWindowShell.Field<AudioUBO>(Renderer, "audioData").Overall > 0f);
        // The whole-pipeline latency includes the render latency.
        Assert.True(shown.LatTotalPipelineMs >= shown.LatRenderMs);
    }

    /// <summary>
    /// Sequential layout keeps the fields in Xlib's key event order. IntPtr is used for the C long
    /// and pointer fields so the layout matches on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    private struct XKeyEvent
    {
        public int type; public IntPtr serial; public int send_event;
        public IntPtr display, window, root, subwindow, time;
        public int x, y, x_root, y_root; public uint state, keycode; public int same_screen;
    }
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern uint XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XKeyEvent e);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);

    /// <summary>A key press as the X server delivers it to the main window.</summary>
    private void SendKey(char keysym)
    {
        // This opens its own display connection and closes it after flushing. XFlush is needed
        // because XSendEvent only queues the request. For a lowercase letter the keysym equals its
        // character code, so a char converts directly.
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        var press = new XKeyEvent { type = 2, display = display, window = Form.Handle, same_screen = 1, keycode = XKeysymToKeycode(display, (IntPtr)keysym) };
        XSendEvent(display, Form.Handle, true, (IntPtr)1, ref press);
        XFlush(display);
        XCloseDisplay(display);
    }

    [Fact]
    public void TheIdleLoopDrawsFramesAndStillHandlesAKey()
    {
        Open();
        // Idle is a static event, so OnIdle is removed in finally; otherwise it would keep calling
        // this state in later tests.
        Application.Idle += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), state, "OnIdle");
        try
        {
            int start = Get<int>("frameCounter");
            // The message loop as Application.Run runs it in Main, until the window closes.
            using var stop = new System.Windows.Forms.Timer { Interval = 1500 };
            stop.Tick += (s, e) => { stop.Stop(); Form.Close(); };
            stop.Start();
            using var key = new System.Windows.Forms.Timer { Interval = 500 };
            key.Tick += (s, e) => { key.Stop(); SendKey('d'); };
            key.Start();
            Application.Run(Form);
            Assert.True(Get<int>("frameCounter") > start + 10, $"{Get<int>("frameCounter") - start} frames");
            // A single D press moves the director from its starting mode to Observe.
            Assert.Equal(VisualDirectorBot.DirectorMode.Observe, Get<VisualDirectorBot>("director").Mode);
        }
        finally { Application.Idle -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), state, "OnIdle"); }
    }

    [Fact]
    public void ModeKeysAndTheComboSwitchModesAndStayInStep()
    {
        Open();
        Key(Keys.M);
        Assert.Equal(1, Renderer.CurrentModeIndex);
        Assert.Equal(1, Combo.SelectedIndex);
        Key(Keys.N);
        Key(Keys.N);
        // From index 1, two presses of N wrap: 1 goes to 0, then 0 goes to the last index.
        Assert.Equal(Renderer.ModeCount - 1, Renderer.CurrentModeIndex);
        Assert.Equal(Renderer.CurrentModeIndex, Combo.SelectedIndex);
        // Setting SelectedIndex raises SelectedIndexChanged, and OnModeSelected turns that into a
        // mode switch.
        Combo.SelectedIndex = 3;
        Assert.Equal(3, Renderer.CurrentModeIndex);

        // Selections made from code while the shell syncs the box do not switch again.
        Set("suppressModeEvents", true);
        Combo.SelectedIndex = 5;
        Assert.Equal(3, Renderer.CurrentModeIndex);
        Set("suppressModeEvents", false);
    }

    [Fact]
    public void ToggleKeysReachTheirParts()
    {
        Open();
        var director = Get<VisualDirectorBot>("director");
        // From the start mode, repeated D presses cycle Observe, Off, Auto.
        Key(Keys.D); Assert.Equal(VisualDirectorBot.DirectorMode.Observe, director.Mode);
        Key(Keys.D); Assert.Equal(VisualDirectorBot.DirectorMode.Off, director.Mode);
        Key(Keys.D); Assert.Equal(VisualDirectorBot.DirectorMode.Auto, director.Mode);

        var feedback = Get<OllamaVisionFeedback>("visionFeedback");
        bool vision = feedback.Enabled;
        Key(Keys.O); Assert.NotEqual(vision, feedback.Enabled);
        var brain = Get<MusicBrainAI>("musicBrain");
        bool planning = brain.Enabled;
        Key(Keys.G); Assert.NotEqual(planning, brain.Enabled);
        bool vsync = Renderer.VSyncEnabled;
        Key(Keys.Y); Assert.NotEqual(vsync, Renderer.VSyncEnabled);

        Key(Keys.H); Assert.True(MainWindowShell.Field<bool>(Renderer, "hudVisible"));
        Key(Keys.P); Assert.True(MainWindowShell.Field<bool>(Renderer, "skiaOverlayEnabled"));
        // Right after the toggle there is only a line. The percentage appears once frames have
        // been measured.
        Key(Keys.K); Assert.NotNull(Renderer.GetValidatorHudLine());
        Frames(2);
        Assert.Contains("%", Renderer.GetValidatorHudLine());

        string log = Path.Combine(DebugLogger.LogDirectory, "rendering.log");
        // Crash lines are counted before the VR frames, so only new crashes fail the test.
        int crashes = File.ReadAllLines(log).Count(l => l.Contains("[CRASH]"));
        Key(Keys.V); Assert.True(Get<bool>("vrSessionActive"));
        Frames(3);                                               // both eyes into the headset's images
        Assert.Equal(crashes, File.ReadAllLines(log).Count(l => l.Contains("[CRASH]")));
        Key(Keys.V); Assert.False(Get<bool>("vrSessionActive"));

        long length = new FileInfo(log).Length;
        Key(Keys.A);
        // A must append to the rendering log.
        Assert.True(new FileInfo(log).Length > length);
        // F5 is only checked to run without throwing.
        Key(Keys.F5);
    }

    [Fact]
    public void WindowKeysOpenAndHideTheToolWindows()
    {
        Open();
        Key(Keys.B); Assert.True(Get<DirectorHUD>("directorHud").Visible);
        Key(Keys.C); Assert.False(Get<DirectorHUD>("directorHud").Visible);
        Key(Keys.C); Assert.True(Get<DirectorHUD>("directorHud").Visible);
        Get<DirectorHUD>("directorHud").Close();
        // Once the HUD has been closed and disposed, B must put a new HUD in the field rather than
        // reuse the disposed one.
        Key(Keys.B); Assert.False(Get<DirectorHUD>("directorHud").IsDisposed);

        Key(Keys.S); Assert.True(Get<GenerativeSettingsPanel>("generativeSettingsPanel").Visible);
        Key(Keys.S); Assert.False(Get<GenerativeSettingsPanel>("generativeSettingsPanel").Visible);
        Key(Keys.F8); Assert.True(Get<ModeBuilderEditor>("modeBuilderEditor").Visible);
        Key(Keys.F8); Assert.False(Get<ModeBuilderEditor>("modeBuilderEditor").Visible);
    }

    [Fact]
    public void GenerativeModeKeysReachTheRendererFirst()
    {
        Open();
        var settings = Renderer.GenSettings;
        bool graph = settings.GraphEnabled[0];
        Key(Keys.D1);
        Assert.Equal(graph, settings.GraphEnabled[0]);   // no generative pipelines, so nothing takes it

        // Setting the private IsInitialized makes the renderer take the generative keys first.
        typeof(DX12Renderer).GetField("IsInitialized", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Renderer, true);
        var director = Get<VisualDirectorBot>("director");
        Key(Keys.D1);
        Assert.NotEqual(graph, settings.GraphEnabled[0]);
        Key(Keys.D);                                      // the renderer's key, not the director's
        Assert.Equal(VisualDirectorBot.DirectorMode.Auto, director.Mode);
        Key(Keys.M);                                      // the shell's own keys still reach it
        Assert.Equal(1, Renderer.CurrentModeIndex);
    }

    [Fact]
    public void TheFrameDeltaIsClampedSoAStallMovesTimeAQuarterSecond()
    {
        Open();
        Frames(1);
        var director = Get<VisualDirectorBot>("director");
        float time = MainWindowShell.Field<float>(director, "_time");
        Set("previousElapsed", -100f);                    // as after a long stall
        Frames(1);
        Assert.Equal(time + 0.25f, MainWindowShell.Field<float>(director, "_time"), 3);
        // A backwards clock adds almost nothing, so the total stays at t + 0.25 to three decimals.
        Set("previousElapsed", 1e6f);                      // a clock that went backwards
        Frames(1);
        Assert.Equal(time + 0.2501f, MainWindowShell.Field<float>(director, "_time"), 3);
    }

    [Fact]
    public void EscClosesTheWindowAndClosingStopsEveryPart()
    {
        Open();
        Key(Keys.V);
        var bridge = Get<AudioBridge>("audioBridge");
        var hud = Get<DirectorHUD>("directorHud");
        var xr = Get<OpenXRManager>("openXr");
        Key(Keys.Escape);
        // Esc may dispose the form or only hide it, and either passes.
        Assert.True(Form.IsDisposed || !Form.Visible);
        Assert.True(hud.IsDisposed);
        Assert.False(xr.IsInitialized);
        // Planning must be either off or disconnected.
        Assert.False(Get<MusicBrainAI>("musicBrain").Enabled && Get<MusicBrainAI>("musicBrain").IsConnected);
        bridge.PollFrame();
        float overall = bridge.GetLatestFrame().Overall;
        Thread.Sleep(200);
        bridge.PollFrame();
        // Two polls 200 ms apart give the same level only when the capture has stopped delivering
        // audio.
        Assert.Equal(overall, bridge.GetLatestFrame().Overall);   // capture stopped
    }
}
