/*
 * Checks the vision analyzer against real WinForms windows. Show opens a solid-colored window at a
 * given place and pumps messages so it paints. Each test then builds an analyzer on the window
 * handle and reads the tuple Analyze returns: brightness first, motion second and contrast third.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>The fast vision analysis of a real window on the X server the tests run under.</summary>
public class FastVisionTests
{
    private static Form Show(Color color, int x, int y)
    {
        // The manual start position puts each window where the test asks, so the black and white
        // windows of the first test sit apart.
        var form = new Form { BackColor = color, StartPosition = FormStartPosition.Manual, Location = new Point(x, y), ClientSize = new Size(320, 180) };
        form.Show();
        Pump();
        return form;
    }

    private static void Pump()
    {
        // Thirty rounds of DoEvents with 10 ms sleeps give the window about 300 ms to show and
        // paint before it is analyzed.
        for (int i = 0; i < 30; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void AnalyzeReturnsTheBrightnessOfWhatEachWindowShows()
    {
        using var black = Show(Color.Black, 40, 40);
        using var white = Show(Color.White, 420, 260);

        var (dark, _, _) = new FastVisionAnalyzer(black.Handle).Analyze();
        var (bright, _, contrast) = new FastVisionAnalyzer(white.Handle).Analyze();

        Assert.InRange(dark, 0f, 0.05f);
        Assert.InRange(bright, 0.95f, 1f);
        Assert.InRange(contrast, 0f, 0.05f);
    }

    [Fact]
    public void MotionIsZeroOnTheFirstFrameAndFullWhenThePictureChanges()
    {
        using var form = Show(Color.Black, 60, 60);
        var analyzer = new FastVisionAnalyzer(form.Handle);

        // The first call has no earlier frame, so motion is 0. The change to white reads as 1, and
        // the next call on the same picture reads 0 again, so each call compares against the frame
        // of the call before it.
        Assert.Equal(0f, analyzer.Analyze().motion);
        form.BackColor = Color.White;
        form.Refresh();
        Pump();
        Assert.Equal(1f, analyzer.Analyze().motion);
        Assert.Equal(0f, analyzer.Analyze().motion);
    }

    [Fact]
    public void AClosedWindowGivesNeutralValues()
    {
        // The handle is kept past Dispose so the analyzer is given a window that no longer exists.
        var form = Show(Color.White, 80, 80);
        var handle = form.Handle;
        form.Dispose();
        Pump();

        Assert.Equal((0.5f, 0f, 0.5f), new FastVisionAnalyzer(handle).Analyze());
    }
}
