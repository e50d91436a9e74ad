using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StageSimWASAPI
{
    /// <summary>
    /// Music brain: a goal goes to the planning server (MUSICBRAIN_URL, by default on this machine),
    /// which answers with the plan's steps. While enabled, a background loop sends the lighting
    /// brain's state with the step in hand and keeps the evaluation; a done step advances PlanIndex,
    /// and the goal ends when the last step is done.
    /// </summary>
    public class MusicBrainAI : IDisposable
    {
        private const string DefaultUrl = "http://127.0.0.1:5077/";
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        private readonly HttpClient _http;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _lock = new object();
        private BrainEvaluation _latest;
        // The lighting brain's state, as UpdateBrainState last saw it.
        private int _genre, _section;
        private string _genreName = "", _sectionName = "";
        private float _genreConfidence, _energy;
        internal int IntervalMs = 1000;

        public bool Enabled { get; set; }
        public bool IsConnected { get; private set; }
        public string CurrentGoal { get; private set; } = "";
        public List<MusicPlanStep> Plan { get; private set; } = new List<MusicPlanStep>();
        public int PlanIndex { get; private set; }
        public int PlanCount => Plan.Count;

        public MusicBrainAI()
        {
            string url = Environment.GetEnvironmentVariable("MUSICBRAIN_URL");
            url = string.IsNullOrEmpty(url) ? DefaultUrl : url;
            _http = new HttpClient { BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/"), Timeout = TimeSpan.FromSeconds(5) };
        }

        public void Start() => Task.Run(LoopAsync);

        public void Dispose()
        {
            _stop.Cancel();
            _http.Dispose();
        }

        public BrainEvaluation GetLatestEvaluation()
        {
            lock (_lock) return _latest;
        }

        /// <summary>
        /// Asks the server for a plan towards the goal; throws with a message when it cannot.
        /// </summary>
        public async Task SetGoalAsync(string goal)
        {
            string text = await PostAsync("plan", new { Goal = goal }).ConfigureAwait(false);
            var plan = JsonSerializer.Deserialize<List<MusicPlanStep>>(text, Json) ?? new List<MusicPlanStep>();
            lock (_lock)
            {
                CurrentGoal = goal;
                Plan = plan;
                PlanIndex = 0;
                _latest = null;
            }
        }

        /// <summary>
        /// Keeps the lighting brain's state for the next evaluation; called every frame.
        /// </summary>
        public void UpdateBrainState(LightingBrain brain) =>
            SetState((int)brain.CurrentGenre, brain.GetGenreName(), brain.GenreConfidence, brain.CurrentSection, brain.GetSectionName(), brain.Energy);

        internal void SetState(int genre, string genreName, float genreConfidence, int section, string sectionName, float energy)
        {
            lock (_lock)
            {
                _genre = genre;
                _genreName = genreName ?? "";
                _genreConfidence = genreConfidence;
                _section = section;
                _sectionName = sectionName ?? "";
                _energy = energy;
            }
        }

        private async Task LoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try { await Task.Delay(IntervalMs, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (Enabled)
                    await EvaluateAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the state with the step in hand; nothing is sent without a goal or after it is done.
        /// </summary>
        private async Task EvaluateAsync()
        {
            List<MusicPlanStep> plan;
            int index;
            object request;
            lock (_lock)
            {
                plan = Plan;
                index = PlanIndex;
                if (index >= plan.Count)
                    return;
                request = new
                {
                    Goal = CurrentGoal, PlanIndex = index, PlanCount = plan.Count, Step = plan[index],
                    Genre = _genre, GenreName = _genreName, GenreConfidence = _genreConfidence,
                    Section = _section, SectionName = _sectionName, Energy = _energy
                };
            }
            BrainEvaluation eval;
            try { eval = JsonSerializer.Deserialize<BrainEvaluation>(await PostAsync("evaluate", request).ConfigureAwait(false), Json); }
            catch (Exception) { return; } // IsConnected tells; the next round tries again
            lock (_lock)
            {
                // A goal set or a step passed meanwhile makes this answer stale.
                if (eval == null || plan != Plan || index != PlanIndex)
                    return;
                _latest = eval;
                if (eval.StepDone)
                    PlanIndex = index + 1;
            }
        }

        private async Task<string> PostAsync(string path, object body)
        {
            HttpResponseMessage response;
            try
            {
                response = await _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json")).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                IsConnected = false;
                throw new InvalidOperationException($"planning server at {_http.BaseAddress} unreachable: {ex.GetBaseException().Message}", ex);
            }
            using (response)
            {
                IsConnected = true;
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"planning server: {text}");
                return text;
            }
        }
    }
}
