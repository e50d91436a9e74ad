/*
 * Edits the mode definitions that ModeBuilder lists, loads and saves, and pushes the results into
 * the running DX12Renderer. Picking an entry in the left list loads its file into `def`, and
 * PopulateEditor then copies `def` into the controls. Edits come back by two routes. Shape,
 * source, count and binding changes are written into the selected ObjectDef as they happen, while
 * ApplyEditor copies the other boxes into `def` just before a duplicate or save. The `loading`
 * flag is raised while code fills controls, so change handlers neither mark `dirty` nor write into
 * the definition. A 400 ms timer makes the list follow the renderer's current mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Text;

namespace DXRenderer
{
    /// <summary>
    /// Mode Builder editor window: a list of saved and built-in modes, a definition
    /// form for the current mode (camera, objects, center object) and an editable
    /// view of the mode's generated shader chunk.
    /// </summary>
    public class ModeBuilderEditor : Form
    {
        /// <summary>
        /// Dropdown items for an object's shape. AddStarterObjects seeds objects with entries 0, 1
        /// and 5 of this array.
        /// </summary>
        private static readonly string[] ShapeTypes = { StringTable.StringResource78(), StringTable.StringResource583(), StringTable.StringResource584(), StringTable.StringResource585(), StringTable.StringResource586(), StringTable.StringResource587() };
        /// <summary>
        /// Dropdown items for an object's bind source. The starter objects use entries 0, 1 and 2.
        /// </summary>
        private static readonly string[] SourceTypes = { StringTable.StringResource590(), StringTable.StringResource591(), StringTable.StringResource592(), StringTable.StringResource593(), StringTable.StringResource594(), StringTable.StringResource550() };
        /// <summary>
        /// Archetype names. Entries 1, 2 and 3 are compared against elsewhere to choose the starter
        /// camera, the starter objects and whether the center object applies. Entry 0 and any other
        /// text fall to the default branches.
        /// </summary>
        private static readonly string[] ArchetypeTypes = { StringTable.StringResource560(), StringTable.StringResource561(), StringTable.StringResource562(), StringTable.StringResource563() };
        /// <summary>
        /// Camera type names. NewMode uses entry 3 for archetype 1, entry 1 for archetype 3, and
        /// entry 0 for the rest.
        /// </summary>
        private static readonly string[] CameraTypes = { StringTable.StringResource570(), StringTable.StringResource562(), StringTable.StringResource571(), StringTable.StringResource572(), StringTable.StringResource569() };
        /// <summary>
        /// Keys into camFields. PopulateEditor indexes camFields with each key, so the constructor
        /// loops must create a box for all seven or PopulateEditor throws KeyNotFoundException.
        /// </summary>
        private static readonly string[] CameraFields = { "speed", "radius", "height", "targetY", "pos", "lookAt", "fov" };
        /// <summary>
        /// Binding names an object can carry. Each one gets a box in bindBoxes and is used as a key
        /// in ObjectDef.Bind.
        /// </summary>
        private static readonly string[] ObjectFields = { StringTable.StringResource603(), StringTable.StringResource606(), StringTable.StringResource604(), StringTable.StringResource605(), StringTable.StringResource608(), StringTable.StringResource609(), StringTable.StringResource610(), StringTable.StringResource611(), StringTable.StringResource607(), StringTable.StringResource612(), StringTable.StringResource613() };
        /// <summary>
        /// The first seven ObjectFields entries in the same order. These are the bindings editable
        /// on the center object.
        /// </summary>
        private static readonly string[] CenterFields = { StringTable.StringResource603(), StringTable.StringResource606(), StringTable.StringResource604(), StringTable.StringResource605(), StringTable.StringResource608(), StringTable.StringResource609(), StringTable.StringResource610() };

        private readonly DX12Renderer renderer;
        /// <summary>
        /// Called with the mode name after the renderer accepts a new runtime slot. It is optional.
        /// </summary>
        private readonly Action<string>? onModeRegistered;
        /// <summary>
        /// Called after every renderer.SetMode made by save or generate. It is optional.
        /// </summary>
        private readonly Action? onModeSelected;

        /// <summary>
        /// Snapshot from ModeBuilder.ListDefs. RefreshModeList rebuilds this list and the modeList
        /// items together, so index i in one matches index i in the other. The name field is how a
        /// mode is found again after the list changes.
        /// </summary>
        private List<(string name, string path, bool builtIn, string summary, string archetype)> defs = new();
        /// <summary>
        /// The definition being edited. Opening, creating or duplicating a mode replaces or renames
        /// it, and the object handlers mutate its ObjectDefs in place.
        /// </summary>
        private ModeBuilder.ModeDef def = new();
        /// <summary>
        /// File behind `def`. It is emptied for new and duplicated modes that have no file yet.
        /// </summary>
        private string currentPath = "";
        /// <summary>
        /// `loading` mutes change handlers while code fills controls. `isBuiltIn` marks the open
        /// mode as a fixed one. `dirty` means the boxes hold edits not yet saved.
        /// </summary>
        private bool loading, isBuiltIn, dirty;

        // left: mode list
        private readonly ListBox modeList;
        private readonly Button newBtn, dupBtn, deleteBtn;

        // mode tab
        private readonly TextBox nameBox, titleBox;
        private readonly ComboBox archetypeBox;
        private readonly CheckBox floorBox;
        private readonly ComboBox camTypeBox;
        /// <summary>
        /// One box per CameraFields key, filled by the two camera rows below.
        /// </summary>
        private readonly Dictionary<string, TextBox> camFields = new();

        // objects
        private readonly ListBox objList;
        private readonly Button addObjBtn, removeObjBtn;
        private readonly ComboBox oShape, oSource;
        private readonly TextBox oCount;
        /// <summary>
        /// One box per ObjectFields key. The boxes show and edit the bindings of the object
        /// selected in objList only.
        /// </summary>
        private readonly Dictionary<string, TextBox> bindBoxes = new();

        // center section
        private readonly GroupBox centerGroup;
        /// <summary>
        /// One box per CenterFields key. The boxes map onto def.Center.Bind.
        /// </summary>
        private readonly Dictionary<string, TextBox> centerBoxes = new();

        // generator tab
        private readonly TextBox genBox;
        private readonly Button genFromEditorBtn, saveBtn, saveAsBtn;
        private readonly Label statusLabel;

        /// <summary>
        /// Builds the controls, wires their handlers and starts the sync timer. It fills the mode
        /// list last, so every handler is already in place when the first selection opens a mode.
        /// </summary>
        public ModeBuilderEditor(DX12Renderer renderer, Action<string>? onModeRegistered = null, Action? onModeSelected = null)
        {
            this.renderer = renderer;
            this.onModeRegistered = onModeRegistered;
            this.onModeSelected = onModeSelected;

            Text = "Mode Builder";
            Width = 950;
            Height = 820;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(60, 30);
            FormBorderStyle = FormBorderStyle.Sizable;
            TopMost = true;
            BackColor = Color.FromArgb(28, 28, 32);
            ForeColor = Color.FromArgb(220, 220, 220);
            Font = new Font("Segoe UI", 9f);

            modeList = new ListBox { Width = 200, Dock = DockStyle.Fill };
            newBtn = new Button { Text = "+ New", Width = 60 };
            dupBtn = new Button { Text = "Duplicate", Width = 60 };
            deleteBtn = new Button { Text = "Delete", Width = 55 };

            nameBox = new TextBox { Width = 150 };
            titleBox = new TextBox { Width = 300 };
            archetypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            floorBox = new CheckBox { Text = "floor", Width = 80 };
            camTypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };

            objList = new ListBox { Width = 120, Height = 190 };
            addObjBtn = new Button { Text = "Add", Width = 55 };
            removeObjBtn = new Button { Text = "Remove", Width = 55 };
            oShape = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 85 };
            oCount = new TextBox { Width = 80 };
            oSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };

            centerGroup = new GroupBox { Text = "Center object (chain mode)", Height = 200, Width = 690 };

            genBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = false,
                Font = new Font("Consolas", 9f),
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 20, 24),
                ForeColor = Color.FromArgb(200, 215, 200),
                AcceptsTab = true,
            };
            genFromEditorBtn = new Button { Text = "Generate from editor", Width = 120 };
            saveBtn = new Button { Text = "Save", Width = 80 };
            saveAsBtn = new Button { Text = "Save As", Width = 120 };
            statusLabel = new Label { Width = 700, ForeColor = Color.Gray, Height = 40 };

            // Mode list on the left, editor (tabs + Save + status) on the right.
            var hSplit = new SplitContainer { Dock = DockStyle.Fill, Panel1MinSize = 160 };
            // SplitterDistance is set once the form is loaded and sized. An exception from a
            // distance outside the allowed range is swallowed, which leaves the default split in
            // place.
            Load += (_, __) =>
            {
                try { hSplit.SplitterDistance = 230; } catch { }
            };

            // ---------------- Left pane: mode list ----------------
            var listPane = new Panel { Dock = DockStyle.Fill };
            var listButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            listButtons.Controls.AddRange(new Control[] { newBtn, dupBtn, deleteBtn });
            // The Fill control is added before the Top-docked buttons because WinForms docks the
            // later-added control first. The buttons claim the top edge and the list fills what is
            // left.
            listPane.Controls.Add(modeList);
            listPane.Controls.Add(listButtons);
            modeList.Dock = DockStyle.Fill;
            modeList.BackColor = Color.FromArgb(22, 22, 26);
            modeList.ForeColor = Color.FromArgb(210, 210, 210);
            hSplit.Panel1.Controls.Add(listPane);

            // A selection made by code while `loading` is set is ignored by OpenSelectedMode. This
            // lets list rebuilds move the selection without reopening a mode.
            modeList.SelectedIndexChanged += (_, __) => OpenSelectedMode();
            newBtn.Click += (_, __) => NewMode();
            dupBtn.Click += (_, __) => DuplicateMode();
            deleteBtn.Click += (_, __) => DeleteMode();

            var rightPane = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(6) };
            var tabs = new TabControl { Width = 700, Height = 590 };

            // ---------------- Mode tab ----------------
            var modeTab = new TabPage("Mode");
            var modeFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            modeTab.Controls.Add(modeFlow);
            var modeRow = new FlowLayoutPanel { Width = 690, Height = 30, FlowDirection = FlowDirection.LeftToRight };
            modeRow.Controls.AddRange(new Control[] { Lbl("Name", 60), nameBox, Lbl("Title", 60), titleBox });
            modeFlow.Controls.Add(modeRow);
            var modeRow2 = new FlowLayoutPanel { Width = 690, Height = 30, FlowDirection = FlowDirection.LeftToRight };
            archetypeBox.Items.AddRange(ArchetypeTypes);
            floorBox.Checked = true;
            modeRow2.Controls.AddRange(new Control[] { Lbl("Archetype", 60), archetypeBox, floorBox });
            modeFlow.Controls.Add(modeRow2);

            var camGroup = new GroupBox { Text = "Camera", Width = 690, Height = 115 };
            var camFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var camTop = new FlowLayoutPanel { Width = 670, Height = 28, FlowDirection = FlowDirection.LeftToRight };
            camTypeBox.Items.AddRange(CameraTypes);
            camTop.Controls.AddRange(new Control[] { Lbl("Type", 60), camTypeBox });
            // The top row holds pos, lookAt and fov and the bottom row holds the other four.
            // Between them they create all seven CameraFields keys that PopulateEditor and
            // ApplyEditor index.
            foreach (var label in new[] { "pos", "lookAt", "fov" })
            {
                var t = new TextBox { Width = 170 };
                camFields[label] = t;
                camTop.Controls.AddRange(new Control[] { Lbl(label + " expr", 60), t });
            }
            camFlow.Controls.Add(camTop);
            var camBot = new FlowLayoutPanel { Width = 670, Height = 28, FlowDirection = FlowDirection.LeftToRight };
            foreach (var label in new[] { "speed", "radius", "height", "targetY" })
            {
                var t = new TextBox { Width = 110 };
                camFields[label] = t;
                camBot.Controls.AddRange(new Control[] { Lbl(label + " expr", 60), t });
            }
            camFlow.Controls.Add(camBot);
            camGroup.Controls.Add(camFlow);
            modeFlow.Controls.Add(camGroup);

            // Objects: list with Add/Remove on the left, the selected object's fields on the right.
            var objGroup = new GroupBox { Text = StringTable.StringResource948(), Width = 690, Height = 285 };
            var objFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var objRow = new FlowLayoutPanel { Width = 660, Height = 200, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            objRow.Controls.Add(objList);
            var objRight = new FlowLayoutPanel { Width = 525, Height = 195, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var objActRow = new FlowLayoutPanel { Width = 525, Height = 28, FlowDirection = FlowDirection.LeftToRight };
            oShape.Items.AddRange(ShapeTypes);
            oSource.Items.AddRange(SourceTypes);
            objActRow.Controls.AddRange(new Control[] { Lbl("Shape", 60), oShape, Lbl("Count", 45), oCount,
                Lbl("Bind from", 30), oSource });
            objRight.Controls.Add(objActRow);
            // One labelled row per binding name, inside a scrolling column beside the object list.
            foreach (var field in ObjectFields)
            {
                var row = new FlowLayoutPanel { Width = 525, Height = 22, FlowDirection = FlowDirection.LeftToRight };
                var t = new TextBox { Width = 400 };
                bindBoxes[field] = t;
                row.Controls.AddRange(new Control[] { Lbl(field + " expr", 70), t });
                objRight.Controls.Add(row);
            }
            objRow.Controls.Add(objRight);
            objFlow.Controls.Add(objRow);
            var objListButtons = new FlowLayoutPanel { Width = 670, Height = 32, FlowDirection = FlowDirection.LeftToRight };
            objListButtons.Controls.AddRange(new Control[] { addObjBtn, removeObjBtn });
            // The new ObjectDef is appended at the end. RefreshObjList keeps the previous
            // selection index, so the new object is selected only if nothing was selected before,
            // for example when the list was empty.
            addObjBtn.Click += (_, __) => { def.Objects.Add(new ModeBuilder.ObjectDef()); RefreshObjList(); };
            removeObjBtn.Click += (_, __) =>
            {
                // The bounds check covers an empty list or a stale index. After removal
                // RefreshObjList clamps the old index: removing item 2 of 3 leaves 2 items and
                // selects index 1.
                if (objList.SelectedIndex >= 0 && objList.SelectedIndex < def.Objects.Count)
                {
                    def.Objects.RemoveAt(objList.SelectedIndex);
                    RefreshObjList();
                }
            };
            objFlow.Controls.Add(objListButtons);
            objGroup.Controls.Add(objFlow);
            modeFlow.Controls.Add(objGroup);

            objList.SelectedIndexChanged += (_, __) => RefreshObjBoxes();
            // Shape and source go straight into the selected object. The list is redrawn so its
            // label shows the new value.
            oShape.SelectedIndexChanged += (_, __) => { if (!loading && CurrentObject() != null) { CurrentObject()!.Shape = oShape.Text; RefreshObjList(); } };
            oSource.SelectedIndexChanged += (_, __) => { if (!loading && CurrentObject() != null) { CurrentObject()!.Source = oSource.Text; RefreshObjList(); } };

            // Center object, shown only for the chain archetype.
            var centerFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            foreach (var field in CenterFields)
            {
                var row = new FlowLayoutPanel { Width = 670, Height = 22, FlowDirection = FlowDirection.LeftToRight };
                var t = new TextBox { Width = 540 };
                centerBoxes[field] = t;
                row.Controls.AddRange(new Control[] { Lbl(field + " expr", 70), t });
                centerFlow.Controls.Add(row);
            }
            centerGroup.Controls.Add(centerFlow);
            modeFlow.Controls.Add(centerGroup);

            // The center group shows only when the archetype is ArchetypeTypes entry 2, the same
            // test PopulateEditor and ApplyEditor use.
            archetypeBox.SelectedIndexChanged += (_, __) => centerGroup.Visible = archetypeBox.Text == StringTable.StringResource562();
            tabs.TabPages.Add(modeTab);

            // ---------------- Generator tab ----------------
            var genTab = new TabPage("Generator");
            var genPane = new Panel { Dock = DockStyle.Fill };
            var genHeader = new Label { Text = "Generated shapes.hlsl chunk (editable before save)", Dock = DockStyle.Top, Height = 22, ForeColor = Color.DarkOrange };
            // genBox is added first and brought to the front so it takes the space left after the
            // header docks at the top and the button row docks at the bottom.
            genPane.Controls.Add(genBox);
            genPane.Controls.Add(genHeader);
            genBox.BringToFront();
            var genRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.LeftToRight };
            // Writes the text in the box as is and reloads the shader. No definition or validation
            // step is involved.
            genFromEditorBtn.Click += (_, __) => GenerateFromText();
            genRow.Controls.Add(genFromEditorBtn);
            genPane.Controls.Add(genRow);
            genTab.Controls.Add(genPane);
            tabs.TabPages.Add(genTab);
            rightPane.Controls.Add(tabs);

            // ---------------- Bottom row ----------------
            var bottomRow = new FlowLayoutPanel { Width = 700, Height = 36, FlowDirection = FlowDirection.LeftToRight };
            saveBtn.Click += (_, __) => Save(false);
            saveAsBtn.Click += (_, __) => Save(true);
            bottomRow.Controls.AddRange(new Control[] { saveBtn, saveAsBtn });
            rightPane.Controls.Add(bottomRow);
            rightPane.Controls.Add(statusLabel);
            hSplit.Panel2.Controls.Add(rightPane);
            Controls.Add(hSplit);

            // Every typed edit marks the form unsaved unless the text came from code filling the
            // boxes.
            TextBox[] edits = { nameBox, titleBox, oCount };
            foreach (var v in edits.Concat(camFields.Values).Concat(bindBoxes.Values).Concat(centerBoxes.Values))
                v.TextChanged += (_, __) => { if (!loading) { dirty = true; } };
            archetypeBox.SelectedIndexChanged += (_, __) => { if (!loading) dirty = true; };
            camTypeBox.SelectedIndexChanged += (_, __) => { if (!loading) dirty = true; };
            oShape.SelectedIndexChanged += (_, __) => { if (!loading) dirty = true; };
            oSource.SelectedIndexChanged += (_, __) => { if (!loading) dirty = true; };
            floorBox.CheckedChanged += (_, __) => { if (!loading) dirty = true; };
            // The selected object takes its count and bindings as they are typed, as it takes its
            // shape and source, so selecting, adding or reshaping objects keeps the edits.
            oCount.TextChanged += (_, __) =>
            {
                // An integer count is stored in Count and clears CountExpr. Any other text is kept
                // as an expression. For example, "12" sets Count to 12, while "n*2" leaves Count
                // unchanged and stores "n*2". Empty text fails to parse, so it clears CountExpr
                // and keeps the previous Count.
                if (loading || CurrentObject() is not { } obj) return;
                string cnt = oCount.Text.Trim();
                if (int.TryParse(cnt, out int val)) { obj.Count = val; obj.CountExpr = ""; }
                else obj.CountExpr = cnt;
            };
            // Each handler captures its own binding name `f`, so a box writes only its own key.
            foreach (var f in bindBoxes.Keys)
                bindBoxes[f].TextChanged += (_, __) =>
                {
                    if (loading || CurrentObject() is not { } obj) return;
                    // A blank box removes the binding rather than storing an empty string. Other
                    // values are stored trimmed.
                    if (string.IsNullOrWhiteSpace(bindBoxes[f].Text)) obj.Bind.Remove(f);
                    else obj.Bind[f] = bindBoxes[f].Text.Trim();
                };

            // Polls the renderer every 400 ms. The timer is stopped and disposed when the form
            // closes.
            var modeLinkTimer = new System.Windows.Forms.Timer { Interval = 400 };
            modeLinkTimer.Tick += (_, __) => RefreshModeSelection();
            modeLinkTimer.Start();

            FormClosed += (_, __) => { modeLinkTimer.Stop(); modeLinkTimer.Dispose(); };

            // Fills the list and selects an entry, which opens that mode in the editor.
            RefreshModeList();
        }

        /// <summary>
        /// Keeps the mode highlighted in the left list in sync with the renderer's
        /// current mode, unless the list is loading or there are unsaved changes.
        /// </summary>
        private void RefreshModeSelection()
        {
            // Moving the selection would run OpenSelectedMode. While `dirty`, that would raise the
            // discard prompt on every tick, so syncing pauses until the edits are saved or
            // dropped.
            if (loading || dirty) return;
            var currentKey = renderer.CurrentModeKey;
            // Matches by name against the renderer's current key. A key with no listed definition
            // leaves the selection alone.
            int target = defs.FindIndex(d => d.name == currentKey);
            if (target >= 0 && modeList.SelectedIndex != target)
                modeList.SelectedIndex = target;
        }

        private static Label Lbl(string t, int w = 60) => new Label { Text = t, Width = w, TextAlign = ContentAlignment.MiddleLeft };

        /// <summary>
        /// Returns null when nothing is selected or when the list index has not yet caught up with
        /// def.Objects.
        /// </summary>
        private ModeBuilder.ObjectDef? CurrentObject() =>
            objList.SelectedIndex >= 0 && objList.SelectedIndex < def.Objects.Count ? def.Objects[objList.SelectedIndex] : null;

        /// <summary>
        /// Rebuilds the list and reselects the open mode by name, so a save keeps it open.
        /// `loading` is held during the rebuild so the selection changes neither reopen the mode
        /// nor prompt. If the name is gone, the first entry is chosen instead.
        /// </summary>
        private void RefreshModeList()
        {
            var prevName = def?.Name ?? "";
            loading = true;
            defs = ModeBuilder.ListDefs();
            modeList.Items.Clear();
            foreach (var d in defs)
                modeList.Items.Add((d.builtIn ? "[fixed] " : StringTable.StringResource62()) + d.name + StringTable.StringResource955() + d.summary);
            int idx = defs.FindIndex(d => d.name == prevName);
            // An index of -1 clears the selection when the previous name is not listed.
            modeList.SelectedIndex = idx;
            loading = false;
            if (idx < 0 && modeList.Items.Count > 0)
            {
                modeList.SelectedIndex = 0;
                if (modeList.SelectedIndex != 0) OpenSelectedMode();
            }
        }

        private void OpenSelectedMode()
        {
            if (loading) return;
            int idx = modeList.SelectedIndex;
            if (idx < 0 || idx >= defs.Count) return;
            // The discard prompt appears only when unsaved edits would be lost by moving to a
            // different mode.
            if (dirty && def.Name != defs[idx].name)
            {
                if (MessageBox.Show("Discard unsaved changes?", "Mode Builder", MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    // On refusal the previous mode's entry is reselected with `loading` raised, so
                    // this method does not run again for it and the edits stay in place.
                    loading = true;
                    int back = defs.FindIndex(d => d.name == def.Name);
                    if (back >= 0) modeList.SelectedIndex = back;
                    loading = false;
                    return;
                }
            }
            var loaded = ModeBuilder.LoadDefFile(defs[idx].path);
            // A definition that fails to load leaves the current `def` and the editor unchanged.
            if (loaded == null) { Status("could not load definition"); return; }
            def = loaded;
            currentPath = defs[idx].path;
            isBuiltIn = defs[idx].builtIn;
            PopulateEditor();
            Status(isBuiltIn ? "Built-in mode (read-only) - Save As to customize" : def.Title + "  -  " + def.Archetype + StringTable.StringResource422());
        }

        /// <summary>
        /// Copies `def` into every control with the handlers muted, refreshes the generated-code
        /// view and clears `dirty`. Callers that want the result counted as unsaved set `dirty`
        /// again afterwards.
        /// </summary>
        private void PopulateEditor()
        {
            loading = true;
            nameBox.Text = def.Name;
            titleBox.Text = def.Title;
            archetypeBox.Text = def.Archetype;
            floorBox.Checked = def.Floor;
            camTypeBox.Text = def.Camera.Type;
            foreach (var f in CameraFields) camFields[f].Text = CameraField(f);
            RefreshObjList();
            foreach (var f in CenterFields)
                centerBoxes[f].Text = def.Center != null && def.Center.Bind.TryGetValue(f, out var binding) ? binding : "";
            centerGroup.Visible = def.Archetype == StringTable.StringResource562();
            Preview();
            loading = false;
            dirty = false;
        }

        /// <summary>
        /// Reads the CameraDef property named by a CameraFields key. Any key not matched above,
        /// "targetY" included, returns TargetY.
        /// </summary>
        private string CameraField(string f) => f switch
        {
            "speed" => def.Camera.Speed,
            "radius" => def.Camera.Radius,
            "height" => def.Camera.Height,
            "pos" => def.Camera.Pos,
            "lookAt" => def.Camera.LookAt,
            "fov" => def.Camera.Fov,
            _ => def.Camera.TargetY,
        };

        /// <summary>
        /// Redraws the object labels from def.Objects and then reloads the field boxes for the
        /// selection.
        /// </summary>
        private void RefreshObjList()
        {
            int prev = objList.SelectedIndex;
            objList.Items.Clear();
            for (int i = 0; i < def.Objects.Count; i++)
            {
                var o = def.Objects[i];
                // The label shows the expression when one is set, otherwise the number. For
                // example, an object with an empty CountExpr and Count 4 at index 1 reads "1
                // <shape> x 4 -> <source>" plus a suffix.
                string count = !string.IsNullOrWhiteSpace(o.CountExpr) ? o.CountExpr : o.Count.ToString();
                objList.Items.Add($"{i} {o.Shape} x {count} -> {o.Source}{StringTable.StringResource422()}");
            }
            if (objList.Items.Count > 0)
                objList.SelectedIndex = Math.Clamp(prev < 0 ? 0 : prev, 0, objList.Items.Count - 1);
            RefreshObjBoxes();
        }

        private void RefreshObjBoxes()
        {
            var obj = CurrentObject();
            loading = true;
            // With no object selected, the count and binding boxes are emptied, but the shape and
            // source dropdowns keep their last values.
            if (obj == null)
            {
                oCount.Text = "";
                foreach (var t in bindBoxes.Values) t.Text = "";
            }
            else
            {
                oShape.Text = obj.Shape;
                // Shows the expression if there is one, otherwise the numeric count. This is the
                // reverse of how the count handler stores it.
                oCount.Text = string.IsNullOrWhiteSpace(obj.CountExpr) ? obj.Count.ToString() : obj.CountExpr;
                oSource.Text = obj.Source;
                foreach (var f in ObjectFields)
                    bindBoxes[f].Text = obj.Bind.TryGetValue(f, out var b) ? b : "";
            }
            loading = false;
        }

        /// <summary>
        /// Shows the current contents of the generated file ModeBuilder gives for this mode name.
        /// </summary>
        private void Preview()
        {
            string path = ModeBuilder.GeneratedFileFor(def.Name);
            genBox.Text = path != null ? File.ReadAllText(path) : "// Open a mode first.";
        }

        /// <summary>
        /// Copies the mode-level boxes into `def`. Callers run this before DuplicateMode renames
        /// the definition or Save validates and writes it.
        /// </summary>
        private void ApplyEditor()
        {
            // Only the object selected in the list is written back here; the others took their
            // edits as they were typed.
            def.Name = nameBox.Text.Trim();
            def.Title = titleBox.Text.Trim();
            def.Archetype = archetypeBox.Text;
            def.Floor = floorBox.Checked;
            // The camera is rebuilt from the type box and the seven expression boxes each time.
            def.Camera = new ModeBuilder.CameraDef
            {
                Type = camTypeBox.Text,
                Speed = camFields["speed"].Text,
                Radius = camFields["radius"].Text,
                Height = camFields["height"].Text,
                TargetY = camFields["targetY"].Text,
                Pos = camFields["pos"].Text,
                LookAt = camFields["lookAt"].Text,
                Fov = camFields["fov"].Text,
            };
            var obj = CurrentObject();
            if (obj != null)
            {
                string cnt = oCount.Text.Trim();
                if (int.TryParse(cnt, out int val)) { obj.Count = val; obj.CountExpr = ""; }
                else obj.CountExpr = cnt;
                // Bindings are rebuilt from the boxes. Clearing first means an emptied box drops
                // its key.
                obj.Bind.Clear();
                foreach (var f in ObjectFields)
                    if (!string.IsNullOrWhiteSpace(bindBoxes[f].Text)) obj.Bind[f] = bindBoxes[f].Text.Trim();
            }
            // Center bindings are written only for ArchetypeTypes entry 2. For other archetypes
            // def.Center is left as it was.
            if (def.Archetype == StringTable.StringResource562())
            {
                def.Center ??= new ModeBuilder.ObjectDef();
                def.Center.Bind.Clear();
                foreach (var f in CenterFields)
                    if (!string.IsNullOrWhiteSpace(centerBoxes[f].Text)) def.Center.Bind[f] = centerBoxes[f].Text.Trim();
            }
        }

        /// <summary>
        /// Starts an unsaved mode from the chosen archetype's starter objects. Cancelling either
        /// the discard prompt or the archetype dialog leaves the editor unchanged.
        /// </summary>
        private void NewMode()
        {
            if (dirty && MessageBox.Show("Discard unsaved changes?", "Mode Builder", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            string? archetype = PickArchetype();
            if (archetype == null) return;
            int n = 1;
            while (defs.Any(d => d.name == "custom_" + n)) n++;
            def = new ModeBuilder.ModeDef { Name = "custom_" + n, Title = StringTable.StringResource964(), Archetype = archetype };
            // The starting camera type depends on the archetype, as described at CameraTypes.
            def.Camera = archetype == StringTable.StringResource561() ? new ModeBuilder.CameraDef { Type = StringTable.StringResource572() }
                : archetype == StringTable.StringResource563() ? new ModeBuilder.CameraDef { Type = StringTable.StringResource562() }
                : new ModeBuilder.CameraDef { Type = StringTable.StringResource570() };
            AddStarterObjects(archetype, def);
            currentPath = ""; isBuiltIn = false;
            PopulateEditor();
            // Set after PopulateEditor, which clears it, so a new mode that was never saved still
            // triggers the discard prompt.
            dirty = true;
            Status("New " + archetype + StringTable.StringResource966());
        }

        /// <summary>
        /// Seeds a new mode with objects for its archetype. Archetype entry 2 also gets a Center
        /// object that has shape and source but no bindings.
        /// </summary>
        private static void AddStarterObjects(string archetype, ModeBuilder.ModeDef mode)
        {
            if (archetype == StringTable.StringResource561())
            {
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource78(), StringTable.StringResource590(), StringTable.StringResource590(),
                    StringTable.StringResource608(), StringTable.StringResource967(), StringTable.StringResource610(), StringTable.StringResource681()));
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource583(), StringTable.StringResource601(), StringTable.StringResource591(),
                    StringTable.StringResource603(), StringTable.StringResource968(), StringTable.StringResource608(), StringTable.StringResource969()));
            }
            else if (archetype == StringTable.StringResource562())
            {
                mode.Center = new ModeBuilder.ObjectDef { Shape = StringTable.StringResource78(), Source = StringTable.StringResource592() };
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource78(), StringTable.StringResource590(), StringTable.StringResource590(),
                    StringTable.StringResource608(), StringTable.StringResource970()));
            }
            else if (archetype == StringTable.StringResource563())
            {
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource587(), StringTable.StringResource590(), StringTable.StringResource590(),
                    StringTable.StringResource611(), StringTable.StringResource687(), StringTable.StringResource608(), StringTable.StringResource971()));
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource587(), StringTable.StringResource599(), StringTable.StringResource591(),
                    StringTable.StringResource608(), StringTable.StringResource972()));
            }
            else
            {
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource78(), StringTable.StringResource590(), StringTable.StringResource590(),
                    StringTable.StringResource608(), StringTable.StringResource970(), StringTable.StringResource610(), StringTable.StringResource681()));
                mode.Objects.Add(CreateObjectDef(StringTable.StringResource583(), StringTable.StringResource600(), StringTable.StringResource591(),
                    StringTable.StringResource606(), StringTable.StringResource973(), StringTable.StringResource608(), StringTable.StringResource683()));
            }
        }

        /// <summary>
        /// Builds an ObjectDef from literals. The count always goes into CountExpr, even when it
        /// looks numeric. `binds` is read as name/value pairs.
        /// </summary>
        internal static ModeBuilder.ObjectDef CreateObjectDef(string shape, string count, string source, params string[] binds)
        {
            var o = new ModeBuilder.ObjectDef { Shape = shape, CountExpr = count, Source = source };
            // An odd trailing element has no value and is skipped. For example, ("a", "1", "b")
            // sets only Bind["a"] = "1". A repeated name keeps its last value.
            for (int i = 0; i + 1 < binds.Length; i += 2) o.Bind[binds[i]] = binds[i + 1];
            return o;
        }

        /// <summary>
        /// Shows a small modal chooser with the first archetype preselected. It returns the chosen
        /// text on Create and null when the dialog is closed any other way.
        /// </summary>
        private string? PickArchetype()
        {
            using var dlg = new Form { Text = "New Mode", Width = 280, Height = 130, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            var combo = new ComboBox { Left = 15, Top = 15, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(ArchetypeTypes);
            combo.SelectedIndex = 0;
            var ok = new Button { Text = "Create", Left = 90, Top = 48, Width = 90, DialogResult = DialogResult.OK };
            dlg.Controls.Add(combo);
            dlg.Controls.Add(ok);
            dlg.AcceptButton = ok;
            return dlg.ShowDialog(this) == DialogResult.OK ? combo.Text : null;
        }

        /// <summary>
        /// Renames the edited definition in place, so the copy keeps all objects, camera and center
        /// settings. The copy exists only in memory until saved.
        /// </summary>
        private void DuplicateMode()
        {
            // The copy starts from the definition with the edits in the boxes applied.
            ApplyEditor();
            int n = 1;
            while (defs.Any(d => d.name == def.Name + StringTable.StringResource976() + n)) n++;
            def.Name = def.Name + StringTable.StringResource976() + n;
            currentPath = ""; isBuiltIn = false;
            PopulateEditor();
            // Set after PopulateEditor, which clears dirty, so the copy counts as unsaved.
            dirty = true;
            Status(StringTable.StringResource977() + def.Name + StringTable.StringResource535());
        }

        /// <summary>
        /// Deletes the selected custom definition after confirmation. Built-in entries are refused
        /// before any prompt.
        /// </summary>
        private void DeleteMode()
        {
            int idx = modeList.SelectedIndex;
            if (idx < 0 || idx >= defs.Count) return;
            if (defs[idx].builtIn) { Status("Built-in modes are fixed"); return; }
            if (MessageBox.Show("Delete " + defs[idx].name + "?", "Mode Builder", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                ModeBuilder.DeleteDefFile(defs[idx].name);
                Status("Deleted " + defs[idx].name + StringTable.StringResource535());
                // If the deleted mode was the open one, its name is no longer listed, so the list
                // falls back to its first entry.
                RefreshModeList();
            }
            catch (Exception ex) { Status(ex.Message); }
        }

        /// <summary>Validates and saves the definition, registers a runtime slot if needed, then applies and rebuilds the mode.</summary>
        private void Save(bool saveAs)
        {
            try
            {
                ApplyEditor();
                // Save As keeps the opened definition and saves the edits as a copy under a new name.
                if (saveAs) DuplicateMode();
                // Refuses only when the definition still carries a built-in mode's name. Save As
                // has already renamed it and cleared `isBuiltIn`, so the copy passes.
                if (isBuiltIn && defs.Any(d => d.builtIn && d.name == def.Name))
                {
                    Status(StringTable.StringResource535() + def.Name + StringTable.StringResource981());
                    return;
                }
                var issues = ModeBuilder.ValidateDef(def);
                if (issues.Count > 0)
                {
                    // Lists at most two issues. For example, five issues show the first two
                    // followed by " (+3 more)".
                    Status("Cannot save: " + string.Join("; ", issues.Take(2)) + (issues.Count > 2 ? " (+" + (issues.Count - 2) + " more)" : ""));
                    return;
                }
                ModeBuilder.SaveDefFile(def);
                // The list is rebuilt so a new name appears. It reselects this mode by name, and
                // `loading` keeps that from reopening it.
                RefreshModeList();
                currentPath = Path.Combine(ModeBuilder.CustomDir, def.Name + StringTable.StringResource618());
                isBuiltIn = false;
                string verb;
                // A runtime slot is registered only for names the renderer does not know yet. On
                // failure the last log line is appended to explain why.
                if (!renderer.HasMode(def.Name))
                {
                    if (!renderer.RegisterRuntimeMode(def.Name))
                    {
                        Status(StringTable.StringResource985() + def.Name + StringTable.StringResource986() + DebugLogLastLine());
                        return;
                    }
                    onModeRegistered?.Invoke(def.Name);
                    verb = "registered";
                }
                else
                {
                    verb = "updated";
                }
                // The mode is made current first because ReloadCurrentModeShader acts on the
                // current mode.
                renderer.SetMode(def.Name);
                onModeSelected?.Invoke();
                if (!renderer.ReloadCurrentModeShader())
                {
                    Status(StringTable.StringResource985() + def.Name + StringTable.StringResource989() + DebugLogLastLine());
                    return;
                }
                Preview();
                // `dirty` is cleared only after a full success. Any earlier return leaves the
                // edits marked unsaved even though the file may already be written.
                dirty = false;
                Status(verb + StringTable.StringResource990() + def.Name + StringTable.StringResource535());
            }
            catch (Exception ex) { Status(ex.Message); }
        }

        /// <summary>
        /// Writes the Generator tab text verbatim into the generated file, registering and
        /// switching to the mode as Save does. It neither reads nor saves the definition and leaves
        /// `dirty` unchanged.
        /// </summary>
        private void GenerateFromText()
        {
            try
            {
                string path = ModeBuilder.GeneratedFileFor(def.Name);
                // ModeBuilder gives no path for a mode without a generated file, so the write is
                // skipped.
                if (path == null) { Status("Open a custom mode first"); return; }
                File.WriteAllText(path, genBox.Text);
                if (!renderer.HasMode(def.Name))
                {
                    if (!renderer.RegisterRuntimeMode(def.Name))
                    {
                        Status(StringTable.StringResource985() + def.Name + StringTable.StringResource986() + DebugLogLastLine());
                        return;
                    }
                    onModeRegistered?.Invoke(def.Name);
                }
                renderer.SetMode(def.Name);
                onModeSelected?.Invoke();
                if (renderer.ReloadCurrentModeShader())
                    Status("Generated " + def.Name + " chunk into shapes.hlsl");
                else
                    Status(StringTable.StringResource985() + def.Name + StringTable.StringResource989() + DebugLogLastLine());
            }
            catch (Exception ex) { Status(ex.Message); }
        }

        /// <summary>
        /// Returns the trimmed last line of rendering.log, for appending to failure messages. It
        /// returns empty when the file is missing, empty or cannot be read.
        /// </summary>
        private static string DebugLogLastLine()
        {
            try
            {
                var log = Path.Combine(DebugLogger.LogDirectory, "rendering.log");
                if (!File.Exists(log)) return "";
                var lines = File.ReadAllLines(log);
                return lines.Length == 0 ? "" : lines[lines.Length - 1].Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Shows a message and colours it orange-red when it contains any of four marker strings,
        /// otherwise gray.
        /// </summary>
        private void Status(string s)
        {
            statusLabel.Text = s;
            statusLabel.ForeColor = s.Contains(StringTable.StringResource995()) || s.Contains(StringTable.StringResource996()) || s.Contains(StringTable.StringResource997()) || s.Contains(StringTable.StringResource998())
                ? Color.OrangeRed : Color.Gray;
        }
    }
}
