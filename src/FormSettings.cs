/*
 * Shows a searchable, filterable grid of Axe-Fx II functions and opens a detail dialog for the
 * chosen one. The constructor builds the controls and wires the search text, the category list and
 * the MIDI-only checkbox to Fill. Fill queries AxeFxFunctions, rebuilds the rows with each row
 * tagged with its function, and updates the count and the preview. A selection change drives
 * ShowPreview through Selected, which reads the selected row's Tag. Enter, double-click and the
 * Open button all go through OpenSelected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl {
    /// A list view of the standard Axe-Fx II functions: every function, where it lives on the unit's front panel,
    /// and what kind of MIDI command it uses.
    public class FormSettings : Form {
        /// <summary>
        /// Only passed on to FormFunctionDialog when a function is opened.
        /// </summary>
        private readonly IAxeFxHost host;
        private readonly TextBox searchBox = new TextBox();
        private readonly ComboBox categoryBox = new ComboBox();
        private readonly CheckBox midiOnly = new CheckBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label countLabel = new Label();
        private readonly Label preview = new Label();
        private readonly Label previewTitle = new Label();
        /// <summary>
        /// Holds the current filtered result, which Fill replaces each time; the count label
        /// reports its size.
        /// </summary>
        private List<AxeFxFunction> shown = new List<AxeFxFunction>();

        public FormSettings(IAxeFxHost host) {
            this.host = host;
            Ui.DialogDefaults(this, "Settings - Axe-Fx II Functions (front panel and MIDI)", 1000, 700, sizable: true);
            MinimumSize = new Size(820, 520);
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterParent;

            Ui.Label(this, "Search:", 12, 15, Ui.Bold);
            searchBox.Location = new Point(70, 12); searchBox.Size = new Size(330, 21);
            searchBox.TextChanged += (s, e) => Fill();
            searchBox.KeyDown += (s, e) => {
                // Enter in the search box opens the selected row, or the first row if none is
                // selected, so the user can type and press Enter; SuppressKeyPress stops the key
                // from also reaching the text box. Down moves focus into the grid only when there
                // is at least one row.
                if (e.KeyCode == Keys.Return) { OpenSelected(); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Down && grid.Rows.Count > 0) { grid.Focus(); e.SuppressKeyPress = true; }
            };
            Controls.Add(searchBox);
            // Emptying the text fires TextChanged, so Fill runs again with no search text.
            Ui.Button(this, "Clear", 406, 11, 70, (s, e) => { searchBox.Text = ""; searchBox.Focus(); }, 24);

            Ui.Label(this, "Category:", 494, 15, Ui.Bold);
            categoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
            categoryBox.Location = new Point(560, 12); categoryBox.Size = new Size(190, 21);
            // Index 0 is this catch-all entry, and Fill treats index 0 as no category filter, so
            // real categories start at index 1.
            categoryBox.Items.Add("All categories");
            foreach (var c in AxeFxFunctions.Categories) categoryBox.Items.Add(c);
            // The index is set before SelectedIndexChanged is attached, so this does not trigger
            // Fill; the explicit Fill call at the end of the constructor fills the grid instead.
            categoryBox.SelectedIndex = 0;
            categoryBox.SelectedIndexChanged += (s, e) => Fill();
            Controls.Add(categoryBox);

            midiOnly.Text = "Only functions with a MIDI command";
            midiOnly.Location = new Point(764, 14); midiOnly.AutoSize = true;
            midiOnly.CheckedChanged += (s, e) => Fill();
            Controls.Add(midiOnly);

            grid.Location = new Point(12, 44); grid.Size = new Size(976, 470);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.BackgroundColor = Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.Columns.Add("num", "#"); grid.Columns.Add("title", "Function");
            grid.Columns.Add("cat", "Category"); grid.Columns.Add("where", "Front panel"); grid.Columns.Add("midi", "MIDI");
            grid.Columns[0].Width = 40; grid.Columns[1].Width = 360; grid.Columns[2].Width = 150;
            // The front-panel column takes the leftover width, so it is the column that grows when
            // the anchored grid is resized.
            grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; grid.Columns[4].Width = 110;
            grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;
            // RowIndex is -1 for a double-click on the column header, which must not open
            // anything.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenSelected(); };
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { OpenSelected(); e.SuppressKeyPress = true; } };
            grid.SelectionChanged += (s, e) => ShowPreview();
            Controls.Add(grid);

            previewTitle.Location = new Point(12, 522); previewTitle.Size = new Size(840, 20);
            previewTitle.Font = Ui.Heading; previewTitle.ForeColor = Ui.Accent;
            previewTitle.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(previewTitle);
            preview.Location = new Point(12, 546); preview.Size = new Size(840, 110);
            preview.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(preview);

            var openButton = Ui.Button(this, "Open...", 868, 524, 120, (s, e) => OpenSelected(), 24);
            openButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            countLabel.Location = new Point(868, 560); countLabel.Size = new Size(120, 40);
            countLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.Add(countLabel);
            var closeButton = Ui.Button(this, "Close", 868, 664, 120, (s, e) => Close(), 24);
            closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Makes Escape close the form.
            CancelButton = closeButton;

            ButtonStyler.ApplyToTextButtons(this);
            // Runs only after every control exists, because Fill reads the search box, category
            // list and checkbox and writes both labels.
            Fill();
            Shown += (s, e) => searchBox.Focus();
        }

        private void Fill() {
            // With "All categories" at index 0 the category passed is null; any other index passes
            // that item's text.
            string category = categoryBox.SelectedIndex > 0 ? (string)categoryBox.SelectedItem : null;
            shown = AxeFxFunctions.Search(searchBox.Text, category);
            // The MIDI filter is applied after the search, so the rows and the count reflect both
            // filters.
            if (midiOnly.Checked) shown = shown.Where(f => f.HasMidi).ToList();
            grid.SuspendLayout();
            grid.Rows.Clear();
            foreach (var f in shown) {
                int r = grid.Rows.Add(f.Number, f.Title, f.Category, f.Location, MidiLabel(f));
                // The Tag lets Selected map a row back to its function without relying on row
                // order.
                grid.Rows[r].Tag = f;
                // Cells[4] is the MIDI column; only MIDI-capable rows get the colored label.
                if (f.HasMidi) grid.Rows[r].Cells[4].Style.ForeColor = ToolbarIcons.GridPlayColor;
            }
            grid.ResumeLayout();
            // For example, if 12 functions pass the filters out of 240 in total, this shows "12 of
            // 240 functions".
            countLabel.Text = shown.Count + " of " + AxeFxFunctions.All.Count + " functions";
            // Refreshes the preview for whatever row is selected after the rebuild, or clears it
            // when no row is selected.
            ShowPreview();
        }

        private static string MidiLabel(AxeFxFunction f) {
            // Tempo, PresetName and RawSysEx share the "SysEx" label, and Scene, BlockBypass and
            // BlockXY share "SysEx / CC"; any action not listed here falls to "CC".
            switch (f.Action) {
                case FnAction.None: return "-";
                case FnAction.OpenScreen: return "App window";
                case FnAction.Query: return "SysEx (read)";
                case FnAction.Tempo:
                case FnAction.PresetName:
                case FnAction.RawSysEx: return "SysEx";
                case FnAction.Preset: return "Bank + PC";
                case FnAction.ProgramChange: return "PC";
                case FnAction.Scene:
                case FnAction.BlockBypass:
                case FnAction.BlockXY: return "SysEx / CC";
                default: return "CC";
            }
        }

        private AxeFxFunction Selected() {
            if (grid.SelectedRows.Count == 0) return null;
            // The as-cast yields null if a row's Tag is not an AxeFxFunction, and callers treat
            // that the same as no selection.
            return grid.SelectedRows[0].Tag as AxeFxFunction;
        }

        private void ShowPreview() {
            var f = Selected();
            // Both labels are emptied when nothing is selected, for example when the filters leave
            // no rows.
            if (f == null) { previewTitle.Text = ""; preview.Text = ""; return; }
            previewTitle.Text = f.Number + ".  " + f.Title + "     (" + f.Location + ")";
            // The note paragraph is added only when the note is non-empty, and the closing hint
            // mentions MIDI control only when HasMidi is set.
            preview.Text = f.Description + (string.IsNullOrEmpty(f.Note) ? "" : "\n\nNote: " + f.Note) +
                "\n\nDouble-click (or press Enter) for the front-panel steps" + (f.HasMidi ? " and the MIDI control." : ".");
        }

        private void OpenSelected() {
            var f = Selected();
            // Falling back to the first row lets Enter in the search box open the top match before
            // any row has been selected.
            if (f == null && grid.Rows.Count > 0) f = grid.Rows[0].Tag as AxeFxFunction;
            if (f == null) return;
            // The dialog is modal with this form as its owner, and it is disposed once ShowDialog
            // returns.
            using (var d = new FormFunctionDialog(host, f)) d.ShowDialog(this);
        }
    }
}
