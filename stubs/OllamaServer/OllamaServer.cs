// Stand-in for the vision model server (Ollama's HTTP API) on a machine without one or a model.
// It answers POST /api/generate in Ollama's reply format. No model runs: a reply fills the JSON
// template found in the request's prompt, from the pixels of the attached picture (brightness,
// colour, detail) or, for a prompt without a picture, from the lists in the prompt.
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace OllamaServer;

public sealed class Server : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Listens on the given address, e.g. http://127.0.0.1:11434/.</summary>
    public Server(string address)
    {
        _listener.Prefixes.Add(address.TrimEnd('/') + "/");
        _listener.Start();
        Task.Run(Loop);
    }

    public static void Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("OLLAMA_HOST") ?? "";
        if (address.Length == 0) address = "http://127.0.0.1:11434";
        if (!address.Contains("://")) address = "http://" + address;
        using var server = new Server(address);
        Console.WriteLine("stand-in model server on " + address);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        string body;
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            // Only POST /api/generate is served here; Ollama's other endpoints, such as /api/chat
            // and /api/tags, get a 404 from this stub.
            if (ctx.Request.HttpMethod == "POST" && path == "/api/generate")
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var req = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
                // Any model name is accepted and echoed back, whereas Ollama answers a model it
                // does not have with an error.
                string model = (string)req["model"] ?? "";
                string prompt = (string)req["prompt"] ?? "";
                var images = req["images"] as JsonArray;
                var started = DateTime.UtcNow;
                // The request's stream flag is never read and one finished object comes back,
                // whereas Ollama streams partial replies unless stream is false.
                string response = images is { Count: > 0 }
                    ? Vision(prompt, Convert.FromBase64String((string)images[0]))
                    : Graph(prompt);
                // The two counts are character lengths divided by four, not the tokenizer counts
                // Ollama reports, and Ollama's load_duration, prompt_eval_duration and
                // eval_duration fields are left out.
                body = new JsonObject
                {
                    ["model"] = model,
                    ["created_at"] = DateTime.UtcNow.ToString("o"),
                    ["response"] = response,
                    ["done"] = true,
                    ["done_reason"] = "stop",
                    ["total_duration"] = (DateTime.UtcNow - started).Ticks * 100,
                    ["prompt_eval_count"] = prompt.Length / 4,
                    ["eval_count"] = response.Length / 4,
                }.ToJsonString();
            }
            else { status = 404; body = new JsonObject { ["error"] = "not found: " + path }.ToJsonString(); }
        }
        catch (Exception ex) { status = 400; body = new JsonObject { ["error"] = ex.Message }.ToJsonString(); }

        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>The first {...} block of the prompt: the reply's template.</summary>
    private static JsonObject Template(string prompt)
    {
        int start = prompt.IndexOf('{'), depth = 0;
        for (int i = start; start >= 0 && i < prompt.Length; i++)
        {
            if (prompt[i] == '{') depth++;
            else if (prompt[i] == '}' && --depth == 0) return JsonNode.Parse(prompt.Substring(start, i - start + 1))!.AsObject();
        }
        return new JsonObject();
    }

    /// <summary>Fills the template's fields from the picture's pixels.</summary>
    private static string Vision(string prompt, byte[] image)
    {
        using var bmp = new Bitmap(new MemoryStream(image));
        int n = 0;
        double luma = 0, r = 0, g = 0, b = 0, sat = 0, edges = 0, luma2 = 0;
        for (int y = 0; y < bmp.Height; y++)
        {
            double prev = -1;
            for (int x = 0; x < bmp.Width; x++)
            {
                var c = bmp.GetPixel(x, y);
                double l = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                luma += l; luma2 += l * l; r += c.R; g += c.G; b += c.B; sat += c.GetSaturation();
                if (prev >= 0) edges += Math.Abs(l - prev);
                prev = l; n++;
            }
        }
        luma /= n; r /= n * 255.0; g /= n * 255.0; b /= n * 255.0; sat /= n;
        double contrast = Math.Sqrt(Math.Max(0, luma2 / n - luma * luma));
        double complexity = Math.Min(1, edges / n * 8);
        double warmth = Math.Max(0, Math.Min(1, 0.5 + (r - b)));
        var values = new Dictionary<string, double>
        {
            ["energy"] = Math.Min(1, 0.7 * luma + 0.3 * sat + 0.5 * complexity),
            ["mood"] = Math.Min(1, 0.6 * luma + 0.4 * warmth),
            ["color_balance"] = warmth,
            ["complexity"] = complexity,
            ["satisfaction"] = 1 - Math.Abs(luma - 0.5) * 2 * (1 - contrast),
            ["confidence"] = Math.Min(1, 0.3 + contrast + Math.Min(bmp.Width, 320) / 640.0),
        };

        var reply = Template(prompt);
        foreach (var key in reply.Select(kv => kv.Key).ToList())
        {
            if (values.TryGetValue(key, out var v)) reply[key] = (float)Math.Round(v, 3);
            else if (reply[key] is JsonValue s && s.TryGetValue<string>(out _))
                reply[key] = string.Format(CultureInfo.InvariantCulture,
                    "{0} {1}x{2} frame, mean brightness {3:F2}, {4} tint (R {5:F2} G {6:F2} B {7:F2}), {8} detail, contrast {9:F2}",
                    luma < 0.25 ? "dark" : luma > 0.7 ? "bright" : "mid-lit", bmp.Width, bmp.Height, luma,
                    r > b + 0.05 ? "warm" : b > r + 0.05 ? "cool" : "neutral", r, g, b,
                    complexity > 0.3 ? "busy" : complexity > 0.05 ? "some" : "flat", contrast);
            else if (reply[key] is JsonObject)
            {
                // Parameters: one value per "name: must stay between lo-hi" line of the prompt,
                // higher for a darker picture.
                var bounds = new JsonObject();
                foreach (var line in prompt.Split('\n'))
                {
                    int at = line.IndexOf(": must stay between ", StringComparison.Ordinal);
                    if (at < 0) continue;
                    var range = line.Substring(at + 20).Trim().Split('-');
                    double lo = double.Parse(range[0], CultureInfo.InvariantCulture), hi = double.Parse(range[1], CultureInfo.InvariantCulture);
                    bounds[line.Substring(0, at).Trim()] = (float)Math.Round(lo + (hi - lo) * (1 - luma), 3);
                }
                reply[key] = bounds;
            }
        }
        return reply.ToJsonString();
    }

    /// <summary>
    /// Fills the output schema of a prompt without a picture: one node per listed mood, each with
    /// a check on a listed metric key, the schema's passes, and a listed frame as the shader; the
    /// choices follow a hash of the prompt.
    /// </summary>
    private static string Graph(string prompt)
    {
        int at = prompt.IndexOf("OUTPUT SCHEMA", StringComparison.Ordinal);
        var schema = Template(at < 0 ? prompt : prompt.Substring(at));
        uint hash = 2166136261;
        foreach (char c in prompt) hash = (hash ^ c) * 16777619;
        var keys = List(prompt, "VALID METRIC KEYS");
        var frames = List(prompt, "VALID FRAMES");
        var moods = List(prompt, "VALID MOODS");
        if (moods.Count == 0) moods.Add("node");

        if (schema["Nodes"] is not JsonArray { Count: > 0 } nodes) return schema.ToJsonString();
        var nodeTemplate = nodes[0]!.ToJsonString();
        nodes.Clear();
        for (int i = 0; i < moods.Count; i++)
        {
            uint h = hash + (uint)i * 2654435761;
            var node = JsonNode.Parse(nodeTemplate)!.AsObject();
            node["Name"] = moods[i];
            var checks = new JsonObject();
            if (keys.Count > 0)
            {
                string key = keys[(int)(h % keys.Count)];
                checks[key] = string.Format(CultureInfo.InvariantCulture, "{0}>={1:F2}", key, (h >> 8) % 100 / 100.0);
            }
            node["Checks"] = checks;
            foreach (var action in node["Actions"] as JsonArray ?? new JsonArray())
            {
                action!["Name"] = moods[i].ToLowerInvariant() + "_" + (string)action["$type"];
                if (action["ShaderName"] != null && frames.Count > 0) action["ShaderName"] = frames[(int)((h >> 4) % frames.Count)];
            }
            nodes.Add(node);
        }
        if (schema["Name"] != null) schema["Name"] = string.Join("_", moods).ToLowerInvariant();
        if (schema["EdgeChance"] != null) schema["EdgeChance"] = hash % 50 / 100.0;
        return schema.ToJsonString();
    }

    /// <summary>The comma-separated names on the lines after a "--- TITLE ..." header, up to a blank line.</summary>
    private static List<string> List(string prompt, string title)
    {
        var names = new List<string>();
        int at = prompt.IndexOf("--- " + title, StringComparison.Ordinal);
        if (at < 0) return names;
        foreach (var line in prompt.Substring(at).Split('\n').Skip(1))
        {
            if (line.Trim().Length == 0) break;
            if (line.Contains(':')) continue;   // format lines, not names
            names.AddRange(line.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        }
        return names;
    }
}
