/*
 * Runs the music brain against a local PlanningServer on a free loopback port, found through
 * MUSICBRAIN_URL. Each test sets a goal, which comes back as a numbered plan. It then feeds state
 * and waits for the background evaluations, made every 20 ms, to move PlanIndex. WaitFor polls up
 * to 250 times at 20 ms, about five seconds, and returns the last check.
 */
using System.Net;
using System.Net.Sockets;
using MusicBrainServer;
using StageSimWASAPI;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>The music brain as the Director HUD and the main loop drive it, against the planning stand-in.</summary>
public class MusicBrainTests : IDisposable
{
    private readonly PlanningServer _server;
    private readonly MusicBrainAI _brain;

    public MusicBrainTests()
    {
        App.Startup.Initialize();
        string url = $"http://127.0.0.1:{MainWindowShell.FreePort()}/";
        _server = new PlanningServer(url);
        _server.Start();
        // The variable must be set before the brain is built, and being process-wide it also
        // reaches every MusicBrainAI made later.
        Environment.SetEnvironmentVariable("MUSICBRAIN_URL", url);
        _brain = new MusicBrainAI { IntervalMs = 20 };
        _brain.Start();
    }

    public void Dispose()
    {
        // The brain stops before the server, so its loop does not call a server that is already
        // gone.
        _brain.Dispose();
        _server.Stop();
    }


    private static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 250 && !condition(); i++)
            Thread.Sleep(20);
        return condition();
    }

    [Fact]
    public async Task TheLightingBrainsSectionsCarryTheGoalThroughToItsEnd()
    {
        var lighting = new LightingBrain();
        _brain.Enabled = true;
        await _brain.SetGoalAsync("from the intro to silence");
        // The first state from a fresh lighting brain meets step 1, while the goal itself is not
        // yet done.
        _brain.UpdateBrainState(lighting);
        Assert.True(WaitFor(() => _brain.PlanIndex == 1));
        Assert.False(_brain.GetLatestEvaluation().GoalDone);

        // Two seconds of silence, as the main loop feeds the lighting brain and the music brain.
        var analyzer = new AudioAnalyzer();
        var spectrum = new float[AudioAnalyzer.Bins];
        var hop = new float[480];
        // 200 hops of 10 ms each make two seconds, with an all-zero spectrum and a 480-sample
        // silent hop, and the time advances by 0.01 each hop.
        for (int i = 1; i <= 200; i++)
        {
            analyzer.Process(spectrum, hop, i * 0.01f);
            lighting.Update(analyzer, 0.01f);
            _brain.UpdateBrainState(lighting);
        }
        Assert.True(WaitFor(() => _brain.PlanIndex == 2));
        Assert.True(_brain.GetLatestEvaluation().GoalDone);
    }

    [Fact]
    public async Task AStepWaitsUntilTheStateMeetsTheLevelTheGoalNamed()
    {
        _brain.Enabled = true;
        await _brain.SetGoalAsync("build to high energy 0.9 and drop");
        Assert.Equal(new[] { 1, 2, 3 }, _brain.Plan.Select(s => s.Step));
        // The 0.9 named in the goal becomes the step condition "energy >= 0.90".
        Assert.Equal(new[] { "section in 1,4,7", "energy >= 0.90", "section in 2,5,8" }, _brain.Plan.Select(s => s.DoneWhen));

        // A build at mid energy meets the first step, not the second.
        _brain.SetState(3, "", 0.8f, 4, "", 0.5f);
        Assert.True(WaitFor(() => _brain.PlanIndex == 1));
        // Waiting another 200 ms, about ten evaluation intervals, shows the index stays put
        // instead of being slow to move.
        Thread.Sleep(200);
        Assert.Equal(1, _brain.PlanIndex);
        Assert.False(_brain.GetLatestEvaluation().StepDone);

        _brain.SetState(3, "", 0.8f, 4, "", 0.95f);
        Assert.True(WaitFor(() => _brain.PlanIndex == 2));
    }

    [Fact]
    public async Task TogglingTheBrainOffStopsEvaluations()
    {
        await _brain.SetGoalAsync("drop");
        // Turning the brain on and straight off leaves no evaluation within 300 ms; turning it on
        // again resumes them.
        _brain.Enabled = true;
        _brain.Enabled = false;
        _brain.SetState(0, "", 1f, 2, "", 0.9f);
        Thread.Sleep(300);
        Assert.Null(_brain.GetLatestEvaluation());
        Assert.Equal(0, _brain.PlanIndex);

        _brain.Enabled = true;
        Assert.True(WaitFor(() => _brain.PlanIndex == 1));
    }

    [Fact]
    public async Task SetGoalFailsWithAMessageWhenTheServerIsUnreachableOrCannotPlan()
    {
        // The server cannot plan this goal, so the error quotes it and the plan stays empty.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _brain.SetGoalAsync("make it nice"));
        Assert.Contains("make it nice", error.Message);
        Assert.Empty(_brain.Plan);

        // A fresh free port has nothing listening, so a new brain that reads this URL finds the
        // server unreachable.
        Environment.SetEnvironmentVariable("MUSICBRAIN_URL", $"http://127.0.0.1:{MainWindowShell.FreePort()}/");
        using var offline = new MusicBrainAI();
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => offline.SetGoalAsync("drop"));
        Assert.Contains("unreachable", error.Message);
        Assert.False(offline.IsConnected);
    }
}
