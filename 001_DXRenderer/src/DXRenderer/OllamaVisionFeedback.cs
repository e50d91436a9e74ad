using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using App.Text;

namespace DXRenderer;

/// <summary>
/// Watches the window with a vision model served over Ollama's HTTP API: every interval while
/// enabled it sends a picture of the window with the pipeline's state, and turns the reply into
/// the Visual* values, the observation and parameter curves applied through the shared
/// AdaptiveProfileManager. The server's address comes from OLLAMA_HOST (default this machine's
/// port 11434). Replies are taken over on the UI thread in UpdatePipelineContext.
/// </summary>
public class OllamaVisionFeedback : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct ClientRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    static extern bool GetClientRect(IntPtr hWnd, ref ClientRect lpRect);

    [DllImport("user32.dll")]
    static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

    private const string ReplyTemplate = "{\"energy\": 0.0, \"mood\": 0.0, \"color_balance\": 0.0, \"complexity\": 0.0, \"satisfaction\": 0.0, \"confidence\": 0.0, \"observation\": \"one sentence\", \"params\": {}}";

    private readonly IntPtr _hwnd;
    private readonly string _model;
    private readonly string _host;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    private readonly string? _system;
    private readonly TimeSpan _interval;
    private readonly FastVisionAnalyzer _fast;
    private readonly Stopwatch _clock = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    // The screen is read through one X connection, which takes one caller at a time.
    private static readonly object ScreenLock = new();
    private JsonObject? _pending;
    private VisualBehaviorGraph? _generated;
    private string _mode = "", _mood = "", _lastError = "";
    private float _bpm, _overall;
    private int _section;

    /// <summary>
    /// A blank model name falls back to OLLAMA_VISION_MODEL, then llava; a blank host to
    /// OLLAMA_HOST, then http://127.0.0.1:11434. A system prompt goes with every request.
    /// </summary>
    public OllamaVisionFeedback(IntPtr hwnd, string model, string? system, float intervalSeconds, string host)
    {
        _hwnd = hwnd;
        _model = Setting(model, "OLLAMA_VISION_MODEL", "llava");
        _host = Setting(host, "OLLAMA_HOST", "http://127.0.0.1:11434");
        if (!_host.Contains("://")) _host = "http://" + _host;
        _host = _host.TrimEnd('/');
        _system = system;
        _interval = TimeSpan.FromSeconds(intervalSeconds);
        _fast = new FastVisionAnalyzer(hwnd);
    }

    private static string Setting(string given, string variable, string fallback)
        => !string.IsNullOrWhiteSpace(given) ? given : Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v : fallback;

    public bool Enabled { get; set; } = true;
    public bool IsConnected { get; private set; }
    public float VisualEnergy { get; private set; }
    public float VisualMood { get; private set; }
    public float ColorBalance { get; private set; }
    public float Complexity { get; private set; }
    public string VisionObservation { get; private set; } = "";
    public float FastBrightness { get; private set; }
    public float FastMotion { get; private set; }
    public float FastColorVariance { get; private set; }
    public AdaptiveProfileManager? AdaptiveProfiles { get; set; }
    public VisionAdjustmentGraph Graph { get; } = new();
    /// <summary>Applies the model's parameters in every mode; otherwise only in modes with constraints.</summary>
    public bool AutoApply { get; set; }
    public bool IsCurrentModeAutonomous => ModeConstraintRegistry.Get(_mode) != null;

    public void Start()
    {
        _clock.Start();
        _loop = Task.Run(Loop);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Dispose();
        // The window may go right after this, so no capture of it may still be under way.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    /// <summary>Called every frame on the UI thread: records the state sent with the next picture and takes over the last reply.</summary>
    public void UpdatePipelineContext(string mode, string mood, float bpm, float overall, int section)
    {
        _mode = mode ?? ""; _mood = mood ?? ""; _bpm = bpm; _overall = overall; _section = section;
        if (Interlocked.Exchange(ref _pending, null) is { } reply) Apply(reply);
    }

    /// <summary>Drops the model's parameter curves; nothing more is applied until the next reply.</summary>
    public void ClearAdjustments()
    {
        Interlocked.Exchange(ref _pending, null);
        Graph.Curves.Clear();
        Graph.LastSuggestion = "";
    }

    /// <summary>Asks the model for a behaviour graph; one that passes the checks goes to the director (TakeGeneratedGraph).</summary>
    public void RequestGenerate() => Task.Run(async () =>
    {
        try
        {
            var constraints = Constraints();
            string reply = await Generate(ShaderConstraintManifest.BuildConstraintPrompt() + constraints?.BuildSterilePrompt(), null);
            var graph = CheckGraph(reply, constraints, out string problem);
            Graph.LastSuggestion = graph != null ? "graph " + graph.Name + ": " + string.Join(", ", graph.Nodes.Select(n => n.Name)) : "graph rejected: " + problem;
            if (graph != null) Interlocked.Exchange(ref _generated, graph.ToBehaviorGraph());
            else DebugLogger.Warn("vision: generated graph rejected: " + problem);
        }
        catch (Exception ex) { DebugLogger.Warn("vision: generate failed: " + ex.Message); }
    });

    /// <summary>The last graph that passed the checks, once; null when there is none.</summary>
    public VisualBehaviorGraph? TakeGeneratedGraph() => Interlocked.Exchange(ref _generated, null);

    private ProfileConstraints? Constraints() => AdaptiveProfiles?.Current?.Constraints ?? ModeConstraintRegistry.Get(_mode);

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            if (Enabled)
            {
                try { await Observe(); }
                // A failure repeating every interval is logged once.
                catch (Exception ex) when (ex.Message == _lastError) { }
                catch (Exception ex) { DebugLogger.Warn("vision: " + (_lastError = ex.Message)); }
            }
            try { await Task.Delay(_interval, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task Observe()
    {
        string picture;
        lock (ScreenLock)
        {
            (FastBrightness, FastMotion, FastColorVariance) = _fast.Analyze();
            picture = Capture();
        }
        var prompt = new StringBuilder();
        prompt.AppendLine(string.Format(CultureInfo.InvariantCulture,
            "You watch a live music visualiser. Mode {0}, director mood {1}, {2:F0} BPM, loudness {3:F2}, song section {4}. Fast metrics: brightness {5:F2}, motion {6:F2}, colour variance {7:F2}.",
            _mode, _mood, _bpm, _overall, _section, FastBrightness, FastMotion, FastColorVariance));
        prompt.AppendLine("Rate the attached frame and reply with this JSON only, numbers from 0 to 1:");
        prompt.AppendLine(ReplyTemplate);
        prompt.Append(Constraints()?.BuildSterilePrompt());
        var reply = JsonNode.Parse(await Generate(prompt.ToString(), picture))!.AsObject();

        VisualEnergy = Number(reply, "energy", VisualEnergy);
        VisualMood = Number(reply, "mood", VisualMood);
        ColorBalance = Number(reply, "color_balance", ColorBalance);
        Complexity = Number(reply, "complexity", Complexity);
        VisionObservation = reply["observation"] is JsonValue o && o.TryGetValue<string>(out var text) ? text : VisionObservation;
        Interlocked.Exchange(ref _pending, reply);
    }

    private static float Number(JsonObject reply, string key, float fallback)
        => reply[key] is JsonValue v && v.TryGetValue<double>(out var d) ? (float)d : fallback;

    /// <summary>POST /api/generate; returns the model's response text. IsConnected follows whether the server answers.</summary>
    private async Task<string> Generate(string prompt, string? picture)
    {
        var request = new JsonObject { ["model"] = _model, ["prompt"] = prompt, ["stream"] = false, ["format"] = "json" };
        if (picture != null) request["images"] = new JsonArray(picture);
        if (_system != null) request["system"] = _system;
        try
        {
            using var response = await _http.PostAsync(_host + "/api/generate", new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json"), _stop.Token);
            IsConnected = true;
            string body = await response.Content.ReadAsStringAsync();
            var json = JsonNode.Parse(body)!;
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException((string?)json["error"] ?? body);
            return (string)json["response"]!;
        }
        catch (HttpRequestException) { IsConnected = false; throw; }
        catch (TaskCanceledException) when (!_stop.IsCancellationRequested) { IsConnected = false; throw; }
    }

    /// <summary>The window's client area, scaled to at most 320 pixels wide, as base64 PNG.</summary>
    private string Capture()
    {
        var rect = default(ClientRect);
        if (!GetClientRect(_hwnd, ref rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            throw new InvalidOperationException("window has no client area");
        var origin = new Point(rect.Left, rect.Top);
        ClientToScreen(_hwnd, ref origin);
        using var full = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(full)) g.CopyFromScreen(origin.X, origin.Y, 0, 0, full.Size);
        float scale = Math.Min(1f, 320f / full.Width);
        using var small = new Bitmap(full, Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale)));
        using var png = new MemoryStream();
        small.Save(png, ImageFormat.Png);
        return Convert.ToBase64String(png.ToArray());
    }

    /// <summary>
    /// Takes over a reply on the UI thread: the parameters, checked by the mode's constraints,
    /// become keyframes, and the profile gets the model's satisfaction and, when applying, the
    /// latest value of every curve.
    /// </summary>
    private void Apply(JsonObject reply)
    {
        float confidence = Number(reply, "confidence", 0.5f);
        var proposed = new Dictionary<string, float>();
        if (reply["params"] is JsonObject ps)
            foreach (var kv in ps)
                if (kv.Value is JsonValue v && v.TryGetValue<double>(out var d)) proposed[kv.Key] = (float)d;
        var values = Constraints()?.Validate(proposed).Values ?? proposed;

        float now = (float)_clock.Elapsed.TotalSeconds;
        foreach (var kv in values)
        {
            if (!Graph.Curves.TryGetValue(kv.Key, out var curve)) Graph.Curves[kv.Key] = curve = new List<AdjustmentKeyframe>();
            curve.Add(new AdjustmentKeyframe { Time = now, Value = kv.Value, Weight = confidence });
        }
        if (values.Count > 0)
            Graph.LastSuggestion = string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value.ToString(StringTable.StringResource6())));

        AdaptiveProfiles?.ProvideAIFeedback(Number(reply, "satisfaction", 0.5f), confidence);
        if ((AutoApply || IsCurrentModeAutonomous) && Graph.ActiveCurveCount > 0)
        {
            // ContextSnapshot.FromDict knows which key feeds which field.
            var latest = ContextSnapshot.FromDict(Graph.Curves.ToDictionary(c => c.Key, c => c.Value[c.Value.Count - 1].Value));
            var suggestion = new AdaptiveShaderProfile.ContextParams();
            foreach (var field in typeof(ContextSnapshot).GetFields()) field.SetValue(suggestion, field.GetValue(latest));
            AdaptiveProfiles?.ApplyAISuggestion(suggestion, confidence);
        }
    }

    private static readonly JsonSerializerOptions GraphJson = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Type != typeof(RenderPassNode)) return;
                    info.PolymorphismOptions = new JsonPolymorphismOptions();
                    foreach (var t in new[] { typeof(FullscreenPassNode), typeof(ParticlePassNode), typeof(BeamPassNode), typeof(PostProcessPassNode) })
                        info.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(t, t.Name));
                },
            },
        },
    };

    /// <summary>The output schema of ShaderConstraintManifest.BuildConstraintPrompt.</summary>
    internal class GeneratedGraph
    {
        public string Name { get; set; } = "";
        public float EdgeChance { get; set; }
        public List<float> VelocityScaleOverrides { get; set; } = [];
        public List<VisualGraphNode> Nodes { get; set; } = [];

        /// <summary>The first node is also the start node.</summary>
        public VisualBehaviorGraph ToBehaviorGraph()
        {
            var nodes = new Dictionary<string, VisualGraphNode>();
            foreach (var node in Nodes) nodes[node.Name] = node;
            nodes[StringTable.DefaultNodeName()] = Nodes[0];
            return new VisualBehaviorGraph(nodes);
        }
    }

    /// <summary>
    /// Checks a generated reply: it must parse as the output schema with known pass types, have
    /// nodes, check only the manifest's metric keys and draw only its frames; keys the mode's
    /// constraints lock are refused and bounded thresholds clamped. Returns null with the reason
    /// when a check fails.
    /// </summary>
    internal static GeneratedGraph? CheckGraph(string reply, ProfileConstraints? constraints, out string problem)
    {
        GeneratedGraph? parsed;
        try { parsed = JsonSerializer.Deserialize<GeneratedGraph>(reply, GraphJson); }
        catch (JsonException ex) { problem = "not the schema: " + ex.Message; return null; }
        if (parsed == null || parsed.Nodes.Count == 0) { problem = "no nodes"; return null; }

        foreach (var node in parsed.Nodes)
        {
            foreach (var check in node.Checks.ToList())
            {
                string condition = check.Value ?? "";
                int op = condition.IndexOfAny(new[] { '<', '>', '=' });
                string key = op < 0 ? condition.Trim() : condition.Substring(0, op).Trim();
                if (!ShaderConstraintManifest.ValidKeys.Contains(check.Key) || !ShaderConstraintManifest.ValidKeys.Contains(key))
                { problem = "unknown metric key in " + node.Name + ": " + check.Key + " " + condition; return null; }
                if (constraints == null) continue;
                if (constraints.IsLocked(key)) { problem = "locked key in " + node.Name + ": " + key; return null; }
                int at = condition.LastIndexOf('=') + 1;
                if (op >= 0 && at == 0) at = op + 1;
                if (op >= 0 && constraints.TryGetBounds(key, out var min, out var max)
                    && float.TryParse(condition.Substring(at), NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold))
                    node.Checks[check.Key] = condition.Substring(0, at) + Math.Clamp(threshold, min, max).ToString(CultureInfo.InvariantCulture);
            }
            foreach (var pass in node.Actions.OfType<FullscreenPassNode>())
                if (!ShaderConstraintManifest.ValidModes.Contains(pass.ShaderName))
                { problem = "unknown frame in " + node.Name + ": " + pass.ShaderName; return null; }
        }
        problem = "";
        return parsed;
    }
}

/// <summary>The parameter curves the vision model proposed, one keyframe per reply.</summary>
public class VisionAdjustmentGraph
{
    public Dictionary<string, List<AdjustmentKeyframe>> Curves { get; } = new();
    public int ActiveCurveCount => Curves.Count;
    public int TotalKeyframeCount => Curves.Values.Sum(c => c.Count);
    public string LastSuggestion { get; set; } = "";
}
