using System.Windows.Forms;
using StageSimWASAPI;
using Xunit;

namespace DXRenderer.Tests;

public class RendererTests : IDisposable
{
    readonly Form form = new Form { Width = 320, Height = 240 };

    public RendererTests() => App.Startup.Initialize();

    public void Dispose() => form.Dispose();

    [Fact]
    public void Smoke()
    {
        using var r = new DX12Renderer(form.Handle, 320, 240);
        for (int i = 0; i < 3; i++) r.Render(i * 0.016f);
        Assert.Equal(79, r.ModeCount);
    }
}
