using System;
using App.Text;
using DXRenderer;
using Mathematics;

namespace StageSimWASAPI
{
    /// <summary>
    /// Follows the analysis and keeps the musical picture the lights work from: the genre (the
    /// nearest of 15 prototypes of tempo, bass and treble share, dynamics, onset rate and level,
    /// held 3 s before it changes), the song section (intro, builds, drops and breaks from the
    /// short- against the long-term drive; silence apart), a mode for the pair, and, from what the
    /// vision model sees, whether the picture no longer fits the music or has died (GPU reset).
    /// </summary>
    public sealed class LightingBrain
    {
        public enum Genre { Unknown, Ambient, Classical, Jazz, Folk, Pop, Rock, Metal, HipHop, RnB, House, Techno, Trance, DrumAndBass, Dubstep, Reggae }

        public const int SectionSilence = 10;
        // Sections 0..9 in song order: intro, build, drop A, breakdown, build 2, drop B, break 2,
        // build 3, final, outro; each is calm (0), a build (1) or a drop (2).
        private static readonly int[] Kinds = { 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 0 };
        private const int Calm = 0, Build = 1, Drop = 2;

        // Per genre from Ambient on: tempo (BPM), bass share, treble share, dynamics, onsets per
        // second, level (0 at -60 dBFS, 1 at 0 dBFS).
        private static readonly float[,] Prototypes =
        {
            { 80f, .25f, .10f, .30f, 0.5f, .50f },   // Ambient
            { 100f, .15f, .10f, .70f, 1.5f, .55f },  // Classical
            { 120f, .20f, .15f, .60f, 3.0f, .60f },  // Jazz
            { 100f, .20f, .12f, .50f, 2.0f, .60f },  // Folk
            { 115f, .35f, .15f, .35f, 3.0f, .75f },  // Pop
            { 125f, .30f, .20f, .40f, 4.0f, .78f },  // Rock
            { 160f, .30f, .30f, .25f, 6.0f, .85f },  // Metal
            { 90f, .50f, .12f, .45f, 3.0f, .75f },   // HipHop
            { 95f, .45f, .12f, .40f, 2.5f, .70f },   // RnB
            { 124f, .45f, .15f, .25f, 4.0f, .78f },  // House
            { 132f, .50f, .18f, .20f, 4.5f, .80f },  // Techno
            { 138f, .38f, .20f, .20f, 4.0f, .80f },  // Trance
            { 174f, .45f, .22f, .35f, 6.0f, .82f },  // DrumAndBass
            { 140f, .60f, .18f, .45f, 3.0f, .85f },  // Dubstep
            { 75f, .45f, .10f, .45f, 2.5f, .70f },   // Reggae
        };

        private readonly float[] features = new float[6];
        private float heard, candidateTime, onsets, shortDrive, longDrive, slope, dwell, silentTime;
        private float visionAge = float.MaxValue, visionEnergy, visionComplexity, mismatchTime, deadTime, resetCooldown;
        private Genre candidate;
        private int resumeSection;
        private bool lastOnset;

        public Genre CurrentGenre { get; private set; }
        public float GenreConfidence { get; private set; }
        /// <summary>0..10, as the HUDs' section names.</summary>
        public int CurrentSection { get; private set; }
        /// <summary>Smoothed drive of the music (level with the bass), 0..1.</summary>
        public float Energy => shortDrive;
        /// <summary>Index into ModeRegistry.All suited to the genre and the kind of section.</summary>
        public int RecommendedMode { get; private set; }
        public bool ShouldChangeMode { get; private set; }
        public bool ShouldResetGPU { get; private set; }

        public string GetGenreName() => HudComposer.GenreNameFromEnum((float)CurrentGenre);

        public string GetSectionName() => new[]
        {
            StringTable.StringResource95(), StringTable.StringResource176(), StringTable.StringResource177(), StringTable.StringResource178(),
            StringTable.StringResource179(), StringTable.StringResource180(), StringTable.StringResource181(), StringTable.StringResource182(),
            StringTable.StringResource183(), StringTable.StringResource184(), StringTable.StringResource185()
        }[CurrentSection];

        /// <summary>What the vision model saw (each 0..1); it counts while it keeps coming.</summary>
        public void UpdateVisionFeedback(float energy, float mood, float colorBalance, float complexity)
        {
            visionAge = 0f;
            visionEnergy = energy;
            visionComplexity = complexity;
        }

        public void Update(AudioAnalyzer analyzer, float dt)
        {
            float[] b = analyzer.CpuBands;
            float total = 1e-6f;
            foreach (float v in b) total += v;
            float drive = analyzer.Energy * 0.7f + MathUtils.Saturate(b[0] + b[1]) * 0.3f;
            if (heard == 0f) shortDrive = longDrive = drive;
            float previousShort = shortDrive;
            shortDrive += (drive - shortDrive) * MathUtils.Saturate(dt);
            longDrive += (drive - longDrive) * MathUtils.Saturate(dt / 8f);
            slope += ((shortDrive - previousShort) / Math.Max(dt, 1e-4f) - slope) * MathUtils.Saturate(dt * 2f);
            onsets = onsets * MathF.Exp(-dt / 4f) + (analyzer.BeatDetected && !lastOnset ? 1f : 0f);
            lastOnset = analyzer.BeatDetected;

            int recommended = RecommendedMode;
            if (analyzer.IsSilent)
            {
                if (CurrentSection != SectionSilence) resumeSection = CurrentSection;
                CurrentSection = SectionSilence;
                silentTime += dt;
            }
            else
            {
                Classify(analyzer, b, total, dt);
                FollowSection(dt);
                silentTime = 0f;
            }
            RecommendedMode = ((int)CurrentGenre * 3 + Kinds[CurrentSection]) % ModeRegistry.All.Length;
            ShouldChangeMode = RecommendedMode != recommended && GenreConfidence >= 0.3f;

            // The vision model's picture: far from the music's drive for 8 s asks for another mode;
            // dark and still while music plays for 10 s asks for a GPU reset, at most once a minute.
            visionAge += dt;
            resetCooldown -= dt;
            bool fresh = visionAge < 1f;
            mismatchTime = fresh && Math.Abs(visionEnergy - shortDrive) > 0.4f ? mismatchTime + dt : 0f;
            deadTime = fresh && visionEnergy < 0.02f && visionComplexity < 0.02f && shortDrive > 0.2f ? deadTime + dt : 0f;
            if (mismatchTime >= 8f)
            {
                mismatchTime = 0f;
                ShouldChangeMode = true;
            }
            ShouldResetGPU = deadTime >= 10f && resetCooldown <= 0f;
            if (ShouldResetGPU)
            {
                deadTime = 0f;
                resetCooldown = 60f;
            }
        }

        private void Classify(AudioAnalyzer analyzer, float[] b, float total, float dt)
        {
            heard += dt;
            float k = MathUtils.Saturate(dt / 6f);
            float[] now = { 0f, (b[0] + b[1]) / total, (b[5] + b[6] + b[7]) / total, analyzer.Dynamics, onsets / 4f, analyzer.Energy };
            for (int i = 1; i < features.Length; i++) features[i] += (now[i] - features[i]) * k;
            if (analyzer.TempoConfidence >= 0.2f) features[0] += (analyzer.Bpm - features[0]) * (features[0] > 0f ? k : 1f);

            // Tempo counts once onsets come at least once a second (in octaves: a tempo read at half
            // or double costs a little, not a genre). Confidence is the current genre's share of
            // exp(-distance / 0.1) over all genres.
            var distances = new float[Prototypes.GetLength(0)];
            int best = 0;
            for (int g = 0; g < distances.Length; g++)
            {
                float d = 4f * Sq(features[1] - Prototypes[g, 1]) + 4f * Sq(features[2] - Prototypes[g, 2])
                        + 2f * Sq(features[3] - Prototypes[g, 3]) + 0.05f * Sq(features[4] - Prototypes[g, 4])
                        + 2f * Sq(features[5] - Prototypes[g, 5]);
                if (features[0] > 0f && features[4] >= 1f)
                {
                    float octaves = MathF.Log(features[0] / Prototypes[g, 0]) / MathF.Log(2f);
                    d += 8f * Math.Min(Sq(octaves), Math.Min(Sq(octaves - 1f), Sq(octaves + 1f)) + 0.02f);
                }
                distances[g] = d;
                if (d < distances[best]) best = g;
            }
            float share = 0f;
            foreach (float d in distances) share += MathF.Exp((distances[best] - d) / 0.1f);
            Genre bestGenre = (Genre)(best + 1);

            candidateTime = bestGenre == candidate ? candidateTime + dt : 0f;
            candidate = bestGenre;
            if (heard >= 3f && candidateTime >= 3f) CurrentGenre = candidate;
            GenreConfidence = CurrentGenre == Genre.Unknown ? 0f
                : MathUtils.Saturate(heard / 8f) * MathF.Exp((distances[best] - distances[(int)CurrentGenre - 1]) / 0.1f) / share;
        }

        // Each section lasts at least 4 s. A drop needs the drive 0.1 above its long-term level, a
        // build 0.03 above and rising, a break 0.1 below; the song moves to the next section of
        // that kind. After 2 s of silence the next sound starts a new song at the intro.
        private void FollowSection(float dt)
        {
            if (CurrentSection == SectionSilence)
            {
                CurrentSection = silentTime >= 2f ? 0 : resumeSection;
                dwell = 0f;
                if (CurrentSection == 0) heard = 0f;
            }
            dwell += dt;
            if (dwell < 4f) return;

            int kind = Kinds[CurrentSection];
            int next = -1;
            if (kind != Drop && shortDrive - longDrive > 0.1f) next = NextOfKind(Drop);
            else if (kind == Calm && shortDrive - longDrive > 0.03f && slope > 0f) next = NextOfKind(Build);
            else if (kind != Calm && longDrive - shortDrive > 0.1f) next = NextOfKind(Calm);
            if (next < 0) return;
            CurrentSection = next;
            dwell = 0f;
        }

        private int NextOfKind(int kind)
        {
            for (int s = CurrentSection + 1; s < SectionSilence; s++)
                if (Kinds[s] == kind) return s;
            return -1;
        }

        private static float Sq(float x) => x * x;
    }
}
