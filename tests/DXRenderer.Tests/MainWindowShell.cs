using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DXRenderer.Tests;

/// <summary>
/// The main window's state (Program.cs) as the tool-window tests use it: its fields are set as
/// OnShown sets them, and its key handler opens the windows (B, S, F8) with the callbacks it passes.
/// </summary>
sealed class MainWindowShell
{
    static readonly Type StateType = typeof(App.Launcher).GetNestedType("ShellState", BindingFlags.NonPublic)!;
    readonly object state = Activator.CreateInstance(StateType, true)!;

    public object? this[string field]
    {
        get => StateType.GetField(field)!.GetValue(state);
        set => StateType.GetField(field)!.SetValue(state, value);
    }

    public void Key(Keys key) =>
        StateType.GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(state, new object?[] { null, new KeyEventArgs(key) });

    /// <summary>The renderer with the mode combo filled from it, as OnShown leaves them.</summary>
    public ComboBox UseRenderer(DX12Renderer renderer)
    {
        this["renderer"] = this["dx12Renderer"] = renderer;
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 0; i < renderer.ModeCount; i++)
            combo.Items.Add(i + 1 + App.Text.StringTable.StringResource429() + renderer.GetModeName(i));
        combo.SelectedIndex = 0;
        this["modeSelector"] = combo;
        return combo;
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>Calls a protected event raiser (OnScroll, OnKeyDown...) as the control's own input would.</summary>
    public static void Raise(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)!.Invoke(control, new object[] { e });

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(c => c.Text == text);

    /// <summary>Runs an action that opens a modal dialog, and answers the dialog from a timer once it shows.</summary>
    public static void AnswerDialog(Action open, Action<Form> answer)
    {
        bool answered = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
            if (dialog == null) return;
            timer.Stop();
            answered = true;
            answer(dialog);
        };
        timer.Start();
        open();
        Assert.True(answered);
    }

    /// <summary>Pumps the window messages until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> done, int ms = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
