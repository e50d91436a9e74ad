/*
 * A topmost tool window shows live readouts from the audio frame, the render graph, the visual
 * director and the vision feedback object, and lets the user change director mode and mood, switch
 * vision and brain on and off, and send goals to the brain. The constructor builds an eight-row
 * table layout and wires every button to change state and then call UpdateToggleStates, which
 * recolours the controls to match. UpdateSnapshot and Log may be called from any thread; they
 * marshal onto the UI thread with a blocking Invoke before touching controls. Log, UpdateSnapshot
 * and SendGoalToBrain all write to one rich text log through AppendLogText. They share
 * _lastSuggestion so that each brain evaluation is printed only once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using StageSimWASAPI;

namespace DXRenderer
{
    /// <summary>
    /// Overlay showing live visual diagnostics with director, vision and brain controls.
    /// </summary>
    public class DirectorHUD : Form
    {
        // Director controls
        private readonly VisualDirectorBot _director;
        /// <summary>
        /// May be null: every use below goes through a null check or the ?. operator, and a null
        /// object reads as OFF.
        /// </summary>
        private readonly OllamaVisionFeedback _ollama;

        // DarkRoomJukeBox brain
        private StageSimWASAPI.MusicBrainAI _musicAI;

        // Reads (live)
        private readonly Label _headerLabel;
        private readonly Label _audioLabel;
        private readonly Label _directorLabel;
        private readonly Label _feedbackLabel;

        // Toggle buttons
        private readonly Button _btnDirectorAuto;
        private readonly Button _btnDirectorObserve;
        private readonly Button _btnDirectorOff;
        private readonly Button _btnOllamaToggle;
        private readonly Button _btnBrainToggle;
        private readonly Button _btnGenerate;
        private readonly Button _btnClear;
        private readonly FlowLayoutPanel _moodPanel;

        // DarkRoomJukeBox brain log
        private readonly RichTextBox _agentLog;
        private readonly TextBox _goalInput;
        private readonly Button _sendButton;

        /// <summary>
        /// A longer vision observation is cut here and gets "..." appended. For example, a
        /// 100-character text becomes its first 80 characters plus "...", 83 in all.
        /// </summary>
        private const int MaxVisionLength = 80;

        // Track last brain suggestion to avoid duplicating in log
        private string _lastSuggestion = "";

        // Color scheme
        private static readonly Color BgDark = Color.FromArgb(13, 17, 23);
        private static readonly Color BgCard = Color.FromArgb(22, 27, 34);
        private static readonly Color PanelBg = Color.FromArgb(13, 17, 23);
        private static readonly Color TextPrimary = Color.FromArgb(230, 237, 243);
        private static readonly Color TextSecondary = Color.FromArgb(125, 133, 144);
        private static readonly Color AccentCyan = Color.FromArgb(0, 255, 204);
        private static readonly Color AccentRed = Color.FromArgb(255, 107, 107);
        private static readonly Color AccentAmber = Color.FromArgb(240, 192, 64);
        private static readonly Color AccentGreen = Color.FromArgb(63, 185, 80);
        private static readonly Color AccentPurple = Color.FromArgb(188, 140, 255);
        private static readonly Color AccentBlue = Color.FromArgb(88, 166, 255);
        private static readonly Color BorderDark = Color.FromArgb(48, 54, 61);

        /// <summary>
        /// Indexed by frame.Section. The eleven entries cover indices 0 to 10; any other index
        /// shows "?".
        /// </summary>
        private static readonly string[] SectionNames = { "INTRO", "BUILD", "DROP_A", "BREAKDOWN", "BUILD_2", "DROP_B", "BREAK_2", "BUILD_3", "FINAL", "OUTRO", "SILENCE" };

        /// <summary>
        /// director must not be null, because the mode and mood handlers and UpdateToggleStates
        /// dereference it directly. ollama and musicAI may be null.
        /// </summary>
        public DirectorHUD(VisualDirectorBot director, OllamaVisionFeedback ollama, StageSimWASAPI.MusicBrainAI musicAI = null)
        {
            _director = director;
            _ollama = ollama;
            _musicAI = musicAI;

            Text = "AI Director";
            Size = new Size(440, 640);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(10, 10);
            // Keeps the HUD above other windows, including the render window it describes.
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            BackColor = BgDark;
            ForeColor = TextPrimary;
            Font = new Font("Consolas", 9F);
            MaximizeBox = false;
            MinimizeBox = false;

            // Main layout: header + sections + log + input
            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                Padding = new Padding(0)
            };
            // One column as wide as the window, so no row pushes the others past its right edge.
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Auto-size rows take their content's height. Only the log row, at 100 percent,
            // absorbs the height the fixed 640-pixel window has left over.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // header
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // audio
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // director
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // feedback
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // toggles
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // mood panel
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // agent log
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // input

            // ═══ HEADER ═══
            var headerPanel = new Panel
            {
                BackColor = BgCard,
                Dock = DockStyle.Fill,
                Height = 36
            };
            var titleLabel = new Label
            {
                Text = "DIRECTOR HUD",
                ForeColor = AccentCyan,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                Dock = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0)
            };
            // This initial text is replaced by the director's ModeLabel when UpdateToggleStates
            // runs at the end of the constructor.
            _headerLabel = new Label
            {
                Text = "AUTO",
                ForeColor = AccentAmber,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Right,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 12, 0)
            };
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(_headerLabel);
            mainPanel.Controls.Add(headerPanel, 0, 0);

            // ═══ AUDIO SECTION ═══
            _audioLabel = MakeSectionLabel("AUDIO", AccentCyan);
            mainPanel.Controls.Add(_audioLabel, 0, 1);

            _directorLabel = MakeSectionLabel("DIRECTOR", AccentBlue);
            mainPanel.Controls.Add(_directorLabel, 0, 2);

            _feedbackLabel = MakeSectionLabel("FEEDBACK", AccentPurple);
            mainPanel.Controls.Add(_feedbackLabel, 0, 3);

            // ═══ TOGGLES ═══
            var togglePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(12, 4, 12, 4),
                BackColor = BgDark
            };

            // Each mode button sets the director's mode and then refreshes. Only the button
            // matching the current mode gets a tinted background, so the three buttons act as a
            // single choice.
            _btnDirectorAuto = MakeToggleButton("AUTO", AccentAmber);
            _btnDirectorAuto.Click += (s, e) => { _director.Mode = VisualDirectorBot.DirectorMode.Auto; UpdateToggleStates(); };
            _btnDirectorObserve = MakeToggleButton("OBSERVE", AccentPurple);
            _btnDirectorObserve.Click += (s, e) => { _director.Mode = VisualDirectorBot.DirectorMode.Observe; UpdateToggleStates(); };
            _btnDirectorOff = MakeToggleButton("OFF", AccentRed);
            _btnDirectorOff.Click += (s, e) => { _director.Mode = VisualDirectorBot.DirectorMode.Off; UpdateToggleStates(); };
            _btnOllamaToggle = MakeToggleButton("VISION OFF", AccentGreen);
            // Flips vision on or off. With no vision object, the click only refreshes and the
            // button stays "VISION OFF".
            _btnOllamaToggle.Click += (s, e) => { if (_ollama != null) _ollama.Enabled = !_ollama.Enabled; UpdateToggleStates(); };
            _btnBrainToggle = MakeToggleButton("BRAIN OFF", AccentBlue);
            _btnBrainToggle.Click += (s, e) => { if (_musicAI != null) _musicAI.Enabled = !_musicAI.Enabled; UpdateToggleStates(); };
            _btnGenerate = MakeToggleButton("GENERATE", AccentCyan);
            // GENERATE and CLEAR log their action but do not refresh the toggles, so CLEAR's
            // highlight catches up on the next snapshot.
            _btnGenerate.Click += (s, e) => { _ollama?.RequestGenerate(); Log("Full shader generation requested"); };
            _btnClear = MakeToggleButton("CLEAR", AccentRed);
            _btnClear.Click += (s, e) => { _ollama?.ClearAdjustments(); Log("Ollama adjustments cleared"); };

            togglePanel.Controls.Add(_btnDirectorAuto);
            togglePanel.Controls.Add(_btnDirectorObserve);
            togglePanel.Controls.Add(_btnDirectorOff);
            togglePanel.Controls.Add(_btnOllamaToggle);
            togglePanel.Controls.Add(_btnBrainToggle);
            togglePanel.Controls.Add(_btnGenerate);
            togglePanel.Controls.Add(_btnClear);
            mainPanel.Controls.Add(togglePanel, 0, 4);

            // ═══ MOOD PANEL ═══
            var moodLabel = new Label
            {
                Text = "MOOD PRESET",
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 8F),
                Dock = DockStyle.Top,
                Padding = new Padding(12, 4, 0, 0),
                BackColor = BgDark
            };
            _moodPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 0, 12, 4),
                BackColor = BgDark
            };
            // Adds one button per MoodPreset value. The enum value is stored in Tag, so both the
            // click handler and UpdateToggleStates read the mood back from the button itself.
            foreach (VisualDirectorBot.MoodPreset mood in Enum.GetValues(typeof(VisualDirectorBot.MoodPreset)))
            {
                var btn = new Button
                {
                    Text = mood.ToString(),
                    Tag = mood,
                    AutoSize = true,
                    BackColor = BgCard,
                    ForeColor = TextPrimary,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                    Padding = new Padding(8, 2, 8, 2),
                    Margin = new Padding(0, 0, 4, 0)
                };
                btn.Click += (s, e) => { _director.Mood = (VisualDirectorBot.MoodPreset)((Button)s).Tag; UpdateToggleStates(); };
                _moodPanel.Controls.Add(btn);
            }
            var moodSection = new Panel { Dock = DockStyle.Fill, AutoSize = true, BackColor = BgDark };
            // The Fill panel is added before the Top-docked label because WinForms docks
            // later-added controls first. This lets the label claim the top edge while the panel
            // fills the rest.
            moodSection.Controls.Add(_moodPanel);
            moodSection.Controls.Add(moodLabel);
            mainPanel.Controls.Add(moodSection, 0, 5);

            // ═══ DARKROOMJUKEBOX BRAIN LOG ═══
            var logPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgDark,
                Padding = new Padding(12, 4, 12, 4)
            };

            var agentLabel = new Label
            {
                Text = "DarkRoomJukeBox BRAIN",
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 8F),
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 2)
            };

            // Read-only: text enters only through AppendLogText, which sets a colour for each
            // piece it appends.
            _agentLog = new RichTextBox
            {
                ReadOnly = true,
                BackColor = BgCard,
                ForeColor = TextPrimary,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8F),
                Dock = DockStyle.Fill,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };

            // Input row
            var inputRow = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = PanelBg
            };

            _sendButton = new Button
            {
                Text = "SEND",
                Width = 60,
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = BgCard,
                ForeColor = AccentCyan,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };

            // Single-line box; the goal is taken from it by SendGoalToBrain.
            _goalInput = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = PanelBg,
                ForeColor = TextPrimary,
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Set a goal for the brain..."
            };
            _goalInput.KeyDown += (s, e) =>
            {
                // Enter without Shift sends the goal. Suppressing the key press keeps the Enter
                // from being processed further by the text box.
                if (e.KeyCode == Keys.Enter && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    SendGoalToBrain();
                }
            };

            _sendButton.Click += (s, e) => SendGoalToBrain();

            // Same docking order rule: the text box fills whatever the 60-pixel SEND button,
            // docked right, leaves.
            inputRow.Controls.Add(_goalInput);
            inputRow.Controls.Add(_sendButton);

            // The log is added first and the label last, so the label docks to the top, the input
            // row to the bottom, and the log fills the space between them.
            logPanel.Controls.Add(_agentLog);
            logPanel.Controls.Add(inputRow);
            logPanel.Controls.Add(agentLabel);

            mainPanel.Controls.Add(logPanel, 0, 6);

            // ═══ FOOTER ═══
            AppendLogText("[BRAIN] ", TextSecondary);
            AppendLogText("AI Director HUD Online\n", TextSecondary);
            AppendLogText("[BRAIN] ", TextSecondary);
            AppendLogText("Use visual controls 1-9,0-2 for quick access\n", TextSecondary);
            
            // Static text only; no key handling is done in this form.
            var footerLabel = new Label
            {
                Text = "Visual controls: 1-9 (FFT/LFO/morph), 0 (cycle radii), 2 (toggle fractal) | F4 fullscreen | Esc windowed",
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 7F),
                Dock = DockStyle.Bottom,
                TextAlign = ContentAlignment.BottomLeft,
                Padding = new Padding(12, 2, 12, 4),
                BackColor = BgDark
            };
            mainPanel.Controls.Add(footerLabel, 0, 7);

            Controls.Add(mainPanel);
            // Syncs the header and the button highlights with the director's current state and any
            // null objects before the first snapshot arrives.
            UpdateToggleStates();
        }

        /// <summary>
        /// Uses a fixed height instead of auto-sizing, so the label does not grow with its text.
        /// title is shown only until UpdateSnapshot overwrites the whole text.
        /// </summary>
        private static Label MakeSectionLabel(string title, Color accentColor)
        {
            return new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = 70,
                BackColor = BgCard,
                ForeColor = TextPrimary,
                Font = new Font("Consolas", 8F),
                Padding = new Padding(12, 4, 12, 4),
                BorderStyle = BorderStyle.None
            };
        }

        /// <summary>
        /// activeColor is the button's text colour. The background is what UpdateToggleStates
        /// changes to show whether a toggle is active.
        /// </summary>
        private static Button MakeToggleButton(string text, Color activeColor)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                BackColor = BgCard,
                ForeColor = activeColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(0, 0, 4, 0)
            };
        }

        /// <summary>
        /// Reads the current director, vision and brain state and restyles the header and buttons.
        /// It runs after each button click and at the end of every snapshot, always on the UI
        /// thread.
        /// </summary>
        private void UpdateToggleStates()
        {
            _headerLabel.Text = _director.ModeLabel;
            _headerLabel.ForeColor = _director.Mode switch
            {
                VisualDirectorBot.DirectorMode.Auto => AccentAmber,
                VisualDirectorBot.DirectorMode.Observe => AccentPurple,
                VisualDirectorBot.DirectorMode.Off => AccentRed,
                _ => TextSecondary
            };

            // Each mode has its own dark tint. Since Mode holds one value at a time, at most one
            // of the three buttons is tinted.
            _btnDirectorAuto.BackColor = _director.Mode == VisualDirectorBot.DirectorMode.Auto
                ? Color.FromArgb(60, 50, 20) : BgCard;
            _btnDirectorObserve.BackColor = _director.Mode == VisualDirectorBot.DirectorMode.Observe
                ? Color.FromArgb(50, 40, 70) : BgCard;
            _btnDirectorOff.BackColor = _director.Mode == VisualDirectorBot.DirectorMode.Off
                ? Color.FromArgb(70, 30, 30) : BgCard;

            // Three-way text: a null or disabled object gives OFF, since null != true; enabled and
            // connected gives ON; enabled but not connected gives WAIT.
            _btnOllamaToggle.Text = _ollama?.Enabled != true
                ? "VISION OFF"
                : _ollama.IsConnected ? "VISION ON" : "VISION WAIT";
            _btnOllamaToggle.BackColor = _ollama?.Enabled == true ?
                (_ollama.IsConnected ? Color.FromArgb(20, 50, 30) : Color.FromArgb(50, 40, 20)) : BgCard;

            _btnBrainToggle.Text = _musicAI?.Enabled != true
                ? "BRAIN OFF"
                : _musicAI.IsConnected ? "BRAIN ON" : "BRAIN WAIT";
            _btnBrainToggle.BackColor = _musicAI?.Enabled == true
                ? (_musicAI.IsConnected ? Color.FromArgb(20, 30, 50) : Color.FromArgb(40, 35, 20)) : BgCard;

            _btnGenerate.BackColor = BgCard;
            // Tinted only while curves are active. With a null vision object, the lifted
            // comparison null > 0 is false, so the plain background is used.
            _btnClear.BackColor = _ollama?.Graph.ActiveCurveCount > 0 ? Color.FromArgb(50, 25, 25) : BgCard;

            // Every child of _moodPanel must carry a MoodPreset in Tag, or the unboxing cast below
            // throws.
            foreach (Control c in _moodPanel.Controls)
            {
                VisualDirectorBot.MoodPreset btnMood = (VisualDirectorBot.MoodPreset)c.Tag;
                c.BackColor = btnMood == _director.Mood ? Color.FromArgb(30, 60, 90) : BgCard;
            }
        }

        // Thread-safe log append
        public void Log(string message)
        {
            // Invoke is synchronous: a background caller waits until the UI thread has written the
            // line.
            if (InvokeRequired)
            {
                Invoke(new Action(() => Log(message)));
                return;
            }

            // Local time in 24-hour form, for example "14:05:09".
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            AppendLogText($"[{timestamp}] ", TextSecondary);
            AppendLogText($"{message}\n", TextPrimary);
            ScrollToBottom();
        }

        // Thread-safe snapshot update
        public void UpdateSnapshot(QuadBufferedVisuals.VisualFrame frame,
                                   RenderGraph graph,
                                   VisualDirectorBot director,
                                   OllamaVisionFeedback ollama)
        {
            // The caller's thread blocks until the UI thread has finished the update, because
            // Invoke is synchronous.
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateSnapshot(frame, graph, director, ollama)));
                return;
            }

            // Skips the update once the form is closed, or before its handle exists, so no label
            // is written to then.
            if (IsDisposed || !IsHandleCreated)
                return;

            // ── AUDIO SECTION ──
            string sectionName = frame.Section >= 0 && frame.Section < SectionNames.Length ? SectionNames[frame.Section] : "?";
            // Any nonzero IsSilent value counts as silence.
            bool isSilent = frame.IsSilent != 0;

            // F0 rounds BPM to a whole number, so 127.6 shows as "128". F2 shows two decimals.
            _audioLabel.Text = $"SECT  {sectionName}\n" +
                              $"BPM   {frame.BPM:F0}  |  Beat {frame.BeatIntensity:F2}\n" +
                              $"Trans {frame.Overall:F2}  |  Clar {frame.SpectralClarity:F2}\n" +
                              $"Motion {frame.MotionPersistence:F2}\n" +
                              $"Bands {frame.Band1:F2} / {frame.Band3:F2} / {frame.Band6:F2}\n" +
                              $"State {(isSilent ? "SILENCE" : "PLAY")}";

            // ── DIRECTOR SECTION ──
            _directorLabel.Text = $"Mode  {director?.ModeLabel ?? "?"}\n" +
                                $"Node  {director?.CurrentGraphNode ?? "?"}\n" +
                                $"Mood  {director?.Mood}\n" +
                                $"Intensity {graph.Intensity:F2}\n" +
                                $"Pulse {graph.Pulse:F2}  Accent {graph.Accent:F2}\n" +
                                $"ColorShift {graph.ColorShift:F2}\n" +
                                $"Speed {graph.Speed:F2}  Zoom {graph.Zoom:F2}";

            // ── FEEDBACK SECTION ──
            string ollamaStatus = ollama?.Enabled != true
                ? "OFF"
                : ollama.IsConnected ? "CONNECTED" : "OFFLINE";

            string visionText = ollama?.VisionObservation?.Trim() ?? "";
            if (visionText.Length > MaxVisionLength) visionText = visionText.Substring(0, MaxVisionLength) + "...";

            // The suggestion is cut at 60 characters and the goal at 40, each with "..." added, to
            // keep the label's lines short.
            string uiSuggestion = ollama?.Graph.LastSuggestion?.Trim() ?? "";
            if (uiSuggestion.Length > 60) uiSuggestion = uiSuggestion.Substring(0, 60) + "...";

            string musicStatus = _musicAI?.Enabled != true
                ? "OFF"
                : _musicAI.IsConnected ? "CONNECTED" : "OFFLINE";

            string goal = _musicAI?.CurrentGoal?.Trim() ?? "";
            if (goal.Length > 40) goal = goal.Substring(0, 40) + "...";

            // AutoApply takes precedence, so it shows AUTO; otherwise an autonomous current mode
            // shows AUTONOMOUS, and everything else, a null vision object included, shows MANUAL.
            // With a null vision object the fast values format as empty text, and the step reads
            // 0/0 without a brain.
            _feedbackLabel.Text = $"Vision  {ollamaStatus}  |  {(ollama?.AutoApply == true ? "AUTO" : ollama?.IsCurrentModeAutonomous == true ? "AUTONOMOUS" : "MANUAL")}\n" +
                                $"Curves  {ollama?.Graph.ActiveCurveCount ?? 0}  Keyframes {ollama?.Graph.TotalKeyframeCount ?? 0}\n" +
                                $"Fast: bri={ollama?.FastBrightness:F2}  mot={ollama?.FastMotion:F2}  var={ollama?.FastColorVariance:F2}\n" +
                                $"See: {visionText}\n" +
                                $"Ikr: {uiSuggestion}\n" +
                                $"Brain  {musicStatus}: {goal}\n" +
                                $"Step {_musicAI?.PlanIndex ?? 0}/{_musicAI?.PlanCount ?? 0}";

            // Show DarkRoomJukeBox evaluation in log (avoid duplicates)
            if (_musicAI != null)
            {
                // Logs the latest evaluation only if it is non-empty and differs from the last one
                // printed.
                var eval = _musicAI.GetLatestEvaluation();
                if (eval != null && !string.IsNullOrEmpty(eval.Suggestion) && eval.Suggestion != _lastSuggestion)
                {
                    _lastSuggestion = eval.Suggestion;
                    AppendLogText("[DarkRoomJukeBox] ", AccentGreen);
                    AppendLogText($"{eval.Suggestion}\n", TextPrimary);
                    ScrollToBottom();
                }
            }

            // Refreshing on every snapshot lets a connection change, such as WAIT turning to ON,
            // and the CLEAR highlight show up without a click.
            UpdateToggleStates();
        }

        // ── DARKROOMJUKEBOX BRAIN INTERACTION ──

        private void AppendLogText(string text, Color color)
        {
            // Writes are dropped silently once the form or log is disposed; lines written before
            // the handle exists, as the constructor's are, are kept. Callers never get an exception
            // while the window is closing.
            if (IsDisposed || _agentLog.IsDisposed)
                return;

            // A zero-length selection at the end makes SelectionColor apply only to the appended
            // text. Resetting the colour afterwards stops later text from inheriting it.
            _agentLog.SelectionStart = _agentLog.TextLength;
            _agentLog.SelectionLength = 0;
            _agentLog.SelectionColor = color;
            _agentLog.AppendText(text);
            _agentLog.SelectionColor = _agentLog.ForeColor;
        }

        /// <summary>
        /// Separate from AppendLogText so that several appends can share one scroll.
        /// </summary>
        private void ScrollToBottom()
        {
            _agentLog.SelectionStart = _agentLog.TextLength;
            _agentLog.ScrollToCaret();
        }

        /// <summary>
        /// Runs on the UI thread from the SEND click or the Enter key. The await resumes on the UI
        /// thread, so the log can be edited after it.
        /// </summary>
        private async void SendGoalToBrain()
        {
            // Empty or whitespace-only input returns before Clear, so it stays in the box.
            string goal = _goalInput.Text.Trim();
            if (string.IsNullOrEmpty(goal))
                return;

            _goalInput.Clear();
            AppendLogText($"\n[YOU] ", AccentBlue);
            AppendLogText($"{goal}\n", TextPrimary);
            ScrollToBottom();

            // Without a brain, the goal is echoed but sent nowhere.
            if (_musicAI == null)
            {
                AppendLogText("[BRAIN] ", TextSecondary);
                AppendLogText("Brain not connected. Waiting for C# server...\n", TextSecondary);
                ScrollToBottom();
                return;
            }

            // Sending a goal turns a disabled brain on. The button text updates on the next
            // snapshot, because UpdateToggleStates is not called here.
            if (!_musicAI.Enabled)
            {
                _musicAI.Enabled = true;
                AppendLogText("[BRAIN] ", TextSecondary);
                AppendLogText("Enabled brain automatically.\n", TextSecondary);
            }

            AppendLogText("[DarkRoomJukeBox] ", AccentGreen);
            // The text length just before the append is the start offset of the "Planning..."
            // line.
            int planningAt = _agentLog.TextLength;
            AppendLogText("Planning...\n", TextSecondary);
            ScrollToBottom();

            try
            {
                await _musicAI.SetGoalAsync(goal);
                var plan = _musicAI.Plan;
                // Deletes the "Planning..." line where it was written, so a Log or UpdateSnapshot
                // entry arriving during the await stays whole.
                _agentLog.SelectionStart = planningAt;
                // "Planning...\n" is 12 characters, so the selection covers exactly that line and
                // nothing written after it.
                _agentLog.SelectionLength = "Planning...\n".Length;
                _agentLog.SelectedText = "";

                // An empty plan prints nothing here; only a new evaluation, if any, follows.
                if (plan.Count > 0)
                {
                    AppendLogText("[DarkRoomJukeBox] ", AccentGreen);
                    AppendLogText($"Goal: {goal}\n", TextPrimary);
                    AppendLogText($"Plan ({plan.Count} steps):\n", TextPrimary);
                    foreach (var step in plan)
                    {
                        // Each step prints two lines, such as "  1. action=value" and "     when
                        // condition".
                        AppendLogText($"  {step.Step}. {step.Action}={step.Value}\n", TextSecondary);
                        AppendLogText($"     when {step.DoneWhen}\n", TextSecondary);
                    }
                    AppendLogText("\n", TextPrimary);
                }

                // Updates _lastSuggestion as UpdateSnapshot does, so the next snapshot does not log
                // the same evaluation again.
                var eval = _musicAI.GetLatestEvaluation();
                if (eval != null && !string.IsNullOrEmpty(eval.Suggestion) && eval.Suggestion != _lastSuggestion)
                {
                    _lastSuggestion = eval.Suggestion;
                    AppendLogText("[DarkRoomJukeBox] ", AccentGreen);
                    AppendLogText($"{eval.Suggestion}\n", TextPrimary);
                }
            }
            catch (Exception ex)
            {
                // Any exception from SetGoalAsync or from printing the plan becomes a red line. If
                // the failure came before the removal, the "Planning..." line stays in the log.
                AppendLogText("[BRAIN] Error: ", AccentRed);
                AppendLogText($"{ex.Message}\n", AccentRed);
            }

            // Scrolls once at the end for both the success and the error path.
            ScrollToBottom();
        }
    }
}
