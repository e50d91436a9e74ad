/*
 * The director HUD is opened through the main window shell's B key over a real Form. It is wired
 * to a director, vision feedback and a music brain set up as on startup, with a planning server
 * and a vision server on free loopback ports. Environment variables hold those addresses, and
 * Dispose clears them. Tests reach private HUD controls by field name or button text. Frames pumps
 * the UI, feeding the vision context and the HUD snapshot each pass, until a condition holds or
 * time runs out. The vision server is created only when a test asks for it, so the other tests see
 * it as waiting.
 */
using System.Drawing;
using System.Windows.Forms;
using MusicBrainServer;
using StageSimWASAPI;
using Xunit;
using static DXRenderer.Tests.MainWindowShell;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace DXRenderer.Tests;

/// <summary>
/// The Director HUD as B opens it, over the main window's director, vision feedback and music brain,
/// with the model and planning servers' stand-ins on loopback ports. The vision server starts only
/// when a test asks for it.
/// </summary>
public class DirectorHudTests : IDisposable
{
    readonly Form main = new Form { BackColor = Color.Black, StartPosition = FormStartPosition.Manual, Location = new Point(600, 100), ClientSize = new Size(320, 180) };
    /// <summary>
    /// The address is reserved here, but nothing listens on it until StartVisionServer runs.
    /// </summary>
    readonly string visionAddress = "http://127.0.0.1:" + FreePort();
    readonly PlanningServer planner;
    readonly VisualDirectorBot director;
    readonly OllamaVisionFeedback vision;
    readonly MusicBrainAI brain;
    readonly DirectorHUD hud;
    OllamaServer.Server? visionServer;

    public DirectorHudTests()
    {
        App.Startup.Initialize();
        main.Show();
        string planAddress = $"http://127.0.0.1:{FreePort()}/";
        planner = new PlanningServer(planAddress);
        planner.Start();
        // Both variables are set before the brain and vision feedback are created.
        Environment.SetEnvironmentVariable("MUSICBRAIN_URL", planAddress);
        Environment.SetEnvironmentVariable("OLLAMA_HOST", visionAddress);

        // As OnShown makes them, with shorter intervals.
        director = new VisualDirectorBot();
        vision = new OllamaVisionFeedback(main.Handle, "", null, 0.1f, "");
        vision.Start();
        director.VisionFeedback = vision;
        // The director and the vision feedback share one adaptive profile manager, so
        // vision-driven changes reach the director's profiles.
        vision.AdaptiveProfiles = director.AdaptiveProfiles;
        brain = new MusicBrainAI { IntervalMs = 20 };
        brain.Start();
        // The shell takes the components by field name. Pressing B builds the HUD and stores it
        // under "directorHud".
        var shell = new MainWindowShell { ["director"] = director, ["visionFeedback"] = vision, ["musicBrain"] = brain };
        shell.Key(Keys.B);
        hud = (DirectorHUD)shell["directorHud"]!;
        Assert.True(hud.Visible);
    }

    public void Dispose()
    {
        // The HUD goes first, before the brain and vision it reads, and the environment variables
        // are cleared last.
        hud.Dispose();
        brain.Dispose();
        vision.Dispose();
        planner.Stop();
        visionServer?.Dispose();
        main.Dispose();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", null);
        Environment.SetEnvironmentVariable("MUSICBRAIN_URL", null);
    }

    T F<T>(string name) => Field<T>(hud, name);
    /// <summary>
    /// Buttons are found by their current text, and some labels change. After connecting, for
    /// example, the vision toggle reads "VISION ON".
    /// </summary>
    void Click(string text) => Find<Button>(hud, text).PerformClick();

    /// <summary>
    /// Sends the goal as the window's thread does: under a context that posts to the window, so the
    /// planning continues on its thread. (Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that first made one, which in a test run is not this one.)
    /// </summary>
    void OnWindowThread(Action send)
    {
        var context = SynchronizationContext.Current;
        // The previous context is restored in finally, so the test thread is left as it was even
        // if send throws.
        SynchronizationContext.SetSynchronizationContext(new WindowContext(hud));
        try { send(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    sealed class WindowContext(Control window) : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden. Awaited continuations are marshalled onto the HUD's thread
        /// through BeginInvoke.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => window.BeginInvoke(callback, state);
    }

    string Log => F<RichTextBox>("_agentLog").Text;

    /// <summary>Runs frames as the main loop does, the HUD's snapshot last, until the condition holds.</summary>
    bool Frames(Func<bool> done, VisualFrame frame = default, int ms = 10000) => Pump(() =>
    {
        vision.UpdatePipelineContext("", director.Mood.ToString(), frame.BPM, frame.Overall, frame.Section);
        hud.UpdateSnapshot(frame, director.Compose(frame, 0.016f), director, vision);
        return done();
    }, ms);

    void StartVisionServer() => visionServer = new OllamaServer.Server(visionAddress);

    [Fact]
    public void ModeButtonsSetTheDirectorsModeAndTheHeader()
    {
        var header = F<Label>("_headerLabel");
        // The clicks end on Auto, which leaves the director in the mode it began with.
        foreach (var (button, mode) in new[] { ("OBSERVE", VisualDirectorBot.DirectorMode.Observe), ("OFF", VisualDirectorBot.DirectorMode.Off), ("AUTO", VisualDirectorBot.DirectorMode.Auto) })
        {
            Click(button);
            Assert.Equal(mode, director.Mode);
            Assert.Equal(director.ModeLabel, header.Text);
        }
    }

    [Fact]
    public void EveryButtonAndTheGoalBoxLieInsideTheWindow()
    {
        // Each control's rectangle is mapped to the HUD's client coordinates. The control's text
        // is the failure message.
        foreach (var control in All(hud).Where(c => c is Button || c is TextBox))
            Assert.True(hud.ClientRectangle.Contains(hud.RectangleToClient(control.RectangleToScreen(control.ClientRectangle))), control.Text);
    }

    [Fact]
    public void EachMoodButtonSetsItsMoodAndIsHighlighted()
    {
        var buttons = F<FlowLayoutPanel>("_moodPanel").Controls.Cast<Button>().ToList();
        // There is one button per MoodPreset, and each button's Tag holds its preset.
        Assert.Equal(Enum.GetValues(typeof(VisualDirectorBot.MoodPreset)).Length, buttons.Count);
        foreach (var button in buttons.AsEnumerable().Reverse())
        {
            button.PerformClick();
            Assert.Equal((VisualDirectorBot.MoodPreset)button.Tag, director.Mood);
            // Exactly one button, the one just clicked, carries the highlight color 30, 60, 90.
            Assert.Equal(new[] { button }, buttons.Where(b => b.BackColor.ToArgb() == Color.FromArgb(30, 60, 90).ToArgb()));
        }
    }

    [Fact]
    public void VisionAndBrainButtonsToggleAndShowOffWaitOn()
    {
        var visionButton = F<Button>("_btnOllamaToggle");
        var brainButton = F<Button>("_btnBrainToggle");
        // WAIT means enabled but with no server to reach yet.
        Assert.Equal("VISION WAIT", visionButton.Text);   // enabled, no server yet
        Assert.Equal("BRAIN OFF", brainButton.Text);

        visionButton.PerformClick();
        Assert.False(vision.Enabled);
        Assert.Equal("VISION OFF", visionButton.Text);
        visionButton.PerformClick();
        Assert.Equal("VISION WAIT", visionButton.Text);
        StartVisionServer();
        // The label refreshes only through snapshots, so the frames must run before the text
        // changes.
        Assert.True(Frames(() => visionButton.Text == "VISION ON"));
        Assert.True(vision.IsConnected);

        brainButton.PerformClick();
        Assert.True(brain.Enabled);
        Assert.Equal("BRAIN WAIT", brainButton.Text);
        F<TextBox>("_goalInput").Text = "drop";
        OnWindowThread(() => Click("SEND"));
        // A planned goal is what moves the brain from WAIT to ON.
        Assert.True(Frames(() => brainButton.Text == "BRAIN ON"));
        brainButton.PerformClick();
        Assert.False(brain.Enabled);
        Assert.Equal("BRAIN OFF", brainButton.Text);
    }

    [Fact]
    public void GenerateAndClearReachTheVisionFeedback()
    {
        StartVisionServer();
        // Waits until the vision server's replies have produced curves, so GENERATE has a live
        // connection.
        Assert.True(Frames(() => vision.Graph.ActiveCurveCount > 0));
        var before = director.Graph;

        Click("GENERATE");
        Assert.Contains("Full shader generation requested", Log);
        Assert.True(Frames(() => director.Graph != before));
        Assert.StartsWith("graph ", vision.Graph.LastSuggestion);

        // At this point the toggle reads "VISION ON", and clicking it turns vision off before the
        // clear.
        Click("VISION ON");
        Thread.Sleep(300);   // a request in flight lands before the clear
        Frames(() => false, ms: 100);
        Click("CLEAR");
        Assert.Contains("Ollama adjustments cleared", Log);
        Frames(() => false, ms: 300);
        // After CLEAR, the curves are gone and the last suggestion is empty.
        Assert.Equal(0, vision.Graph.ActiveCurveCount);
        Assert.Equal("", vision.Graph.LastSuggestion);
    }

    [Fact]
    public void AGoalIsPlannedWithTheBrainAndThePlanAndEvaluationsAreLogged()
    {
        Assert.Contains("AI Director HUD Online", Log);   // written as the window is built
        var goal = F<TextBox>("_goalInput");
        goal.Text = "build to high energy 0.9 and drop";
        // Raise calls the text box's OnKeyDown with Enter, the same path as pressing Enter.
        OnWindowThread(() => Raise(goal, "OnKeyDown", new KeyEventArgs(Keys.Enter)));
        hud.Log("logged while planning");
        Assert.Equal("", goal.Text);
        Assert.True(brain.Enabled);   // sending a goal turns the brain on
        Assert.True(Frames(() => Log.Contains("Plan (3 steps):")));
        Assert.Contains("Enabled brain automatically.", Log);
        Assert.Contains("Goal: build to high energy 0.9 and drop", Log);
        Assert.Contains("when section in 1,4,7", Log);
        Assert.DoesNotContain("Planning...", Log);
        // A line logged mid-plan keeps its bracketed prefix and newline. The "Planning..."
        // placeholder is removed once the plan arrives.
        Assert.Contains("] logged while planning\n", Log);

        // A build meets the first step; its evaluation is logged once, as the snapshot sees it.
        brain.SetState(3, "", 0.8f, 4, "", 0.5f);
        // Meeting the first step moves the plan index from 0 to 1.
        Assert.True(Frames(() => brain.PlanIndex == 1));
        string suggestion = brain.GetLatestEvaluation().Suggestion;
        Assert.True(Frames(() => Log.Contains("[DarkRoomJukeBox] " + suggestion)));
        Frames(() => false, ms: 200);
        // Many snapshots pass after the evaluation, but its line appears only once.
        Assert.Single(Log.Split('\n'), line => line == "[DarkRoomJukeBox] " + suggestion);
        Assert.Contains("Step 1/3", F<Label>("_feedbackLabel").Text);
    }

    [Fact]
    public void AnEmptyGoalIsIgnoredAndAGoalThatCannotBePlannedLogsTheError()
    {
        var goal = F<TextBox>("_goalInput");
        string before = Log;
        goal.Text = "   ";
        // Clicked without the window context, because a blank goal starts no asynchronous work.
        Click("SEND");
        Assert.Equal(before, Log);
        Assert.False(brain.Enabled);

        goal.Text = "make it nice";
        OnWindowThread(() => Click("SEND"));
        // The planner cannot plan this goal. The error quotes the goal text, and no plan is
        // stored.
        Assert.True(Frames(() => Log.Contains("[BRAIN] Error: ")));
        Assert.Contains("make it nice", Log.Substring(Log.IndexOf("[BRAIN] Error: ")));
        Assert.Equal(0, brain.PlanCount);
    }

    [Fact]
    public void TheSnapshotShowsTheAudioDirectorAndFeedbackPanels()
    {
        // Section 2 is labelled DROP_A, and Band1 shows as the first figure in the Bands row.
        var frame = new VisualFrame { Section = 2, BPM = 128f, BeatIntensity = 0.5f, Band1 = 0.25f };
        director.Mood = VisualDirectorBot.MoodPreset.Chaos;
        Frames(() => true, frame);
        Assert.Contains("SECT  DROP_A", F<Label>("_audioLabel").Text);
        Assert.Contains("BPM   128", F<Label>("_audioLabel").Text);
        Assert.Contains("Bands 0.25 /", F<Label>("_audioLabel").Text);
        Assert.Contains("State PLAY", F<Label>("_audioLabel").Text);
        Assert.Contains("Mode  Auto", F<Label>("_directorLabel").Text);
        Assert.Contains("Mood  Chaos", F<Label>("_directorLabel").Text);
        Assert.Contains("Vision  OFFLINE", F<Label>("_feedbackLabel").Text);
        Assert.Contains("Brain  OFF: ", F<Label>("_feedbackLabel").Text);

        // Section 11 has no name, so it is shown as "?". IsSilent = 1 switches the state row to
        // SILENCE.
        Frames(() => true, new VisualFrame { Section = 11, IsSilent = 1 });
        Assert.Contains("SECT  ?", F<Label>("_audioLabel").Text);
        Assert.Contains("State SILENCE", F<Label>("_audioLabel").Text);
    }
}
