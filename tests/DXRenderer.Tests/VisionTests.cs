/*
 * Runs the vision feedback against a local model server on a free loopback port while it captures
 * a borderless 320×180 window that the tests paint black or white. Start wires the feedback to a
 * director as startup does. Frames repeats the main loop's per-frame calls until a condition holds
 * or time runs out, pumping window messages so repaints land. The tests cover observations, the
 * toggle, graph generation and clearing, applying proposed parameters, an unreachable server, and
 * CheckGraph's checks of a reply against the manifest and a mode's constraints.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace DXRenderer.Tests;

/// <summary>Its windows are captured from the screen, so no other test's window may cover them.</summary>
[CollectionDefinition("screen capture", DisableParallelization = true)]
public class ScreenCaptureCollection { }

/// <summary>
/// Vision feedback against the model server's stand-in on a loopback port, driven as the main
/// window and the Director HUD drive it.
/// </summary>
[Collection("screen capture")]
public class VisionTests : IDisposable
{
    private readonly OllamaServer.Server _server;
    private readonly Form _window;

    public VisionTests()
    {
        App.Startup.Initialize();
        string address = "http://127.0.0.1:" + MainWindowShell.FreePort();
        _server = new OllamaServer.Server(address);
        // This is set before any feedback is created, so each Start talks to this server; the
        // unreachable-server test overrides it.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", address);
        // The window has no border and sits at a fixed spot, so the captured area is only the
        // coloured client area.
        _window = new Form { BackColor = Color.Black, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), ClientSize = new Size(320, 180) };
        _window.Show();
    }

    public void Dispose()
    {
        _window.Dispose();
        _server.Dispose();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", null);
    }


    /// <summary>As Program.cs builds it, with the table's blank strings, a short interval and the director's profiles.</summary>
    private OllamaVisionFeedback Start(VisualDirectorBot director)
    {
        var vision = new OllamaVisionFeedback(_window.Handle, "", null, 0.1f, "");
        vision.Start();
        // The links go both ways: the director reads the feedback, and the feedback adjusts the
        // director's adaptive profiles.
        director.VisionFeedback = vision;
        vision.AdaptiveProfiles = director.AdaptiveProfiles;
        return vision;
    }

    /// <summary>Runs frames as the main loop does until the condition holds.</summary>
    private bool Frames(OllamaVisionFeedback vision, VisualDirectorBot director, Func<bool> done, int ms = 15000, string mode = "")
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms)
        {
            // DoEvents keeps the window painted for the screen capture.
            Application.DoEvents();
            director.CurrentModeName = mode;
            // The context is refreshed every frame with the current mode and the director's mood.
            vision.UpdatePipelineContext(mode, director.Mood.ToString(), 120f, 0.5f, 1);
            // Compose with an empty frame and a 16 ms step lets the director take in what the
            // feedback produced, such as a new graph.
            director.Compose(default(VisualFrame), 0.016f);
            if (done()) return true;
            Thread.Sleep(15);
        }
        return false;
    }

    private void Paint(Color color)
    {
        _window.BackColor = color;
        // Refresh repaints at once, so the next capture sees the new colour.
        _window.Refresh();
        Application.DoEvents();
    }

    [Fact]
    public void ADarkAndABrightWindowGiveDifferentObservations()
    {
        var director = new VisualDirectorBot();
        using var vision = Start(director);
        Assert.True(Frames(vision, director, () => vision.VisionObservation.StartsWith("dark")));
        Assert.True(vision.IsConnected);
        float darkEnergy = vision.VisualEnergy, darkMood = vision.VisualMood;
        Assert.True(vision.FastBrightness < 0.1f);

        Paint(Color.White);
        Assert.True(Frames(vision, director, () => vision.VisionObservation.StartsWith("bright")));
        Assert.True(vision.VisualEnergy > darkEnergy + 0.3f);
        Assert.True(vision.VisualMood > darkMood);
        Assert.True(vision.FastBrightness > 0.9f);
    }

    [Fact]
    public void TheToggleStopsAndStartsTheRequests()
    {
        var director = new VisualDirectorBot();
        using var vision = Start(director);
        Assert.True(Frames(vision, director, () => vision.VisionObservation.StartsWith("dark")));

        vision.Enabled = !vision.Enabled;   // O
        // The 300 ms pause lets a request already in flight finish before the window turns white.
        // The 1.5 s run must then see no change from dark.
        Thread.Sleep(300);
        Paint(Color.White);
        Assert.False(Frames(vision, director, () => !vision.VisionObservation.StartsWith("dark"), 1500));

        vision.Enabled = !vision.Enabled;
        Assert.True(Frames(vision, director, () => vision.VisionObservation.StartsWith("bright")));
    }

    [Fact]
    public void GenerateGivesTheDirectorACheckedGraph()
    {
        var director = new VisualDirectorBot();
        using var vision = Start(director);
        // Periodic requests are turned off, so only the generate request is sent.
        vision.Enabled = false;
        var before = director.Graph;

        vision.RequestGenerate();   // GENERATE
        Assert.True(Frames(vision, director, () => director.Graph != before));

        var passes = director.Graph.Tick(new VisualEvalState(), director.Mood);
        // There must be exactly one full-screen pass, and its shader must be a mode listed in the
        // manifest.
        var frame = Assert.Single(passes.OfType<FullscreenPassNode>());
        Assert.Contains(frame.ShaderName, ShaderConstraintManifest.ValidModes);
        Assert.Contains(passes, p => p is ParticlePassNode);
        Assert.StartsWith("graph ", vision.Graph.LastSuggestion);
    }

    [Fact]
    public void ClearRemovesTheCurves()
    {
        var director = new VisualDirectorBot();
        using var vision = Start(director);
        Assert.True(Frames(vision, director, () => vision.Graph.TotalKeyframeCount >= 2));
        Assert.True(vision.Graph.ActiveCurveCount > 0);

        vision.Enabled = false;
        // Requests stop before the clear, so no new reply adds keyframes after it. The 300 ms of
        // frames let the clear take effect.
        Thread.Sleep(300);
        vision.ClearAdjustments();   // CLEAR
        Frames(vision, director, () => false, 300);
        Assert.Equal(0, vision.Graph.ActiveCurveCount);
        Assert.Equal(0, vision.Graph.TotalKeyframeCount);
    }

    [Fact]
    public void ProposedParametersReachTheProfileOnlyWhenApplied()
    {
        var director = new VisualDirectorBot();
        // A mode without registered constraints is manual; these bound the brightness key.
        string brightness = App.Text.StringTable.StringResource14();
        // This bounds the brightness key to 0.2–0.9 for plasma, so the profile has constraints
        // while the mode stays manual.
        director.AdaptiveProfiles.GetOrCreateProfile("plasma").Constraints = new ProfileConstraints("plasma").Bound(brightness, 0.2f, 0.9f);
        using var vision = Start(director);
        Assert.True(Frames(vision, director, () => vision.Graph.TotalKeyframeCount >= 2, mode: "plasma"));
        Assert.False(vision.IsCurrentModeAutonomous);
        // Before AutoApply, proposals become curves, but the profile keeps 0.5.
        Assert.Equal(0.5f, director.AdaptiveProfiles.GetCurrentParams().Brightness);

        vision.AutoApply = true;
        // The dark window makes the stand-in propose the top of the range.
        Assert.True(Frames(vision, director, () => director.AdaptiveProfiles.GetCurrentParams().Brightness > 0.6f, mode: "plasma"));
        // The applied value must stay within the bound's upper limit.
        Assert.True(director.AdaptiveProfiles.GetCurrentParams().Brightness <= 0.9f);
    }

    [Fact]
    public void AnUnreachableServerLeavesItDisconnected()
    {
        // No server listens on a freshly chosen free port, so every request fails.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", "http://127.0.0.1:" + MainWindowShell.FreePort());
        var director = new VisualDirectorBot();
        using var vision = Start(director);
        vision.RequestGenerate();
        Frames(vision, director, () => false, 1000);

        Assert.False(vision.IsConnected);
        Assert.Equal("", vision.VisionObservation);
        Assert.Equal(0, vision.Graph.ActiveCurveCount);
    }

    /// <summary>
    /// Reply replaces CONDITION, TYPE and FRAME, and every ring_decay, both the check key and its
    /// expression. For example, key "ring_glow" gives "ring_glow": "ring_glow&gt;=0.5".
    /// </summary>
    private const string Node = """{ "Name": "n", "Checks": { "ring_decay": "ring_decay>=CONDITION" }, "Actions": [ { "$type": "TYPE", "Name": "a", "ShaderName": "FRAME" } ] }""";

    private static string Reply(string condition = "0.5", string type = "FullscreenPassNode", string frame = "plasma", string key = "ring_decay")
        => """{ "Name": "g", "EdgeChance": 0.1, "Nodes": [ """ + Node.Replace("CONDITION", condition).Replace("TYPE", type).Replace("FRAME", frame).Replace("ring_decay", key) + " ] }";

    [Fact]
    public void GeneratedGraphsAreCheckedAgainstTheManifestAndTheModesConstraints()
    {
        Assert.NotNull(OllamaVisionFeedback.CheckGraph(Reply(), null, out _));
        Assert.Null(OllamaVisionFeedback.CheckGraph(Reply(type: "LaserPassNode"), null, out var problem));
        Assert.StartsWith("not the schema", problem);
        Assert.Null(OllamaVisionFeedback.CheckGraph(Reply(key: "ring_glow"), null, out problem));
        Assert.StartsWith("unknown metric key", problem);
        Assert.Null(OllamaVisionFeedback.CheckGraph(Reply(frame: "ocean"), null, out problem));
        Assert.StartsWith("unknown frame", problem);
        Assert.Null(OllamaVisionFeedback.CheckGraph("""{ "Name": "g", "Nodes": [] }""", null, out problem));
        Assert.Equal("no nodes", problem);

        var constraints = new ProfileConstraints("plasma").Bound("ring_decay", 0.2f, 0.6f);
        // With ring_decay bounded to 0.2–0.6, a reply threshold of 0.9 is clamped into range:
        // ring_decay>=0.9 comes back as ring_decay>=0.6.
        var graph = OllamaVisionFeedback.CheckGraph(Reply("0.9"), constraints, out _);
        Assert.Equal("ring_decay>=0.6", graph.Nodes[0].Checks["ring_decay"]);
        // A locked key rejects the whole graph rather than clamping it.
        Assert.Null(OllamaVisionFeedback.CheckGraph(Reply(), constraints.Lock("ring_decay"), out problem));
        Assert.StartsWith("locked key", problem);
    }
}
