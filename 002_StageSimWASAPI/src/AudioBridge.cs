/*
 * Captures the system output mix through NAudio's WASAPI loopback and turns it into one
 * VisualFrame every 20 ms. The capture callback copies float samples into a ring buffer and stamps
 * the time of each write. The analysis thread reads whole hops from the ring and deinterleaves
 * them. It slides them into 2048-sample histories, computes mono, left and right spectra and runs
 * the analyzer, room, stream, mains-hum, distortion, stereo, gain-chain and loudness meters. It
 * then builds the frame from rule state it owns and publishes it to the four-slot buffer with
 * latency stamps. The render loop calls PollFrame and then GetLatestFrame, and reads spectra
 * through copies taken under spectrumLock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Mathematics;
using NAudio.Wave;
using StageSimWASAPI.DSP;
using static StageSimWASAPI.QuadBufferedVisuals;

namespace StageSimWASAPI
{
    /// <summary>
    /// Captures the system's output mix (WASAPI loopback, 48 kHz float stereo) into a ring buffer;
    /// an analysis thread takes it in hops of 20 ms, computes 1024-bin spectra of the last 2048
    /// samples (main, left, right), runs the analyzer, trackers and meters, and publishes a
    /// VisualFrame per hop through the four-frame buffer. The render loop polls the newest.
    /// </summary>
    public sealed class AudioBridge
    {
        /// <summary>
        /// 960 samples per channel is 20 ms at 48 kHz. Consecutive 2048-sample windows therefore
        /// overlap by 1088 samples.
        /// </summary>
        private const int Hop = 960;
        private const int Bins = AudioAnalyzer.Bins, FftSize = AudioAnalyzer.FftSize;

        private WasapiLoopbackCapture capture;
        private CircularAudioBuffer ring;
        private Thread analysisThread;
        /// <summary>
        /// Read by the analysis loop on every pass and cleared by Stop from another thread, which
        /// is why it is volatile.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Stopwatch ticks of the last ring write. The capture thread writes it and the analysis
        /// thread reads it, both through Interlocked, so a 64-bit value is never read half-written.
        /// </summary>
        private long lastWriteTicks;
        /// <summary>
        /// Replaced in Start by the capture format before the analysis thread starts, because
        /// AnalysisLoop sizes its hop buffer from it.
        /// </summary>
        private int channels = 2;

        private readonly QuadBufferedVisuals.Slots slots = new QuadBufferedVisuals.Slots();
        /// <summary>
        /// Touched only by PollFrame and GetLatestFrame on the render side. It keeps the previous
        /// frame when no new one was published, so two polls can return the same frame.
        /// </summary>
        private VisualFrame latest;
        private readonly object spectrumLock = new object();
        /// <summary>
        /// Published copies of the newest spectra, written by the analysis thread and read by the
        /// getters, always under spectrumLock.
        /// </summary>
        private readonly float[] spectrum = new float[Bins], leftSpectrum = new float[Bins], rightSpectrum = new float[Bins];
        // The render loop's copies, reused every frame.
        private readonly float[] spectrumOut = new float[Bins], leftSpectrumOut = new float[Bins], rightSpectrumOut = new float[Bins];
        /// <summary>
        /// Stays false until the first hop's spectra are copied in, and makes CopySpectrum return
        /// null before then.
        /// </summary>
        private bool haveSpectrum;

        public AudioAnalyzer Analyzer { get; } = new AudioAnalyzer();

        public void Start()
        {
            if (running) return;
            // 384,000 floats is 4 s for two channels at 48 kHz; a capture with more channels gets
            // proportionally less time. The ring exists before the callback is attached, so the
            // first DataAvailable has somewhere to write.
            ring = new CircularAudioBuffer(AudioAnalyzer.SampleRate * 2 * 4); // 4 s of stereo
            capture = new WasapiLoopbackCapture();
            channels = capture.WaveFormat.Channels;
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            running = true;
            // A background thread does not keep the process alive. It starts before recording, so
            // it is already waiting when the first samples arrive.
            analysisThread = new Thread(AnalysisLoop) { IsBackground = true, Name = "Audio analysis" };
            analysisThread.Start();
            capture.StartRecording();
        }

        public void Stop()
        {
            if (!running) return;
            // Cleared first so the loop exits after its current hop or 2 ms sleep. Join then waits
            // for that hop to finish.
            running = false;
            capture.StopRecording();
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            capture.Dispose();
            analysisThread.Join();
        }

        /// <summary>Takes the newest published frame, if one came since the last poll.</summary>
        public void PollFrame()
        {
            // The dwell from publish to take is added to the total, so LatTotalPipelineMs spans
            // capture write to render poll.
            if (slots.TryTakeNewest(out VisualFrame frame, out long publishedTicks))
            {
                frame.LatTripleDwellMs = Ms(Stopwatch.GetTimestamp() - publishedTicks);
                frame.LatTotalPipelineMs += frame.LatTripleDwellMs;
                latest = frame;
            }
        }

        public VisualFrame GetLatestFrame() => latest;

        /// <summary>
        /// Each getter returns the same reused array on every call, so the next call overwrites
        /// what a caller still holds.
        /// </summary>
        public float[] GetSpectrum() => CopySpectrum(spectrum, spectrumOut);
        public float[] GetLeftSpectrum() => CopySpectrum(leftSpectrum, leftSpectrumOut);
        public float[] GetRightSpectrum() => CopySpectrum(rightSpectrum, rightSpectrumOut);

        /// <summary>
        /// Unlike the getters, this copies even before the first hop, when the arrays are still all
        /// zeros. Shorter targets receive only the first bins.
        /// </summary>
        public void GetRawSpectrumsInto(float[] mono, float[] left, float[] right)
        {
            lock (spectrumLock)
            {
                Array.Copy(spectrum, mono, Math.Min(Bins, mono.Length));
                Array.Copy(leftSpectrum, left, Math.Min(Bins, left.Length));
                Array.Copy(rightSpectrum, right, Math.Min(Bins, right.Length));
            }
        }

        /// <summary>
        /// Switches which of the analyzer's two feature sets its public properties return; the CPU
        /// features are computed either way.
        /// </summary>
        public void SetGpuAnalysisActive(bool active) => Analyzer.GpuActive = active;

        /// <summary>Null until the first hop is analysed.</summary>
        private float[] CopySpectrum(float[] source, float[] copy)
        {
            lock (spectrumLock)
            {
                if (!haveSpectrum) return null;
                Array.Copy(source, copy, Bins);
                return copy;
            }
        }

        /// <summary>
        /// Runs on NAudio's capture thread and allocates a new array per callback. BytesRecorded /
        /// 4 is the number of 32-bit floats; for stereo they arrive as L, R, L, R.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // The capture format is 32-bit float, interleaved.
            var samples = new float[e.BytesRecorded / 4];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, samples.Length * 4);
            ring.Write(samples, 0, samples.Length);
            // The stamp lets AnalyseHop measure how long audio waited in the ring before analysis.
            Interlocked.Exchange(ref lastWriteTicks, Stopwatch.GetTimestamp());
        }

        /// <summary>A capture that fails (no device, an unreadable file) stops with its error; the
        /// analysis then sees no more audio.</summary>
        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            // The capture stops without restarting. AnalysisLoop then waits in its sleep branch
            // until Stop.
            if (e.Exception != null) DXRenderer.DebugLogger.Error(e.Exception.ToString());
        }

        /// <summary>
        /// With a Frequency of 10,000,000 ticks per second, 200,000 ticks gives 20 ms.
        /// </summary>
        private static float Ms(long ticks) => ticks * 1000f / Stopwatch.Frequency;

        private void AnalysisLoop()
        {
            // 1920 floats for stereo: 960 frames of two interleaved channels.
            var interleaved = new float[Hop * channels];
            int filled = 0;
            long hops = 0;
            while (running)
            {
                // Reads may return fewer samples than asked. Filled carries a partial hop over to
                // the next pass, so a hop is analysed only when complete.
                filled += ring.Read(interleaved, filled, interleaved.Length - filled);
                if (filled < interleaved.Length)
                {
                    // Without the sleep the loop would spin while the ring is short of a hop.
                    Thread.Sleep(2);
                    continue;
                }
                filled = 0;
                hops++;
                // The time passed on is an audio clock counted from samples consumed: hop 1 is
                // 0.02 s and hop 50 is 1.0 s. Capture gaps therefore do not appear as elapsed
                // time.
                AnalyseHop(interleaved, hops * Hop / (float)AudioAnalyzer.SampleRate);
            }
        }

        // Analysis state, used only by the analysis thread.
        private readonly float[] monoHistory = new float[FftSize], leftHistory = new float[FftSize], rightHistory = new float[FftSize], dspHistory = new float[FftSize];
        private readonly float[] hopL = new float[Hop], hopR = new float[Hop], hopM = new float[Hop], hopDsp = new float[Hop];
        private readonly float[] fftOut = new float[FftSize], monoBins = new float[Bins], leftBins = new float[Bins], rightBins = new float[Bins], dspBins = new float[Bins];
        private readonly GainStagingChain gainChain = new GainStagingChain();
        private readonly THDMeter thdMeter = new THDMeter(FftSize);
        private readonly PhaseCorrelator phaseCorrelator = new PhaseCorrelator();
        private readonly RoomEstimator room = new RoomEstimator();
        private readonly StreamTracker streams = new StreamTracker();
        private readonly EnfTracker enf = new EnfTracker();
        private readonly LoudnessMeter loudness = new LoudnessMeter();
        /// <summary>
        /// Set on the first hop so Prepare runs once, on the analysis thread, before any Process
        /// call.
        /// </summary>
        private bool prepared;

        private void AnalyseHop(float[] interleaved, float time)
        {
            if (!prepared)
            {
                gainChain.Prepare(AudioAnalyzer.SampleRate, Hop);
                thdMeter.Prepare(AudioAnalyzer.SampleRate, FftSize);
                phaseCorrelator.Prepare(AudioAnalyzer.SampleRate, Hop);
                prepared = true;
            }
            long t0 = Stopwatch.GetTimestamp();
            // Measures the time since the newest write, not the exact age of this hop's samples.
            float dwellMs = Ms(t0 - Interlocked.Read(ref lastWriteTicks));
            // Fixed at 0.02 s, since each hop is exactly 960 samples.
            float dt = Hop / (float)AudioAnalyzer.SampleRate;

            for (int i = 0; i < Hop; i++)
            {
                hopL[i] = interleaved[i * channels];
                // With one channel the right sample reads the left, and only the first two
                // channels are used when there are more. The mono mix of two equal channels equals
                // either channel.
                hopR[i] = interleaved[i * channels + (channels > 1 ? 1 : 0)];
                hopM[i] = 0.5f * (hopL[i] + hopR[i]);
            }
            // Each history ends with this hop. For the first two hops the window still holds
            // zeros: after hop 1, 1088 of its 2048 samples are zero.
            Slide(monoHistory, hopM);
            Slide(leftHistory, hopL);
            Slide(rightHistory, hopR);
            long t1 = Stopwatch.GetTimestamp();

            // The FFTs run outside the lock. Readers then get all three spectra from the same hop,
            // since the lock is held only for the copies.
            Spectrum(monoHistory, monoBins);
            Spectrum(leftHistory, leftBins);
            Spectrum(rightHistory, rightBins);
            lock (spectrumLock)
            {
                Array.Copy(monoBins, spectrum, Bins);
                Array.Copy(leftBins, leftSpectrum, Bins);
                Array.Copy(rightBins, rightSpectrum, Bins);
                haveSpectrum = true;
            }
            long t2 = Stopwatch.GetTimestamp();

            // Uses the analysis thread's own monoBins, not the shared copy, so it needs no lock.
            Analyzer.Process(monoBins, hopM, time);
            long t3 = Stopwatch.GetTimestamp();

            // Must follow Process because it reads the analyzer's bands, transient and energy for
            // this hop.
            room.Update(dt, Analyzer.Bands, Analyzer.Transient, Analyzer.Energy);
            streams.Update(monoBins, AudioAnalyzer.BinHz, dt);
            enf.Process(hopM);
            thdMeter.Process(monoHistory, Span<float>.Empty);
            phaseCorrelator.ProcessStereo(hopL, hopR);
            // The gain chain's output gets its own history and spectrum. BuildFrame reads the DSP
            // bands from these.
            gainChain.Process(hopM, hopDsp);
            Slide(dspHistory, hopDsp);
            Spectrum(dspHistory, dspBins);
            loudness.Process(hopL, hopR);
            long t4 = Stopwatch.GetTimestamp();

            // Must come after every tracker update, because the frame reads their results for this
            // hop.
            VisualFrame frame = BuildFrame(time, dt);
            long t5 = Stopwatch.GetTimestamp();
            frame.LatBufferDwellMs = dwellMs;
            frame.LatDeinterleaveMs = Ms(t1 - t0);
            frame.LatFFTComputeMs = Ms(t2 - t1);
            frame.LatBrainProcessMs = Ms(t3 - t2);
            frame.LatBrainUpdateMs = Ms(t4 - t3);
            frame.LatFrameBuildMs = Ms(t5 - t4);
            // Covers the ring wait plus all analysis. PollFrame later adds the time the frame
            // waits in the slots.
            frame.LatTotalPipelineMs = dwellMs + Ms(t5 - t0);
            slots.Publish(frame);
        }

        /// <summary>Moves the history back by one hop and appends the hop at its end.</summary>
        private static void Slide(float[] history, float[] hop)
        {
            // Assumes the hop is no longer than the history. With 2048 and 960, samples 960..2047
            // move to 0..1087 and the hop fills 1088..2047.
            Array.Copy(history, hop.Length, history, 0, history.Length - hop.Length);
            Array.Copy(hop, 0, history, history.Length - hop.Length, hop.Length);
        }

        private void Spectrum(float[] history, float[] bins)
        {
            // Only the first Bins values are kept as the spectrum.
            FFTProvider.ComputeMagnitudeSpectrum(history, fftOut, FftSize);
            Array.Copy(fftOut, bins, Bins);
        }

        // Rule state for the frame's section, look and profile.
        private float fastEnergy, slowEnergy, sectionTime, transientAverage, lastBeatShown = -1f, lastBurst = -1f, lastSectionChange = -1f;
        private float burstIntensity;
        /// <summary>
        /// Section starts at 0, the intro. Drops counts drops entered so far and chooses between
        /// the first, second and third variants of each section.
        /// </summary>
        private int section, drops, burstType, frames, pendingSection;
        private float pendingTime;
        private readonly float[] profile = new float[12];

        /// <summary>
        /// Sections 2, 5 and 8 are the first, second and third drop; 1, 4 and 7 the matching
        /// builds; 3 and 6 breakdowns; 9 the outro.
        /// </summary>
        private static bool IsDrop(int s) => s == 2 || s == 5 || s == 8;
        /// <summary>A level in dB as 0..1: 0 at -60 dB and below, 1 at 0 dB.</summary>
        private static float Level01(float db) => MathUtils.Saturate((db + 60f) / 60f);
        /// <summary>
        /// Wraps into 0..1, including negatives: Frac(-0.25) is 0.75, since Floor gives -1.
        /// </summary>
        private static float Frac(float x) => x - (float)Math.Floor(x);

        private VisualFrame BuildFrame(float time, float dt)
        {
            var a = Analyzer;
            float[] b = a.Bands;
            var f = new VisualFrame
            {
                Band0 = b[0], Band1 = b[1], Band2 = b[2], Band3 = b[3], Band4 = b[4], Band5 = b[5], Band6 = b[6], Band7 = b[7],
                BeatIntensity = a.BeatIntensity, KickLevel = a.KickLevel, Transient = a.Transient, Envelope = a.Envelope,
                Overall = a.Energy, IsSilent = a.IsSilent ? 1f : 0f, SpectralClarity = a.SpectralClarity,
                BeatAnticipation = a.BeatAnticipation,
                BPM = a.Bpm, TempoConfidence = a.TempoConfidence, KickConfidence = a.KickConfidence,
                BeatCount = a.BeatCount, PhraseBeat = a.BeatCount % 16,
                KeyRoot = a.KeyRoot, KeyIsMinor = a.KeyIsMinor ? 1f : 0f, KeyConfidence = a.KeyConfidence,
                ChordRoot = a.ChordRoot, ChordIsMinor = a.ChordIsMinor ? 1f : 0f, ChordConfidence = a.ChordConfidence,
            };
            // Starting above zero keeps the shares finite on an all-zero spectrum; both shares are
            // then 0.
            float sum = 1e-6f;
            for (int i = 0; i < 8; i++)
            {
                sum += b[i];
                // The strict comparison leaves a tie with the lower band.
                if (b[i] > b[f.DominantBand]) f.DominantBand = i;
            }
            float lowShare = (b[0] + b[1] + b[2]) / sum, highShare = (b[5] + b[6] + b[7]) / sum;
            // Flags hold for 100 ms so that a render loop polling slower than the hops still sees them.
            if (a.BeatDetected) lastBeatShown = time;
            // With 20 ms hops an onset at 1.00 s shows on the hops at 1.00 through 1.08, about
            // five frames.
            f.BeatDetected = lastBeatShown >= 0f && time - lastBeatShown < 0.1f ? 1f : 0f;
            transientAverage += (a.Transient - transientAverage) * MathUtils.Saturate(dt * 2f);
            // Persistence is 1 with no transients and reaches 0 once the smoothed transient is 1/3
            // or more. The smoothing moves 4 % of the way per hop.
            f.MotionPersistence = MathUtils.Saturate(1f - transientAverage * 3f);

            // Stereo image from this hop's channels.
            float sl = 0f, sr = 0f, sm = 0f, ss = 0f;
            for (int i = 0; i < Hop; i++)
            {
                sl += hopL[i] * hopL[i]; sr += hopR[i] * hopR[i];
                float m = hopL[i] + hopR[i], d = hopL[i] - hopR[i];
                sm += m * m; ss += d * d;
            }
            float rmsL = (float)Math.Sqrt(sl / Hop), rmsR = (float)Math.Sqrt(sr / Hop);
            // InputGain applies here as in the analyzer; an RMS of 0.1 is -20 dB, which reads
            // 0.667.
            f.LeftEnergy = Level01(20f * (float)Math.Log10(rmsL * a.InputGain + 1e-10f));
            f.RightEnergy = Level01(20f * (float)Math.Log10(rmsR * a.InputGain + 1e-10f));
            // -1 is left only, +1 right only, 0 equal RMS.
            f.StereoBalance = (rmsR - rmsL) / (rmsR + rmsL + 1e-9f);
            // Identical channels give 0, opposite channels give 1, and equal uncorrelated channels
            // about 0.5.
            f.StereoWidth = (float)(Math.Sqrt(ss) / (Math.Sqrt(sm) + Math.Sqrt(ss) + 1e-9));
            f.PhaseCorrelationDSP = phaseCorrelator.Correlation;
            // Maps the correlator's -1..1 onto 0..1.
            f.PhaseCorrelation = (phaseCorrelator.Correlation + 1f) * 0.5f;

            // Section: a fast loudness against a slow one. Rising is a build, 5 dB above and loud is a
            // drop, falling away is a breakdown (or the outro after the third drop, or the intro
            // before the first); each holds at least 2 s. Silence is section 10.
            // Both start as running means, so the first seconds are not read as a build.
            frames++;
            // On frame 1 the rate is 1, so both start at the first energy. The fast one uses
            // 1/frames until its 0.06 takes over at frame 17; the slow one until its 0.002 does at
            // frame 500, after 10 s.
            fastEnergy += (a.Energy - fastEnergy) * Math.Max(dt * 3f, 1f / frames);
            slowEnergy += (a.Energy - slowEnergy) * Math.Max(dt * 0.1f, 1f / frames);
            sectionTime += dt;
            // Energy is a dB scale, so 0.1 is 6 dB.
            float rise = fastEnergy - slowEnergy;
            int next = section;
            // Leaving silence resumes where the count of drops left off: the intro, or the
            // breakdown after the first or second drop.
            if (a.IsSilent) next = LightingBrain.SectionSilence;
            else if (section == LightingBrain.SectionSilence) next = drops == 0 ? 0 : drops == 1 ? 3 : 6;
            else if (sectionTime > 2f)
            {
                // Inside a drop the count already includes it. In section 2 with drops = 1 a high
                // rise keeps section 2, while in section 3 with drops = 1 it leads to section 5.
                int dropNumber = IsDrop(section) ? drops : drops + 1;
                if (rise > 0.08f && fastEnergy > 0.5f) next = dropNumber <= 1 ? 2 : dropNumber == 2 ? 5 : 8;
                else if (rise > 0.03f && !IsDrop(section)) next = drops == 0 ? 1 : drops == 1 ? 4 : 7;
                else if (rise < -0.08f) next = drops == 0 ? 0 : drops >= 3 ? 9 : drops == 1 ? 3 : 6;
            }
            // A new section must be called for 0.5 s running (silence at once), so a jump in level
            // that passes through the build range on its way up becomes a drop.
            pendingTime = next == pendingSection ? pendingTime + dt : 0f;
            // The pending timer restarts whenever the candidate changes, and it also runs while
            // the candidate equals the current section.
            pendingSection = next;
            bool enteredDrop = false;
            if (next != section && (next == LightingBrain.SectionSilence || pendingTime >= 0.5f))
            {
                // Counted only when coming from outside a drop, so each drop adds one to drops.
                enteredDrop = IsDrop(next) && !IsDrop(section);
                if (enteredDrop) drops++;
                section = next;
                sectionTime = 0f;
                lastSectionChange = time;
            }
            bool changedRecently = lastSectionChange >= 0f && time - lastSectionChange < 0.1f;
            // Category 1 is a build, 2 a drop, 3 a breakdown and 0 the intro, outro or silence.
            int category = section == 1 || section == 4 || section == 7 ? 1 : IsDrop(section) ? 2 : section == 3 || section == 6 ? 3 : 0;
            f.Section = section;
            // A rise of 1/12 or more saturates the first factor, and the second ramps over 4 s. A
            // rise of 0.05 two seconds in gives 0.6 × 0.5 = 0.3.
            f.SectionConfidence = section == LightingBrain.SectionSilence ? 1f : MathUtils.Saturate(Math.Abs(rise) * 12f) * MathUtils.Saturate(sectionTime / 4f);
            // Each section steps the hue by 0.37: section 0 is 0.62, section 1 is 0.99 and section
            // 2 is 0.36.
            f.SectionHueCenter = Frac(0.62f + section * 0.37f);
            f.SectionHueRange = MathUtils.Saturate(0.05f + 0.3f * fastEnergy);

            // Look: hue from the section and the brightness of the sound, intensities from level,
            // beats and where the energy sits in the spectrum.
            float centroidNorm = MathUtils.Saturate((float)Math.Log(Math.Max(a.SpectralCentroid, 1f) / 200f, 2) / 6f);
            // Dull sound pushes the hue to the low edge of the section's range and bright sound to
            // the high edge.
            f.BaseHue = Frac(f.SectionHueCenter + f.SectionHueRange * (centroidNorm * 2f - 1f));
            f.Brightness = MathUtils.Saturate(0.15f + 0.85f * a.Envelope);
            f.BloomIntensity = MathUtils.Saturate(a.Envelope * (0.4f + 0.6f * lowShare) + 0.3f * a.BeatIntensity);
            f.BeamIntensity = MathUtils.Saturate(a.Envelope * highShare * 2f + 0.5f * a.Transient);
            f.DynamicLightIntensity = MathUtils.Saturate(0.6f * a.BeatIntensity + 0.4f * a.Transient);
            f.AmbientLightIntensity = MathUtils.Saturate(0.5f * a.Envelope + 0.5f * room.Reverb);
            f.EffectIntensity = MathUtils.Saturate(a.Envelope * (0.5f + a.SpectralFlux) * (category == 2 ? 1f : category == 1 ? 0.7f : 0.4f));
            // An envelope of 1 at 120 BPM with full tempo confidence gives 0.667; zero confidence
            // halves it.
            f.MovementIntensity = MathUtils.Saturate(a.Envelope * a.Bpm / 180f * (0.5f + 0.5f * a.TempoConfidence));
            f.ColorPulse = MathUtils.Saturate(a.BeatIntensity * (0.5f + 0.5f * a.SpectralClarity));
            float saturation = 0.5f + 0.5f * a.SpectralClarity;
            (f.ColorR, f.ColorG, f.ColorB) = Hsv(f.BaseHue, saturation, f.Brightness);
            (f.Color2R, f.Color2G, f.Color2B) = Hsv(f.BaseHue + f.SectionHueRange, saturation, 0.8f * f.Brightness + 0.2f * a.BeatIntensity);
            (f.Color3R, f.Color3G, f.Color3B) = Hsv(f.BaseHue - f.SectionHueRange, 0.8f * saturation, 0.6f * f.Brightness);

            // Bursts: on entering a drop (type 3), or on a strong onset at most once a second, typed by
            // where the energy sits (0 low, 1 mid, 2 high).
            if (enteredDrop || (a.BeatDetected && a.Transient > 0.7f && (lastBurst < 0f || time - lastBurst > 1f)))
            {
                lastBurst = time;
                // Entering a drop always gives type 3. Otherwise low content over half the total
                // gives 0, high content over 0.4 gives 2, and anything else gives 1.
                burstType = enteredDrop ? 3 : lowShare >= highShare && lowShare > 0.5f ? 0 : highShare > 0.4f ? 2 : 1;
                burstIntensity = MathUtils.Saturate(0.2f + a.Transient);
            }
            // Like the beat flag, a burst stays visible for 100 ms.
            bool burst = lastBurst >= 0f && time - lastBurst < 0.1f;
            f.TriggerEffectBurst = burst ? 1f : 0f;
            f.EffectBurstType = burstType;
            f.EffectBurstIntensity = burst ? burstIntensity : 0f;
            f.GroupBehaviorMode = category;
            // With a 0.5 s period and 0.25 s since the last beat the fraction is 0.5. Beat 2 of
            // the bar then gives a phase of (2 + 0.5) / 4 = 0.625, cycling once per four beats.
            float beatFraction = a.Tempo.BeatPeriod > 0f && a.Tempo.LastBeatTime >= 0f ? MathUtils.Saturate((time - a.Tempo.LastBeatTime) / a.Tempo.BeatPeriod) : 0f;
            f.GroupBehaviorPhase = ((a.BeatCount % 4) + beatFraction) / 4f;
            // A fast energy of 0.6 gives mode 2. Only a fast energy of 1 reaches 3.
            f.DesiredEffectMode = Math.Min(3, (int)(fastEnergy * 4f));
            f.ShouldChangeEffectMode = changedRecently ? 1f : 0f;
            f.AtmosphereDensity = MathUtils.Saturate(0.5f * room.Reverb + 0.5f * f.MotionPersistence * a.Envelope);
            // These counts scale the 0..1 intensities to the number of active lights: up to 16
            // dynamic, 8 beams, and 4 each for ambient and bloom.
            f.DynamicLightsActive = (int)Math.Round(f.DynamicLightIntensity * 16f);
            f.BeamsActive = (int)Math.Round(f.BeamIntensity * 8f);
            f.AmbientActive = (int)Math.Round(f.AmbientLightIntensity * 4f);
            f.BloomActive = (int)Math.Round(f.BloomIntensity * 4f);

            // Profile of the music so far: a running mean at first, then a 30 s average.
            float rate = Math.Max(dt / 30f, 1f / frames);
            // The order here must match the Profile assignments below, slot by slot.
            float[] now = { a.Energy, lowShare, highShare, MathUtils.Saturate(a.Bpm / 200f), a.Transient, f.StereoWidth, a.Dynamics, f.BloomIntensity, 1f - a.Envelope, f.MovementIntensity, a.SpectralClarity, room.RoomSize };
            for (int i = 0; i < profile.Length; i++) profile[i] += (now[i] - profile[i]) * rate;
            f.ProfileEnergy = profile[0]; f.ProfileBass = profile[1]; f.ProfileTreble = profile[2]; f.ProfileTempo = profile[3];
            f.ProfilePunch = profile[4]; f.ProfileStereo = profile[5]; f.ProfileDynamic = profile[6]; f.ProfileGlow = profile[7];
            f.ProfileBarScale = profile[8]; f.ProfileMotionSpeed = profile[9]; f.ProfileSaturation = profile[10]; f.ProfilePerspective = profile[11];

            f.Stream0F0 = streams.StreamF0[0]; f.Stream0Energy = streams.StreamEnergy[0]; f.Stream0Onset = streams.StreamOnset[0]; f.Stream0Harm = streams.StreamHarm[0]; f.Stream0Stab = streams.StreamStab[0]; f.Stream0Type = streams.StreamType[0];
            f.Stream1F0 = streams.StreamF0[1]; f.Stream1Energy = streams.StreamEnergy[1]; f.Stream1Onset = streams.StreamOnset[1]; f.Stream1Harm = streams.StreamHarm[1]; f.Stream1Stab = streams.StreamStab[1]; f.Stream1Type = streams.StreamType[1];
            f.Stream2F0 = streams.StreamF0[2]; f.Stream2Energy = streams.StreamEnergy[2]; f.Stream2Onset = streams.StreamOnset[2]; f.Stream2Harm = streams.StreamHarm[2]; f.Stream2Stab = streams.StreamStab[2]; f.Stream2Type = streams.StreamType[2];
            f.Stream3F0 = streams.StreamF0[3]; f.Stream3Energy = streams.StreamEnergy[3]; f.Stream3Onset = streams.StreamOnset[3]; f.Stream3Harm = streams.StreamHarm[3]; f.Stream3Stab = streams.StreamStab[3]; f.Stream3Type = streams.StreamType[3];
            f.RoomSize = room.RoomSize; f.RoomWallHard = room.WallHard; f.RoomEcho = room.EchoDensity; f.RoomReverb = room.Reverb; f.RoomFloor = room.FloorLevel; f.RoomTilt = room.Tilt;
            f.EnfFreqDev = enf.FreqDevHz; f.EnfAmp = enf.Amp; f.EnfRegion = enf.Region; f.EnfDrift = enf.Drift; f.EnfHarm = enf.HarmAmp;

            // Meters: levels per channel over this hop, loudness, distortion, the gain chain's bands.
            f.PeakDbL = PeakDb(hopL); f.PeakDbR = PeakDb(hopR);
            f.RmsDbL = 20f * (float)Math.Log10(rmsL + 1e-10f); f.RmsDbR = 20f * (float)Math.Log10(rmsR + 1e-10f);
            f.CrestFactorDbL = f.PeakDbL - f.RmsDbL; f.CrestFactorDbR = f.PeakDbR - f.RmsDbR;
            f.MomentaryLUFS = loudness.Momentary; f.ShortTermLUFS = loudness.ShortTerm; f.IntegratedLUFS = loudness.Integrated;
            f.THDPercentage = thdMeter.THDPercentage;
            float[] dsp = new float[8];
            // Amplitudes of the gain chain's output spectrum, left unclamped unlike the analyzer's
            // bands.
            for (int i = 0; i < 8; i++) dsp[i] = AudioAnalyzer.BandAmplitude(dspBins, i);
            f.DspBand0 = dsp[0]; f.DspBand1 = dsp[1]; f.DspBand2 = dsp[2]; f.DspBand3 = dsp[3]; f.DspBand4 = dsp[4]; f.DspBand5 = dsp[5]; f.DspBand6 = dsp[6]; f.DspBand7 = dsp[7];
            return f;
        }

        private static float PeakDb(float[] hop)
        {
            float peak = 0f;
            foreach (float s in hop) peak = Math.Max(peak, Math.Abs(s));
            // Digital silence reads -200 dB, because log10 of 1e-10 is -10.
            return 20f * (float)Math.Log10(peak + 1e-10f);
        }

        /// <summary>HSV to RGB, each in 0..1; the hue wraps.</summary>
        private static (float r, float g, float b) Hsv(float hue, float saturation, float value)
        {
            // The hue is scaled to six colour sectors. A hue of 0.5 lands on 3, so x equals c and
            // full saturation and value give cyan, (0, 1, 1).
            hue = Frac(hue) * 6f;
            saturation = MathUtils.Saturate(saturation);
            value = MathUtils.Saturate(value);
            float c = value * saturation, x = c * (1f - Math.Abs(hue % 2f - 1f)), m = value - c;
            (float r, float g, float b) = hue < 1f ? (c, x, 0f) : hue < 2f ? (x, c, 0f) : hue < 3f ? (0f, c, x) : hue < 4f ? (0f, x, c) : hue < 5f ? (x, 0f, c) : (c, 0f, x);
            return (r + m, g + m, b + m);
        }
    }
}
