/*
 * A window that edits a FootController's settings, which map MIDI pedal messages to setlist and
 * Axe-Fx II functions. Changes to the input ticks and checkboxes go into the settings object and
 * are then applied and saved. Two grids show one row per function, built from the settings by
 * WriteRow; edits to the long-press, range and invert cells go back through ReadRow. Learn mode
 * works on a 100 ms timer: StartLearn arms the capture fields, OnRaw fills them from the
 * controller's Raw event, LearnTick decides when a capture is complete, and Store writes the
 * trigger into the binding. The shared filling flag keeps change handlers from writing back while
 * the code itself is filling the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// The foot-control setup window. Two grids - one for the built-in setlist navigation,
    /// one for Axe-Fx II management - each row a function, its trigger(s) and Learn buttons.
    /// </summary>
    public class FormFootController : Form
    {
        /// <summary>
        /// Supplies the Axe link, whose SysEx input is kept out of the pedal list and which feeds
        /// the wiring guide. Also supplies the program folder that holds profiles.
        /// </summary>
        private readonly IAxeFxHost host;
        private readonly FootController foot;
        /// <summary>
        /// Read through foot on every access and never cached, so code using S sees the new
        /// settings object once LoadProfile replaces foot.Settings.
        /// </summary>
        private FootSettings S { get { return foot.Settings; } }

        private readonly CheckedListBox inputList = new CheckedListBox();
        private readonly CheckBox enabledBox = new CheckBox();
        private readonly CheckBox axeBox = new CheckBox();
        private readonly CheckBox passBox = new CheckBox();
        private readonly Label activity = new Label();
        private readonly Button cancelLearn;
        private readonly ComboBox learnFrom = new ComboBox();
        private readonly CheckBox learnNext = new CheckBox();
        private readonly CheckBox anyDevice = new CheckBox();
        private readonly Label learnStatus = new Label();
        private readonly TabControl tabs = new TabControl();
        private readonly DataGridView gridSet = new DataGridView();
        private readonly DataGridView gridAxe = new DataGridView();
        /// <summary>
        /// Row r of each grid is function r of its list, because FillGrid adds one row per entry in
        /// list order. FuncsOf, WriteRow, ReadRow and the learn code all rely on that index match.
        /// </summary>
        private readonly List<FootFunction> funcsSet = FootController.SetlistFunctions();
        private readonly List<FootFunction> funcsAxe = FootController.AxeFunctions();
        private readonly Label labelStatus = new Label();
        private readonly ComboBox templateBox = new ComboBox();
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000 };
        /// <summary>
        /// A learnRow of -1 means no learn is in progress; OnRaw, LearnTick and the Esc handler all
        /// check it. A learnSlot of 1 writes trigger T1 and 2 writes T2.
        /// </summary>
        private DataGridView learnGrid;
        private int learnRow = -1, learnSlot = 0;
        private DateTime learnUntil;
        private readonly Timer learnTimer = new Timer { Interval = 100 };
        /// <summary>
        /// True while the code fills controls itself. It stops ItemCheck, CheckedChanged and
        /// CellValueChanged handlers from writing back into the settings or saving.
        /// </summary>
        private bool filling;
        // capture state
        private int capCc = -1, capVal, capMin, capMax;
        private string capDevice;
        private int capChannel;
        private DateTime capTime, capLastMove;
        private bool capReleased;

        /// <summary>
        /// These indices must match the order of the columns passed to AddRange in BuildGrid.
        /// </summary>
        private const int ColFunc = 0, ColT1 = 1, ColL1 = 2, ColT2 = 3, ColL2 = 4, ColLong = 5, ColRange = 6, ColInv = 7, ColTest = 8, ColClear = 9, ColNote = 10;
        // The long-press choices: a useful subset the pedal is most likely to want.
        private static readonly FootAction[] LongChoices = new FootAction[] {
            FootAction.None, FootAction.TunerToggle, FootAction.TapTempo, FootAction.GlobalBypassToggle,
            FootAction.ShowSetlist, FootAction.ReloadSong,
            FootAction.NextSong, FootAction.PreviousSong, FootAction.SceneUp, FootAction.SceneDown,
            FootAction.PresetUp, FootAction.PresetDown,
            FootAction.LooperRecord, FootAction.LooperPlay, FootAction.LooperUndo };

        /// <summary>
        /// Builds every control first, then subscribes to the controller's events, then fills
        /// inputs and grids. The grids need their columns from BuildGrid before FillGrid can write
        /// rows.
        /// </summary>
        public FormFootController(IAxeFxHost host, FootController foot)
        {
            this.host = host;
            this.foot = foot;
            Ui.DialogDefaults(this, "Foot Control - FCB1010, MFC-101 or any MIDI pedal", 1180, 760, sizable: true);
            MinimumSize = new Size(1000, 600);
            ShowInTaskbar = true;
            KeyPreview = true;

            // ---- inputs ----
            var box = Ui.Group(this, "MIDI inputs the pedals are connected to (tick to listen)", 12, 8, 1156, 112);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            inputList.Location = new Point(10, 22); inputList.Size = new Size(420, 82);
            inputList.CheckOnClick = true;
            // ItemCheck fires before the item's checked state changes. Deferring ReadInputs with
            // BeginInvoke lets it read the list after the new tick has taken effect.
            inputList.ItemCheck += (s, e) => { if (!filling) BeginInvoke(new Action(ReadInputs)); };
            box.Controls.Add(inputList);
            Ui.Button(box, "Refresh", 440, 22, 90, (s, e) => FillInputs());
            axeBox.Text = "Also listen to the Axe-Fx II's MIDI In (MFC-101 / pedal on the Axe, CC only)";
            tips.SetToolTip(axeBox, "For an MFC-101 or a pedal plugged into the Axe-Fx II's own MIDI IN.\n" +
                "Needs I/O > MIDI > USB ADAPTER MODE = ON on the unit. Only CCs are used from it,\n" +
                "and they should be numbers the unit doesn't use itself (e.g. 2, 3, 4, 9).");
            axeBox.Location = new Point(540, 24); axeBox.AutoSize = true;
            // Changes both what the controller listens to and the Learn-from list, which offers
            // the Axe input only while this is on.
            axeBox.CheckedChanged += (s, e) => { if (!filling) { S.ListenOnAxeInput = axeBox.Checked; ApplyAndSave(); FillLearnFrom(); } };
            box.Controls.Add(axeBox);
            enabledBox.Text = "Foot control on";
            enabledBox.Location = new Point(540, 50); enabledBox.AutoSize = true;
            enabledBox.CheckedChanged += (s, e) => { if (!filling) { S.Enabled = enabledBox.Checked; ApplyAndSave(); } };
            box.Controls.Add(enabledBox);
            passBox.Text = "Pass unmapped messages through to the Axe-Fx II (the pedal can still drive the Axe directly)";
            passBox.Location = new Point(540, 76); passBox.AutoSize = true;
            passBox.CheckedChanged += (s, e) => { if (!filling) { S.PassThrough = passBox.Checked; Save(); } };
            box.Controls.Add(passBox);
            Ui.NormalFonts(box);

            // ---- activity (so a press is never silent) ----
            activity.Location = new Point(12, 126); activity.Size = new Size(1156, 22);
            activity.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            activity.BackColor = Ui.Dark; activity.ForeColor = Ui.Amber;
            activity.Font = new Font("Consolas", 9.5f, FontStyle.Bold); activity.TextAlign = ContentAlignment.MiddleLeft;
            activity.Text = "  Last message: (none yet - press a footswitch)";
            Controls.Add(activity);

            // ---- learn options ----
            Ui.Label(this, "Learn from:", 12, 159, Ui.Bold);
            learnFrom.DropDownStyle = ComboBoxStyle.DropDownList; learnFrom.Location = new Point(90, 156); learnFrom.Size = new Size(260, 21);
            Controls.Add(learnFrom);
            tips.SetToolTip(learnFrom, "Which input Learn listens to. \"Any ticked input\" takes the first message from any of them.");
            anyDevice.Text = "Trigger from any input"; anyDevice.Location = new Point(360, 158); anyDevice.AutoSize = true;
            Controls.Add(anyDevice);
            tips.SetToolTip(anyDevice, "Off: the learned trigger only works from the device it was learned from (two pedals can use the same numbers).\nOn: the same message works from any input.");
            learnNext.Text = "Learn next (move down after each)"; learnNext.Location = new Point(530, 158); learnNext.AutoSize = true;
            Controls.Add(learnNext);
            tips.SetToolTip(learnNext, "After each learned control, Learn moves to the next function - set up a whole pedal board in one pass. Esc stops.");
            learnStatus.Location = new Point(760, 156); learnStatus.Size = new Size(300, 22);
            learnStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            learnStatus.Font = Ui.Bold; learnStatus.ForeColor = Color.FromArgb(200, 110, 0);
            Controls.Add(learnStatus);
            // Enabled only while a learn is running; StartLearn turns it on and StopLearn turns it
            // off.
            cancelLearn = Ui.Button(this, "Cancel Learn", 1068, 154, 100, (s, e) => StopLearn("Learn cancelled."));
            cancelLearn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancelLearn.Enabled = false;

            // ---- tabs with the two grids ----
            tabs.Location = new Point(12, 184); tabs.Size = new Size(1156, 440);
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            TabPage t1 = new TabPage("Setlist navigation"), t2 = new TabPage("Axe management");
            BuildGrid(gridSet);
            BuildGrid(gridAxe);
            t1.Controls.Add(gridSet);
            t2.Controls.Add(gridAxe);
            tabs.TabPages.Add(t1);
            tabs.TabPages.Add(t2);
            Controls.Add(tabs);

            labelStatus.Location = new Point(12, 630); labelStatus.Size = new Size(1156, 36);
            labelStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            labelStatus.ForeColor = Ui.Message;
            labelStatus.Text = "Tick the pedal's MIDI input, then press Learn on a function and step on the switch (or move the pedal heel to toe). Each function can have two triggers.";
            Controls.Add(labelStatus);

            // ---- templates and profiles ----
            templateBox.DropDownStyle = ComboBoxStyle.DropDownList; templateBox.Location = new Point(12, 678); templateBox.Size = new Size(330, 21);
            templateBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The selected index is passed straight to FootController.Template; index 2 also turns
            // on listening to the Axe input in LoadTemplate.
            templateBox.Items.AddRange(FootController.TemplateNames); templateBox.SelectedIndex = 0;
            Controls.Add(templateBox);
            Button tb = Ui.Button(this, "Load Template", 350, 676, 116, (s, e) => LoadTemplate());
            tb.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button sp = Ui.Button(this, "Save Profile...", 474, 676, 116, (s, e) => SaveProfile());
            sp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button lp = Ui.Button(this, "Load Profile...", 598, 676, 116, (s, e) => LoadProfile());
            lp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button ca = Ui.Button(this, "Clear All", 722, 676, 96, (s, e) => ClearAll());
            ca.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button guide = Ui.Button(this, "FCB1010 Direct-Wiring Guide...", 826, 676, 210, (s, e) => ShowGuide());
            guide.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button cl = Ui.Button(this, "Close", 1048, 676, 120, (s, e) => Close());
            cl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ButtonStyler.ApplyToTextButtons(this);

            learnTimer.Tick += (s, e) => LearnTick();
            // Activity updates the last-message strip, Raw feeds Learn, and Fired flashes the
            // matching row.
            foot.Activity += OnActivity;
            foot.Raw += OnRaw;
            foot.Fired += OnFired;
            // Detaching the handlers stops the controller from calling into a closed form.
            // Learning is also switched off and the timer stopped, so no capture outlives the
            // window.
            FormClosed += (s, e) => { foot.Activity -= OnActivity; foot.Raw -= OnRaw; foot.Fired -= OnFired; foot.Learning = false; learnTimer.Stop(); Save(); };
            // FillInputs sets the three checkboxes under filling, so their handlers do not apply
            // or save while the form opens.
            FillInputs();
            FillGrid(gridSet, funcsSet);
            FillGrid(gridAxe, funcsAxe);
        }

        private void OnActivity(string s) { activity.Text = "  Last message: " + s; }

        // ---------------- inputs ----------------

        private void FillInputs()
        {
            // Items.Add with a checked state and the Checked assignments below would otherwise
            // fire the handlers that apply and save.
            filling = true;
            inputList.Items.Clear();
            // The input the Axe link uses for SysEx is left out so it cannot be ticked as a pedal
            // input.
            List<string> ins = AxeFxSysEx.GetInputDeviceNames().Where(n => n != host.Link.SysEx.InputDeviceName).ToList();
            // Saved devices that are not currently attached stay listed so their tick survives.
            // For example, a saved device missing from the system shows as its name plus "   (not
            // connected)", still ticked.
            foreach (string d in S.Devices) if (!ins.Contains(d)) ins.Add(d);       // keep disconnected ones
            foreach (string n in ins)
            {
                bool present = AxeFxSysEx.GetInputDeviceNames().Contains(n);
                inputList.Items.Add(present ? n : n + "   (not connected)", S.Devices.Contains(n));
            }
            enabledBox.Checked = S.Enabled;
            axeBox.Checked = S.ListenOnAxeInput;
            passBox.Checked = S.PassThrough;
            filling = false;
            // Called after filling is cleared, once S reflects the list.
            FillLearnFrom();
        }

        private void ReadInputs()
        {
            // Rebuilds the device list from scratch from the ticked items. The "(not connected)"
            // suffix is stripped so a missing device keeps the same name it was saved under.
            S.Devices.Clear();
            for (int i = 0; i < inputList.Items.Count; i++)
                if (inputList.GetItemChecked(i)) S.Devices.Add(((string)inputList.Items[i]).Replace("   (not connected)", ""));
            ApplyAndSave();
            FillLearnFrom();
        }

        private void FillLearnFrom()
        {
            // Keeps the current choice when it is still offered. If the previous device is no
            // longer in S.Devices, IndexOf returns -1 and Math.Max selects 0, which is "Any ticked
            // input".
            string keep = learnFrom.SelectedItem as string;
            learnFrom.Items.Clear();
            learnFrom.Items.Add("Any ticked input");
            foreach (string d in S.Devices) learnFrom.Items.Add(d);
            if (S.ListenOnAxeInput) learnFrom.Items.Add(FootController.AxeInput);
            int keepIdx = keep != null ? learnFrom.Items.IndexOf(keep) : -1;
            learnFrom.SelectedIndex = Math.Max(0, keepIdx);
        }

        private void ApplyAndSave()
        {
            // Apply returns error text, or null on success. Save runs in either case, and the
            // status line shows either the error or a summary of the inputs that are actually
            // open.
            string err = foot.Apply();
            Save();
            labelStatus.Text = err ?? ("Listening on " + (foot.OpenInputs.Any() ? string.Join(", ", foot.OpenInputs) : "no pedal input")
                + (S.ListenOnAxeInput ? " + the Axe-Fx II's MIDI In" : "") + ".");
        }

        /// <summary>
        /// On success the status line is left as it is; only an error message from foot.Save
        /// replaces it.
        /// </summary>
        private void Save() { string e = foot.Save(); if (e != null) labelStatus.Text = e; }

        // ---------------- grids ----------------

        private void BuildGrid(DataGridView g)
        {
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.BackgroundColor = Color.White;
            // Combo and checkbox cells enter edit mode on the first click instead of needing a
            // second one.
            g.EditMode = DataGridViewEditMode.EditOnEnter;

            var c0 = new DataGridViewTextBoxColumn { HeaderText = "Function", Width = 190, ReadOnly = true };
            var c1 = new DataGridViewTextBoxColumn { HeaderText = "Trigger 1", Width = 175, ReadOnly = true };
            // UseColumnTextForButtonValue puts the same "Learn" caption on every row's button
            // without setting each cell.
            var c2 = new DataGridViewButtonColumn { HeaderText = "", Text = "Learn", UseColumnTextForButtonValue = true, Width = 52 };
            var c3 = new DataGridViewTextBoxColumn { HeaderText = "Trigger 2", Width = 175, ReadOnly = true };
            var c4 = new DataGridViewButtonColumn { HeaderText = "", Text = "Learn", UseColumnTextForButtonValue = true, Width = 52 };
            var c5 = new DataGridViewComboBoxColumn { HeaderText = "Long press", Width = 130, FlatStyle = FlatStyle.Flat };
            // Index 0 is shown as "(none)" and every other action by its ActionName. ReadRow
            // reverses exactly this mapping.
            foreach (FootAction a in LongChoices) c5.Items.Add(a == FootAction.None ? "(none)" : FootMapping.ActionName(a));
            var c6 = new DataGridViewTextBoxColumn { HeaderText = "Pedal range", Width = 72 };
            var c7 = new DataGridViewCheckBoxColumn { HeaderText = "Invert", Width = 42 };
            var c8 = new DataGridViewButtonColumn { HeaderText = "", Text = "Test", UseColumnTextForButtonValue = true, Width = 48 };
            var c9 = new DataGridViewButtonColumn { HeaderText = "", Text = "Clear", UseColumnTextForButtonValue = true, Width = 50 };
            var c10 = new DataGridViewTextBoxColumn { HeaderText = "Notes", ReadOnly = true };
            g.Columns.AddRange(c0, c1, c2, c3, c4, c5, c6, c7, c8, c9, c10);
            g.Columns[ColNote].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            g.Columns[ColNote].MinimumWidth = 140;
            g.Columns[ColLong].ToolTipText = "Long press (momentary CC switches only): hold the switch for 0.6 s to run this instead.";
            // conflict warnings read as errors at a glance: red text in the Notes column
            g.Columns[ColNote].DefaultCellStyle.ForeColor = Color.FromArgb(170, 30, 30);
            g.Columns[ColT1].DefaultCellStyle.Font = Ui.Bold;
            g.Columns[ColT2].DefaultCellStyle.Font = Ui.Bold;
            g.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;

            g.CellContentClick += Grid_CellContentClick;
            // Combo and checkbox edits normally stay uncommitted until the cell is left.
            // Committing as soon as they turn dirty makes CellValueChanged, and so ReadRow, run
            // the moment a choice is made. Text cells such as Pedal range still commit when
            // editing ends.
            g.CurrentCellDirtyStateChanged += (s, e) => { if (g.IsCurrentCellDirty && (g.CurrentCell is DataGridViewComboBoxCell || g.CurrentCell is DataGridViewCheckBoxCell)) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Header events (row -1) and the form's own cell writes, made while filling is set, do
            // not reach ReadRow.
            g.CellValueChanged += (s, e) => { if (!filling && e.RowIndex >= 0) ReadRow(g, e.RowIndex, e.ColumnIndex); };
            // Data errors raised by the grid are swallowed instead of being thrown.
            g.DataError += (s, e) => { e.ThrowException = false; };
        }

        /// <summary>
        /// Any grid other than gridSet is treated as the Axe grid.
        /// </summary>
        private List<FootFunction> FuncsOf(DataGridView g) { return g == gridSet ? funcsSet : funcsAxe; }

        private void FillGrid(DataGridView g, List<FootFunction> funcs)
        {
            filling = true;
            g.Rows.Clear();
            foreach (FootFunction f in funcs)
            {
                // Rows.Add returns the new row's index. WriteRow looks up the function by that
                // index, so the loop variable itself is not needed.
                int r = g.Rows.Add();
                WriteRow(g, r);
            }
            filling = false;
        }

        private void WriteRow(DataGridView g, int r)
        {
            // The previous value is restored rather than cleared. WriteRow runs both inside
            // FillGrid, which has already set filling, and on its own from ReadRow, OnFired and
            // Store.
            bool was = filling;
            filling = true;
            FootFunction f = FuncsOf(g)[r];
            // Find returns null for a function with no binding, and every cell below then falls
            // back to its empty or default value.
            FootBinding b = S.Find(f.Action, f.Param);
            DataGridViewRow row = g.Rows[r];
            row.Cells[ColFunc].Value = f.Name;
            row.Cells[ColT1].Value = b != null && b.T1 != null ? b.T1.Describe() : "";
            row.Cells[ColT2].Value = b != null && b.T2 != null ? b.T2.Describe() : "";
            // A LongAction missing from LongChoices gives -1, which Math.Max turns into 0, shown
            // as "(none)". No binding also gives 0.
            int li = b != null ? Array.IndexOf(LongChoices, b.LongAction) : 0;
            row.Cells[ColLong].Value = ((DataGridViewComboBoxColumn)g.Columns[ColLong]).Items[Math.Max(0, li)];
            // Continuous functions, which are pedals, have no long press. Pedal range and Invert
            // apply only to them, so each cell's ReadOnly state is set from that flag.
            row.Cells[ColLong].ReadOnly = f.Continuous;
            // Written as "min-max", the same text format ReadRow parses back. An unbound pedal
            // shows "0-127".
            row.Cells[ColRange].Value = f.Continuous ? (b != null ? b.Min + "-" + b.Max : "0-127") : "";
            row.Cells[ColRange].ReadOnly = !f.Continuous;
            row.Cells[ColInv].Value = f.Continuous && b != null && b.Invert;
            row.Cells[ColInv].ReadOnly = !f.Continuous;
            row.Cells[ColRange].Style.BackColor = f.Continuous ? Color.FromArgb(255, 252, 220) : Color.White;
            row.Cells[ColLong].Style.ForeColor = f.Continuous ? Color.Silver : Color.Black;
            string notes = Notes(b);
            row.Cells[ColNote].Value = notes;
            row.Cells[ColNote].ToolTipText = notes;
            row.Cells[ColT1].ToolTipText = Convert.ToString(row.Cells[ColT1].Value);
            row.Cells[ColT2].ToolTipText = Convert.ToString(row.Cells[ColT2].Value);
            // A non-empty note turns both trigger cells red, matching the red Notes column.
            row.Cells[ColT1].Style.ForeColor = row.Cells[ColT2].Style.ForeColor = notes.Length > 0 ? Color.FromArgb(170, 30, 30) : Color.Black;
            // The green background marks a binding whose Assigned is true.
            row.DefaultCellStyle.BackColor = b != null && b.Assigned ? Color.FromArgb(236, 248, 238) : Color.White;
            filling = was;
        }

        /// <summary>
        /// Collects, for each trigger of the binding, the other bindings reported by foot.Conflicts
        /// and any clash reported by foot.AxeConflict. Conflicting bindings are named by their
        /// function in either list, or by ActionName when no function matches. Distinct drops
        /// repeats: if T1 and T2 both clash with the same function, one note remains. An empty
        /// string means no conflicts, and callers test only Length.
        /// </summary>
        private string Notes(FootBinding b)
        {
            if (b == null) return "";
            var notes = new List<string>();
            foreach (FootTriggerSpec t in new[] { b.T1, b.T2 })
            {
                if (t == null) continue;
                foreach (FootBinding other in foot.Conflicts(b, t))
                {
                    FootFunction f = funcsSet.Concat(funcsAxe).FirstOrDefault(x => x.Action == other.Action && x.Param == other.Param);
                    notes.Add("same control as " + (f != null ? f.Name : FootMapping.ActionName(other.Action)));
                }
                string axe = foot.AxeConflict(t);
                if (axe != null) notes.Add(axe);
            }
            return string.Join("; ", notes.Distinct());
        }

        /// <summary>
        /// A conflict involves two rows, so after any trigger changes every row in both grids gets
        /// its notes and trigger colours recomputed. Writing the Notes cell fires CellValueChanged
        /// without filling set, but ReadRow has no branch for that column.
        /// </summary>
        private void RefreshNotes()
        {
            foreach (DataGridView g in new[] { gridSet, gridAxe })
                for (int r = 0; r < g.Rows.Count; r++)
                {
                    FootFunction f = FuncsOf(g)[r];
                    string n = Notes(S.Find(f.Action, f.Param));
                    g.Rows[r].Cells[ColNote].Value = n;
                    g.Rows[r].Cells[ColNote].ToolTipText = n;
                    g.Rows[r].Cells[ColT1].Style.ForeColor = g.Rows[r].Cells[ColT2].Style.ForeColor = n.Length > 0 ? Color.FromArgb(170, 30, 30) : Color.Black;
                }
        }

        /// <summary>
        /// Handles the three editable columns; changes to any other column are ignored. Unlike the
        /// result of S.Find, the binding from S.Get is used without a null check.
        /// </summary>
        private void ReadRow(DataGridView g, int r, int col)
        {
            FootFunction f = FuncsOf(g)[r];
            if (col == ColLong)
            {
                string sel = Convert.ToString(g.Rows[r].Cells[ColLong].Value);
                // Maps the displayed text back to its action using the same naming as BuildGrid.
                FootAction a = LongChoices.FirstOrDefault(x => (x == FootAction.None ? "(none)" : FootMapping.ActionName(x)) == sel);
                FootBinding b = S.Get(f.Action, f.Param);
                b.LongAction = a;
                // The long-press choice is still stored and saved; the status line only warns.
                if (a != FootAction.None && !IsMomentaryCc(b.T1) && !IsMomentaryCc(b.T2))
                    labelStatus.Text = "Long press works on momentary CC switches only (a Program Change switch sends nothing on release).";
                Save();
            }
            else if (col == ColRange)
            {
                string text = Convert.ToString(g.Rows[r].Cells[ColRange].Value ?? "");
                string[] p = text.Split('-');
                int lo, hi;
                FootBinding b = S.Get(f.Action, f.Param);
                // Accepts only "lo-hi" with 0 <= lo < hi <= 127. "4-123" stores Min 4 and Max 123.
                // "100-20" fails hi > lo, "0-128" fails hi <= 127, and "-5-100" splits into three
                // parts, so all three are rejected.
                if (p.Length == 2 && int.TryParse(p[0].Trim(), out lo) && int.TryParse(p[1].Trim(), out hi) && lo >= 0 && hi <= 127 && hi > lo)
                {
                    b.Min = lo; b.Max = hi;
                    Save();
                }
                else labelStatus.Text = "Pedal range is heel-toe, e.g. 4-123 (Learn measures it for you).";
                // Redraws the row either way. A valid entry is shown in normal form, and an
                // invalid one is replaced by the stored range. Filling is set inside WriteRow, so
                // this write does not re-enter ReadRow.
                WriteRow(g, r);
            }
            else if (col == ColInv)
            {
                FootBinding b = S.Get(f.Action, f.Param);
                b.Invert = Convert.ToBoolean(g.Rows[r].Cells[ColInv].Value);
                Save();
            }
        }

        /// <summary>
        /// Returns false for a missing trigger, so an empty slot never counts as a momentary
        /// switch.
        /// </summary>
        private static bool IsMomentaryCc(FootTriggerSpec t) { return t != null && t.Type == FootTrigger.ControlChange && t.Mode == CcMode.Momentary; }

        private void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView g = (DataGridView)sender;
            if (e.RowIndex < 0) return;
            FootFunction f = FuncsOf(g)[e.RowIndex];
            // The Learn button in column ColL1 learns trigger slot 1 and the one in ColL2 learns
            // slot 2.
            if (e.ColumnIndex == ColL1 || e.ColumnIndex == ColL2)
                StartLearn(g, e.RowIndex, e.ColumnIndex == ColL1 ? 1 : 2);
            else if (e.ColumnIndex == ColTest)
            {
                // Runs the row's action and parameter with 127 through the controller, without any
                // binding. Run returns error text, or null when it succeeds.
                string err = foot.Run(f.Action, f.Param, 127, null);
                labelStatus.Text = err ?? ("Ran: " + f.Name);
            }
            else if (e.ColumnIndex == ColClear)
            {
                FootBinding b = S.Find(f.Action, f.Param);
                // Removing the binding clears both triggers, long press and range. RefreshNotes
                // then clears warnings on rows that were conflicting with it.
                if (b != null) { S.Bindings.Remove(b); Save(); }
                WriteRow(g, e.RowIndex);
                RefreshNotes();
                labelStatus.Text = f.Name + " cleared.";
            }
        }

        // flash the row a control just fired (and scroll to it if its tab is showing)
        private void OnFired(FootBinding b)
        {
            // Searches both grids, so the binding's row is highlighted in whichever list contains
            // its action and parameter.
            foreach (DataGridView g in new[] { gridSet, gridAxe })
            {
                List<FootFunction> funcs = FuncsOf(g);
                int i = funcs.FindIndex(x => x.Action == b.Action && x.Param == b.Param);
                if (i < 0 || i >= g.Rows.Count) continue;
                DataGridViewRow row = g.Rows[i];
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 220, 120);
                // Each grid's Parent is the TabPage it was added to in the constructor.
                if (g.Parent == tabs.SelectedTab)
                {
                    // Failures from setting the scroll position are ignored; the highlight is
                    // still shown.
                    try { g.FirstDisplayedScrollingRowIndex = Math.Max(0, i - 3); } catch (Exception) { }
                }
                Timer fade = new Timer { Interval = 350 };
                // A one-shot timer for each flash stops and disposes itself on its first tick.
                // WriteRow then restores the row's normal colours. The index check guards against
                // the grid having been refilled in the meantime.
                fade.Tick += (s, e) => { fade.Stop(); fade.Dispose(); if (!IsDisposed && i < g.Rows.Count) WriteRow(g, i); };
                fade.Start();
            }
        }

        // ---------------- learn ----------------

        private void StartLearn(DataGridView g, int row, int slot)
        {
            // Learning needs at least one source: a ticked device or the Axe input.
            if (!S.Devices.Any() && !S.ListenOnAxeInput) { labelStatus.Text = "Tick the pedal's MIDI input at the top first."; return; }
            learnGrid = g; learnRow = row; learnSlot = slot;
            FootFunction f = FuncsOf(g)[row];
            // Clears the previous capture so a message left over from an earlier learn cannot
            // complete this one.
            capCc = -1;
            capDevice = null;
            // A pedal sweep gets 12 seconds and a switch gets 10.
            learnUntil = DateTime.Now.AddSeconds(f.Continuous ? 12 : 10);
            foot.Learning = true;
            cancelLearn.Enabled = true;
            g.ClearSelection();
            g.Rows[row].Selected = true;
            try { g.FirstDisplayedScrollingRowIndex = Math.Max(0, row - 3); } catch (Exception) { }
            learnStatus.Text = f.Continuous ? "Move the pedal fully heel to toe..."
                : "Press the switch for \"" + f.Name + "\"...";
            labelStatus.Text = "Learning trigger " + slot + " of \"" + f.Name + "\" - Esc or Cancel Learn to stop.";
            // From here, LearnTick checks the capture every 100 ms.
            learnTimer.Start();
        }

        private void StopLearn(string message)
        {
            foot.Learning = false;
            learnTimer.Stop();
            // Setting learnRow to -1 disarms OnRaw, LearnTick and the Esc handling together.
            learnRow = -1;
            cancelLearn.Enabled = false;
            learnStatus.Text = "";
            // A null message leaves the status line alone. Store uses this when "Learn next"
            // chains to the next row and writes its own status.
            if (message != null) labelStatus.Text = message;
        }

        private void LearnTick()
        {
            if (learnRow < 0) return;
            FootFunction f = FuncsOf(learnGrid)[learnRow];
            DateTime now = DateTime.Now;
            // a pedal stops sending when it rests - if it has been still for a moment after real
            // movement, the sweep is complete (the timeout below stays for the "never moved" case)
            if (f.Continuous && capCc >= 0)
            {
                learnStatus.Text = "CC " + capCc + "  range " + capMin + "-" + capMax + "  - keep moving, then stop...";
                // Ends the sweep once the pedal has been still for 1.3 s after a range of at least
                // 20. For example, a sweep from 4 to 123 followed by a pause finishes with range
                // 4-123. A 60-70 wiggle keeps waiting until the timeout instead.
                if ((now - capLastMove).TotalMilliseconds > 1300 && capMax - capMin >= 20)
                {
                    FinishPedal();
                    return;
                }
            }
            // momentary CC: decide press vs hold-and-release shortly after the first message
            if (!f.Continuous && capCc >= 0 && (now - capTime).TotalMilliseconds > 500)
            {
                FinishCc(capReleased ? CcMode.Momentary : CcMode.Toggle);
            }
            else if (now > learnUntil)
            {
                // At the timeout, a pedal that moved at all is stored anyway. FinishPedal keeps
                // the old range if the sweep was under 20.
                if (f.Continuous && capCc >= 0) FinishPedal();
                else StopLearn("Nothing received - check that the pedal's MIDI input is ticked and the pedal is sending.");
            }
            else if (capCc < 0) learnStatus.Text = (f.Continuous ? "Move the pedal heel to toe... " : "Press the switch... ") + (int)(learnUntil - now).TotalSeconds + " s";
        }

        private bool WantDevice(string device)
        {
            string from = learnFrom.SelectedItem as string;
            // Index 0, "Any ticked input", or no selection accepts every device. Otherwise the
            // device name must match the selected entry exactly.
            return from == null || learnFrom.SelectedIndex == 0 || from == device;
        }

        private void OnRaw(string device, FootTrigger type, int ch, int num, int val, int bank, bool freshBank)
        {
            if (learnRow < 0 || !WantDevice(device)) return;
            FootFunction f = FuncsOf(learnGrid)[learnRow];
            // For a pedal, only CCs count. The first CC fixes the number and device, and later
            // messages only widen the min/max and refresh the time of the last movement.
            if (f.Continuous)
            {
                if (type != FootTrigger.ControlChange) return;
                if (capCc < 0)
                {
                    // the first message locks the sweep to this CC; other traffic is ignored
                    capCc = num;
                    capMin = capMax = val;
                    capDevice = device;
                    capChannel = ch;
                    capLastMove = DateTime.Now;
                }
                else
                {
                    if (num != capCc || device != capDevice) return;
                    capMin = Math.Min(capMin, val);
                    capMax = Math.Max(capMax, val);
                    capLastMove = DateTime.Now;
                }
            }
            else if (type == FootTrigger.ControlChange)
            {
                if (capCc < 0)
                {
                    capCc = num; capVal = val; capDevice = device; capChannel = ch; capTime = DateTime.Now; capReleased = false;
                }
                else if (num == capCc && device == capDevice && capVal >= 64 && val < 64) capReleased = true;
            }
            else
            {
                // Once a CC has been captured, later messages of other kinds cannot replace it.
                if (capCc >= 0) return;
                // Any other message type is stored at once. A Program Change that arrives with a
                // fresh bank of 0 or more becomes a BankProgram trigger carrying that bank. An
                // empty Device is what the form stores when "Trigger from any input" is ticked.
                FootTriggerSpec t = new FootTriggerSpec
                {
                    Device = anyDevice.Checked ? "" : device,
                    Channel = ch,
                    Number = num,
                    Type = type == FootTrigger.ProgramChange && freshBank && bank >= 0 ? FootTrigger.BankProgram : type,
                    Bank = type == FootTrigger.ProgramChange && freshBank ? bank : -1
                };
                Store(t);
            }
        }

        private void FinishCc(CcMode mode)
        {
            // Uses the device, channel and CC number captured by the first message, plus the mode
            // LearnTick chose.
            Store(new FootTriggerSpec { Device = anyDevice.Checked ? "" : capDevice, Channel = capChannel, Number = capCc, Type = FootTrigger.ControlChange, Mode = mode });
        }

        private void FinishPedal()
        {
            FootFunction f = FuncsOf(learnGrid)[learnRow];
            FootBinding b = S.Get(f.Action, f.Param);
            // The range is replaced only when the sweep spans at least 20 steps, so a short
            // capture keeps the binding's existing Min and Max.
            if (capMax - capMin >= 20) { b.Min = capMin; b.Max = capMax; }
            Store(new FootTriggerSpec { Device = anyDevice.Checked ? "" : capDevice, Channel = capChannel, Number = capCc, Type = FootTrigger.ControlChange, Mode = CcMode.Continuous });
        }

        private void Store(FootTriggerSpec t)
        {
            // Row, slot and grid are copied first because StopLearn resets learnRow before the
            // status message is built.
            DataGridView g = learnGrid;
            int row = learnRow, slot = learnSlot;
            FootFunction f = FuncsOf(g)[row];
            FootBinding b = S.Get(f.Action, f.Param);
            // Overwrites the chosen slot; the other trigger is left unchanged.
            if (slot == 1) b.T1 = t; else b.T2 = t;
            Save();
            WriteRow(g, row);
            RefreshNotes();
            string notes = Notes(b);
            string msg = f.Name + " = " + t.Describe() + (notes.Length > 0 ? "   WARNING: " + notes : "");
            // With "Learn next" ticked, learning restarts on the row below in the same slot.
            // StartLearn's own status line is then overwritten with the result just learned. On
            // the last row, learning stops.
            if (learnNext.Checked && row + 1 < g.Rows.Count)
            {
                StopLearn(null);
                StartLearn(g, row + 1, slot);
                labelStatus.Text = "Learned " + msg + ".   Next: " + FuncsOf(g)[row + 1].Name;
            }
            else StopLearn("Learned " + msg + ".");
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc is consumed only while learning. Otherwise it goes to normal key handling.
            if (keyData == Keys.Escape && learnRow >= 0) { StopLearn("Learn stopped."); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------- templates and profiles ----------------

        private void LoadTemplate()
        {
            int id = templateBox.SelectedIndex;
            if (id < 0) return;
            // With no assigned bindings, the template is applied without asking.
            DialogResult answer = !S.Bindings.Any(x => x.Assigned) ? DialogResult.Yes
                : MessageBox.Show(this, "Replace your assignments with the template?\n\nYes = replace,  No = add the template's triggers to yours.", "Load Template", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            // No merges into the existing bindings. Only each template binding's T1 is used: it
            // fills the first empty slot, or replaces T1 when both slots are taken.
            if (answer == DialogResult.Yes) S.Bindings.Clear();
            foreach (FootBinding t in FootController.Template(id))
            {
                FootBinding b = S.Get(t.Action, t.Param);
                if (b.T1 == null) b.T1 = t.T1;
                else if (b.T2 == null) b.T2 = t.T1;
                else b.T1 = t.T1;     // both taken: take over the first
            }
            // Template index 2 also turns on listening to the Axe input.
            if (id == 2) S.ListenOnAxeInput = true;
            // FillInputs runs before ApplyAndSave so the checkbox shows the new ListenOnAxeInput
            // without firing its handler.
            FillInputs();
            ApplyAndSave();
            FillGrid(gridSet, funcsSet);
            FillGrid(gridAxe, funcsAxe);
            labelStatus.Text = "Template loaded - the numbers are a starting point. Use Learn (with \"Learn next\") to match what your pedal really sends.";
        }

        private string ProfileDir()
        {
            string p = Path.Combine(host.ProgramFolder, FootController.ProfileFolder);
            // Errors from creating the folder are ignored, and the path is returned whether or not
            // it exists.
            try { Directory.CreateDirectory(p); } catch (Exception) { }
            return p;
        }

        private void SaveProfile()
        {
            using (SaveFileDialog d = new SaveFileDialog
            {
                Title = "Save Foot Control Profile",
                Filter = "Foot Control profile (*.xml)|*.xml",
                InitialDirectory = ProfileDir(),
                FileName = "FCB1010 - gig rig.xml"
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string err = foot.SaveFile(d.FileName);
                labelStatus.Text = err ?? "Profile saved: " + Path.GetFileNameWithoutExtension(d.FileName);
            }
        }

        private void LoadProfile()
        {
            using (OpenFileDialog d = new OpenFileDialog
            {
                Title = "Load Foot Control Profile",
                Filter = "Foot Control profile (*.xml)|*.xml",
                InitialDirectory = ProfileDir()
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // LoadFile returns null when the file cannot be read as a profile, and the current
                // settings then stay in place.
                FootSettings s = FootController.LoadFile(d.FileName);
                if (s == null) { labelStatus.Text = "That file isn't a Foot Control profile."; return; }
                // Replaces the whole settings object, including inputs and flags. Every control is
                // refilled from it, applied and saved.
                foot.Settings = s;
                FillInputs();
                ApplyAndSave();
                FillGrid(gridSet, funcsSet);
                FillGrid(gridAxe, funcsAxe);
                labelStatus.Text = "Profile loaded: " + Path.GetFileNameWithoutExtension(d.FileName);
            }
        }

        private void ClearAll()
        {
            // Only the bindings are cleared; inputs and the enabled, pass-through and Axe-input
            // flags stay.
            if (MessageBox.Show(this, "Clear every foot control assignment?", "Clear All", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            S.Bindings.Clear();
            Save();
            FillGrid(gridSet, funcsSet);
            FillGrid(gridAxe, funcsAxe);
            labelStatus.Text = "All assignments cleared.";
        }

        // ---------------- FCB1010 guide ----------------

        private void ShowGuide()
        {
            using (FormInfoText f = new FormInfoText("FCB1010 Direct-Wiring Guide (backup without a computer)", FcbGuide(host.Link)))
                f.ShowDialog(this);
        }

        /// <summary>
        /// Builds the text lines for the direct-wiring guide from the link's CC map and MIDI
        /// channel. It is static, so it needs only the link. Lines begin with '#', '-' or neither,
        /// and the markers are left for FormInfoText.
        /// </summary>
        public static List<string> FcbGuide(AxeFxLink link)
        {
            // Looks up a function key in the CC map; a negative number reads "(not assigned)". For
            // example, if Get("tempo") returns 14, the tap tempo line reads "CC #14".
            Func<string, string> cc = k => { int n = link.Map.Get(k); return n >= 0 ? "CC #" + n : "(not assigned)"; };
            List<string> r = new List<string>();
            r.Add("#Why wire the FCB1010 straight to the Axe-Fx II?");
            r.Add("With the FCB1010 going through the computer, the Workbench can step setlists by foot. " +
                "If the laptop fails mid-gig, switching stops. Wiring the FCB1010 directly to the Axe-Fx II " +
                "gives you a backup rig that needs no computer - you lose setlist stepping, but presets, " +
                "scenes, tap tempo and pedals keep working.");
            r.Add("#1. Cable");
            r.Add("-Connect the FCB1010's MIDI OUT to the Axe-Fx II's MIDI IN with a standard 5-pin MIDI cable.");
            r.Add("-The FCB1010 has its own mains power - it does not need the Axe-Fx II's phantom power jack.");
            r.Add("-If the FCB1010 was on the computer's USB-MIDI interface, the Workbench simply stops hearing it - nothing else changes.");
            r.Add("#2. Axe-Fx II settings (front panel)");
            // Shows the MIDI channel the link is currently set to.
            r.Add("-I/O > MIDI > MIDI CHANNEL: the channel the FCB1010 sends on (the Axe-Fx II currently expects channel " + link.MidiChannel + " in the Workbench), or OMNI.");
            r.Add("-I/O > MIDI > PROG CHANGE: ON.   MAPPING MODE: NONE (or CUSTOM to make a program change load a preset AND a scene).");
            r.Add("-The FCB1010 sends Program Change 0-127 only, which reaches Axe presets 0-127 (bank A). To reach other presets use I/O > MIDI > MIDI PC OFFSET or CUSTOM mapping.");
            r.Add("#3. What to program on the FCB1010");
            r.Add("Program each FCB1010 preset (footswitch) in the pedal's Programming mode - see the Behringer FCB1010 manual for the button sequence. Use these Axe-Fx II numbers (from the Workbench's CC Map, which should match your unit's I/O > CTRL page):");
            r.Add("-Footswitches 1-10 for presets: send Program Change = the Axe preset number (0-127).");
            r.Add("-Scene switches: send " + cc("sceneSelect") + " with value 0-7 for scenes 1-8 (scene = value mod 8 + 1).");
            r.Add("-Tap tempo: " + cc("tempo") + ". ANY value counts as a tap, so send it once per press (not press and release).");
            r.Add("-Tuner: " + cc("tuner") + " (127 = on, 0 = off).");
            r.Add("-Block bypass: e.g. Drive 1 " + cc("byp.133") + ", Delay 1 " + cc("byp.112") + ", Reverb 1 " + cc("byp.110") + " (127 = engaged, 0 = bypassed).");
            r.Add("-Amp 1 X/Y: " + cc("xy.106") + " (127 = X, 0 = Y).");
            r.Add("-Expression pedal A (e.g. wah): " + cc("ext1") + " = External Controller 1. In the preset, attach a modifier with source EXTRN 1 to the wah's CONTROL.");
            r.Add("-Expression pedal B (volume): " + cc("out1Volume") + " = Output 1 volume, or " + cc("inputVolume") + " = input volume (before the amp).");
            r.Add("#4. Test");
            r.Add("-On the Axe-Fx II the MIDI IN LED flashes when it receives a message.");
            r.Add("-Step on each switch and check the preset / scene / block changes. If nothing happens, check the MIDI channel first.");
            r.Add("#Tip");
            r.Add("In the Workbench's Settings window, entries like \"Assign a MIDI CC to a function\" and \"Set up a wah pedal\" show the matching front-panel steps.");
            return r;
        }
    }
}
