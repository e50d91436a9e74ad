using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>
/// VR through OpenXRManager on the stand-in runtime (stubs/openxr) and DX12Renderer on the
/// Direct3D stand-in, driven as the main window drives them: Initialize on the renderer's device
/// and queue, V to begin, the per-frame calls, V to end.
/// </summary>
public class OpenXrTests : IDisposable
{
    private static readonly IntPtr Device = (IntPtr)0x1000, Queue = (IntPtr)0x2000;
    private readonly Form form = new Form { Width = 320, Height = 240 };

    public OpenXrTests() => App.Startup.Initialize();

    public void Dispose() => form.Dispose();

    private DX12Renderer Renderer()
    {
        ModeBuilder.Scan();
        return new DX12Renderer(form.Handle, 320, 240);
    }

    /// <summary>
    /// The runtime failures OpenXRManager logged while <paramref name="run"/> ran: with the blank
    /// string table such a line holds only the eye index, if any, and the result code.
    /// </summary>
    private static string[] LoggedRuntimeErrors(Action run)
    {
        string log = Path.Combine(DebugLogger.LogDirectory, "rendering.log");
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        run();
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        reader.BaseStream.Seek(start, SeekOrigin.Begin);
        return reader.ReadToEnd().Split('\n').Where(l => Regex.IsMatch(l.Trim(), @"\[ERROR\] \d?(Code\d+|\d{9,10})$")).ToArray();
    }

    [Fact]
    public void InitializeOnTheRenderersDeviceAndQueueMakesTheSessionAndEyeSwapchains()
    {
        using var dx12 = Renderer();
        using var xr = new OpenXRManager();

        Assert.True(xr.Initialize(dx12.NativeDevice, dx12.NativeCommandQueue));
        Assert.True(xr.IsInitialized);
        Assert.False(xr.IsSessionRunning);
        Assert.Equal(1024, xr.EyeWidth);
        Assert.Equal(1024, xr.EyeHeight);
    }

    [Fact]
    public void VBeginsTheSessionFramesRenderBothEyesAndVEndsIt()
    {
        using var dx12 = Renderer();
        using var xr = new OpenXRManager();
        Assert.True(xr.Initialize(dx12.NativeDevice, dx12.NativeCommandQueue));
        Assert.True(xr.BeginSession());
        var images = new HashSet<IntPtr>();

        var errors = LoggedRuntimeErrors(() =>
        {
            for (int frame = 0; frame < 4; frame++)
            {
                xr.PollEvents();
                Assert.True(xr.IsSessionRunning);
                xr.WaitFrame();
                xr.BeginFrame();
                Assert.True(xr.ShouldRender);
                EyePose[] eyes = xr.LocateViews();
                Assert.Equal(-0.032f, eyes[0].Position.X, 4);
                Assert.Equal(0.032f, eyes[1].Position.X, 4);
                Assert.Equal(Quaternion.Identity, eyes[0].Orientation);
                Assert.True(eyes[1].FovRight > eyes[1].FovLeft && eyes[1].FovUp > eyes[1].FovDown);
                for (int eye = 0; eye < 2; eye++)
                {
                    dx12.UpdateVRHeadPose(eyes[eye].Position, eyes[eye].Orientation, xr.IPD, eye, eyes[eye].FovRight - eyes[eye].FovLeft);
                    IntPtr image = xr.AcquireColorImage(eye);
                    Assert.NotEqual(IntPtr.Zero, image);
                    images.Add(image);
                    dx12.RenderToVRTexture(image, xr.EyeWidth, xr.EyeHeight, frame / 90f);
                    xr.ReleaseColorImage(eye);
                }
                xr.EndFrame();
            }
        });

        Assert.Empty(errors);
        Assert.Equal(0.064f, xr.IPD, 4);
        Assert.Equal(6, images.Count);   // three images per eye, taken in turn
        Assert.True(dx12.VRActive);
        xr.EndSession();
        dx12.DisableVR();
        Assert.False(xr.IsSessionRunning);
        Assert.False(dx12.VRActive);
        Assert.True(xr.BeginSession());  // V again starts a new session
    }

    [Fact]
    public void AFrameBegunOverOneLeftUnendedIsStillEnded()
    {
        using var dx12 = Renderer();
        using var xr = new OpenXRManager();
        Assert.True(xr.Initialize(dx12.NativeDevice, dx12.NativeCommandQueue));
        Assert.True(xr.BeginSession());
        xr.WaitFrame();
        xr.BeginFrame();
        Environment.SetEnvironmentVariable("XR_STANDIN_FAIL", "xrEndFrame");
        try
        {
            xr.EndFrame();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XR_STANDIN_FAIL", null);
        }

        // The runtime discards the unended frame and begins this one with a success code.
        xr.WaitFrame();
        xr.BeginFrame();
        Assert.True(MainWindowShell.Field<bool>(xr, "frameBegun"));
    }

    [Fact]
    public void AZeroDeviceIsRefusedAndNoSessionCanBegin()
    {
        using var xr = new OpenXRManager();

        Assert.False(xr.Initialize(IntPtr.Zero, Queue));
        Assert.False(xr.IsInitialized);
        Assert.False(xr.BeginSession());
    }

    [Fact]
    public void AFailedStepLeavesWhatWasMadeForDisposeToRelease()
    {
        var xr = new OpenXRManager();
        Environment.SetEnvironmentVariable("XR_STANDIN_FAIL", "xrCreateSwapchain");
        try
        {
            Assert.False(xr.Initialize(Device, Queue));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XR_STANDIN_FAIL", null);
        }
        Assert.False(xr.IsInitialized);
        xr.Dispose();

        // The runtime holds one instance at a time, so a new one is made only once Dispose has
        // destroyed the instance, session and space the failed start left behind.
        using var again = new OpenXRManager();
        Assert.True(again.Initialize(Device, Queue));
    }
}
