// Stand-in for the music brain's planning server, on a machine without it. It answers HTTP+JSON on
// loopback: POST plan {Goal} gives the steps the goal's words and numbers name (a section to reach,
// an energy level, a genre code); POST evaluate {Goal, PlanIndex, PlanCount, Step, Genre, Section,
// Energy, ...} judges the state it is sent against the step's DoneWhen ("metric op value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace MusicBrainServer
{
    public class PlanStep
    {
        public int Step { get; set; }
        public string Action { get; set; } = "";
        public string Value { get; set; } = "";
        public string DoneWhen { get; set; } = "";
    }

    public class BrainState
    {
        public string Goal { get; set; } = "";
        public int PlanIndex { get; set; }
        public int PlanCount { get; set; }
        public PlanStep Step { get; set; }
        public int Genre { get; set; }
        public float GenreConfidence { get; set; }
        public int Section { get; set; }
        public float Energy { get; set; }
    }

    public class Evaluation
    {
        public bool StepDone { get; set; }
        public bool GoalDone { get; set; }
        public string GenreCorrection { get; set; } = "";
        public string SectionCorrection { get; set; } = "";
        public string ModeSuggestion { get; set; } = "";
        public string EnergyAssessment { get; set; } = "";
        public string Suggestion { get; set; } = "";
        public string Goal { get; set; } = "";
        public int PlanIndex { get; set; }
        public int PlanCount { get; set; }
    }

    public class PlanningServer
    {
        // Section codes as the analysis numbers them: 0 INTRO, 1 BUILD, 2 DROP_A, 3 BREAKDOWN,
        // 4 BUILD_2, 5 DROP_B, 6 BREAK_2, 7 BUILD_3, 8 FINAL, 9 OUTRO, 10 SILENCE.
        private static readonly Dictionary<string, (string Name, string Codes)> Sections = new Dictionary<string, (string, string)>
        {
            ["intro"] = ("intro", "0"), ["build"] = ("build", "1,4,7"), ["builds"] = ("build", "1,4,7"), ["rise"] = ("build", "1,4,7"),
            ["drop"] = ("drop", "2,5,8"), ["drops"] = ("drop", "2,5,8"), ["breakdown"] = ("breakdown", "3,6"), ["break"] = ("breakdown", "3,6"),
            ["outro"] = ("outro", "9"), ["end"] = ("outro", "9"), ["silence"] = ("silence", "10"),
        };
        private static readonly string[] HighWords = { "high", "peak", "max", "loud", "louder" };
        private static readonly string[] LowWords = { "low", "calm", "chill", "quiet", "soft" };

        private readonly HttpListener _listener = new HttpListener();

        public PlanningServer(string prefix) => _listener.Prefixes.Add(prefix);

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string body;
            try
            {
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                if (path.EndsWith("/plan"))
                    body = JsonSerializer.Serialize(Plan(JsonSerializer.Deserialize<BrainState>(text).Goal));
                else if (path.EndsWith("/evaluate"))
                    body = JsonSerializer.Serialize(Evaluate(JsonSerializer.Deserialize<BrainState>(text)));
                else
                {
                    status = 404;
                    body = "no such request: " + path;
                }
            }
            catch (Exception ex)
            {
                status = 400;
                body = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// One step per target the goal names, in the goal's order: a section word, a high or low
        /// word (energy, its level from a number within three words after: 0.9, 90 or 90%), "energy N", "genre N".
        /// </summary>
        public static List<PlanStep> Plan(string goal)
        {
            var words = Regex.Matches((goal ?? "").ToLowerInvariant(), @"[a-z]+|\d+(\.\d+)?").Cast<Match>().Select(m => m.Value).ToList();
            var steps = new List<PlanStep>();
            for (int i = 0; i < words.Count; i++)
            {
                string w = words[i];
                float? number = null;
                for (int j = i + 1; j < Math.Min(i + 4, words.Count) && number == null && words[j] != "genre"; j++)
                    if (float.TryParse(words[j], NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                        number = n > 1f ? n / 100f : n;
                PlanStep step = null;
                if (Sections.TryGetValue(w, out var section))
                    step = new PlanStep { Action = "section", Value = section.Name, DoneWhen = "section in " + section.Codes };
                else if (HighWords.Contains(w) || (w == "energy" && number != null && !IsEnergyWord(words, i - 1)))
                    step = EnergyStep(">=", number ?? 0.8f);
                else if (LowWords.Contains(w))
                    step = EnergyStep("<=", number ?? 0.3f);
                else if (w == "genre" && i + 1 < words.Count && int.TryParse(words[i + 1], out int genre))
                    step = new PlanStep { Action = "genre", Value = genre.ToString(), DoneWhen = "genre == " + genre };
                if (step != null && (steps.Count == 0 || steps[steps.Count - 1].DoneWhen != step.DoneWhen))
                    steps.Add(step);
            }
            if (steps.Count == 0)
                throw new ArgumentException($"the goal names no section, energy level or genre: '{goal}'");
            for (int i = 0; i < steps.Count; i++)
                steps[i].Step = i + 1;
            return steps;
        }

        private static bool IsEnergyWord(List<string> words, int i) => i >= 0 && (HighWords.Contains(words[i]) || LowWords.Contains(words[i]));

        private static PlanStep EnergyStep(string op, float level)
        {
            string value = level.ToString("F2", CultureInfo.InvariantCulture);
            return new PlanStep { Action = "energy", Value = value, DoneWhen = $"energy {op} {value}" };
        }

        /// <summary>
        /// Judges the state against the step's DoneWhen; the goal is done when its last step is.
        /// </summary>
        public static Evaluation Evaluate(BrainState s)
        {
            string[] parts = (s.Step?.DoneWhen ?? "").Split(' ');
            if (parts.Length != 3)
                throw new ArgumentException($"step has no 'metric op value' condition: '{s.Step?.DoneWhen}'");
            float current = parts[0] == "energy" ? s.Energy : parts[0] == "section" ? s.Section : parts[0] == "genre" ? s.Genre
                : throw new ArgumentException("unknown metric: " + parts[0]);
            float[] targets = parts[2].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            bool done = parts[1] == ">=" ? current >= targets[0]
                : parts[1] == "<=" ? current <= targets[0]
                : parts[1] == "==" || parts[1] == "in" ? targets.Contains(current)
                : throw new ArgumentException("unknown operator: " + parts[1]);

            var e = new Evaluation
            {
                StepDone = done,
                GoalDone = done && s.PlanIndex >= s.PlanCount - 1,
                Goal = s.Goal,
                PlanIndex = s.PlanIndex,
                PlanCount = s.PlanCount,
                EnergyAssessment = s.Energy >= 0.7f ? "high" : s.Energy >= 0.4f ? "mid" : "low",
            };
            if (!done && parts[0] == "section")
                e.SectionCorrection = $"section {s.Section} -> {parts[2]}";
            if (!done && parts[0] == "genre")
                e.GenreCorrection = $"genre {s.Genre} -> {parts[2]}";
            else if (s.GenreConfidence < 0.3f)
                e.GenreCorrection = $"genre {s.Genre} unsure";
            if (!done && parts[0] == "energy")
                e.ModeSuggestion = parts[1] == ">=" ? "more intense mode" : "calmer mode";
            e.Suggestion = e.GoalDone ? $"Goal reached: {s.Goal}"
                : done ? $"Step {s.PlanIndex + 1}/{s.PlanCount} done ({s.Step.Action}={s.Step.Value})"
                : $"Step {s.PlanIndex + 1}/{s.PlanCount}: waiting for {s.Step.DoneWhen}";
            return e;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Listens on http://127.0.0.1:PORT/; PORT is the first argument, else the port of
        /// MUSICBRAIN_URL, else 5077 (the client's default).
        /// </summary>
        private static void Main(string[] args)
        {
            string url = Environment.GetEnvironmentVariable("MUSICBRAIN_URL");
            int port = args.Length > 0 ? int.Parse(args[0]) : string.IsNullOrEmpty(url) ? 5077 : new Uri(url).Port;
            new PlanningServer($"http://127.0.0.1:{port}/").Start();
            Console.WriteLine($"Planning server stand-in listening on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
