/*
 * Shows whether each block is engaged, and its X/Y side, in all 8 scenes of the current preset,
 * and lets a click change one cell live. ReadScenes steps the unit through every scene on a
 * background worker and stores each scene's block list in the shared scenes array. It then returns
 * the unit to the scene it started in. Fill turns the first readable list into grid rows and
 * records each row's block id in rowsBlockIds, so row index and id list must stay in step. A click
 * switches the unit to that scene, sends one bypass or X/Y message and re-reads only that scene's
 * column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// All 8 scenes of the current preset at a glance: one row per block, one column per scene.
    /// Click a cell to engage/bypass that block in that scene (right-click toggles its X/Y side);
    /// changes are sent live and need STORE on the preset afterwards. This is what makes "effect
    /// on / effect off per scene" practical without clicking through seven scenes.
    /// </summary>
    public class FormSceneMatrix : Form
    {
        /// <summary>
        /// Source of the AxeFxLink; the Link property reads host.Link on every use instead of
        /// keeping its own copy.
        /// </summary>
        readonly IAxeFxHost host;
        AxeFxLink Link { get { return host.Link; } }
        readonly DataGridView grid = new DataGridView();
        readonly Label labelPreset = new Label(), labelStatus = new Label();
        readonly Button buttonRead;
        readonly NumericUpDown delayBox;
        /// <summary>
        /// Index 0..7 holds scenes 1..8; a null entry means that scene was not read, or reading it
        /// failed, and its cells show "?".
        /// </summary>
        readonly List<AxeFxBlockState>[] scenes = new List<AxeFxBlockState>[8];
        /// <summary>
        /// Parallel to the grid rows: rowsBlockIds[row] is the block id shown in that row, rebuilt
        /// together with the rows in Fill.
        /// </summary>
        List<int> rowsBlockIds = new List<int>();
        /// <summary>
        /// Preset number at the time of the last completed read; -1 until the first read, which
        /// keeps OnState from warning about a preset change before anything was read.
        /// </summary>
        int readPreset = -1;

        public FormSceneMatrix(IAxeFxHost host)
        {
            this.host = host;
            Ui.DialogDefaults(this, "Scene Matrix - all 8 scenes of the current preset", 980, 620, true);
            MinimumSize = new Size(800, 400);
            ShowInTaskbar = true;

            labelPreset.Location = new Point(12, 10);
            labelPreset.AutoSize = true;
            labelPreset.Font = Ui.Heading;
            labelPreset.ForeColor = Ui.Accent;
            Controls.Add(labelPreset);

            buttonRead = Ui.Button(this, "Read Scenes", 12, 38, 140, delegate { ReadScenes(); });
            Ui.Label(this, "Wait per scene (ms):", 164, 43);
            delayBox = Ui.Number(this, 276, 40, 60, 100, 2000, 300);
            Ui.Label(this, "Click a cell = go to that scene and engage/bypass the block.  Right-click = X/Y.  Then STORE the preset on the unit.", 350, 43);

            grid.Location = new Point(12, 70);
            grid.Size = new Size(956, 470);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToResizeColumns = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.MultiSelect = false;
            grid.BackgroundColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 220, 120);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.RowTemplate.Height = 26;
            grid.Columns.Add("block", "Block");
            grid.Columns[0].Width = 170;
            grid.Columns[0].DefaultCellStyle.Font = Ui.Bold;
            // Column index equals scene number, 1..8, because column 0 holds the block names; the
            // click handler and SetCell both rely on this.
            for (int scene = 1; scene <= 8; scene++)
            {
                grid.Columns.Add("s" + scene, "Scene " + scene);
                grid.Columns[scene].Width = 96;
                grid.Columns[scene].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                grid.Columns[scene].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            grid.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;
            grid.CellMouseClick += Grid_CellMouseClick;
            Controls.Add(grid);

            labelStatus.Location = new Point(12, 548);
            labelStatus.Size = new Size(956, 34);
            labelStatus.ForeColor = Ui.Message;
            labelStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(labelStatus);

            Button help = Ui.Button(this, "How to STORE", 12, 588, 140, delegate {
                MessageBox.Show(this,
                                "Scene changes made here are only kept after you store the preset on the Axe-Fx II:\n\n"
                                + "   1.  Press STORE.\n   2.  Press ENTER.\n   3.  Press ENTER again to confirm (\"STORED!\").\n\n"
                                + "Tip: with I/O > MIDI > SCENE REVERT = ON, unsaved scene edits are lost when the scene changes - set it OFF while editing scenes here.",
                                "Store the Preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            help.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Button close = Ui.Button(this, "Close", 848, 588, 120, delegate { Close(); });
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);

            Link.StateChanged += OnState;
            // Detaching on close stops the link from calling OnState on a form whose controls are
            // gone.
            FormClosed += delegate { Link.StateChanged -= OnState; };
            // Reads automatically on first show when a connection already exists; otherwise the
            // user has to press Read Scenes.
            Shown += delegate { OnState(); if (Link.IsConnected) ReadScenes(); };
        }

        void OnState()
        {
            labelPreset.Text = (Link.CurrentPreset >= 0 ? Link.CurrentPreset + ":  " : "") + Link.CurrentPresetName
                               + (Link.CurrentScene > 0 ? "     (scene " + Link.CurrentScene + ")" : "");
            // Warns only when a read has been done, the preset is known, it differs from the one
            // read and the link is not busy, so the unit's own scene switching during a read
            // produces no warning.
            if (readPreset >= 0 && Link.CurrentPreset >= 0 && Link.CurrentPreset != readPreset && !Link.Busy)
                labelStatus.Text = "The preset changed - press Read Scenes.";
            HighlightScene();
        }

        void HighlightScene()
        {
            for (int scene = 1; scene <= 8; scene++)
                grid.Columns[scene].HeaderCell.Style.BackColor = scene == Link.CurrentScene ? Ui.Amber : Color.Empty;
            // WinForms ignores header BackColor while header visual styles are on, so this is
            // needed for the amber marking to appear.
            grid.EnableHeadersVisualStyles = false;
        }

        /// <summary>Walk the 8 scenes (switching SCNN for each), read the block list in each, then
        /// return to the scene that was in use.</summary>
        void ReadScenes()
        {
            if (!Link.IsConnected) { labelStatus.Text = "Connect first (MIDI In + Out, Connect in the main window)."; return; }
            if (PresetScanner.Running) { labelStatus.Text = "Presets are being read - wait for it to finish."; return; }
            buttonRead.Enabled = false;
            labelStatus.Text = "Reading scenes...";
            // The delay is read on the UI thread before the worker starts, so the worker never
            // touches the NumericUpDown.
            int delay = (int)delayBox.Value;
            string err = null;
            Link.RunBackground(delegate {
                string e;
                int originalScene = Link.GetScene(out e);
                // Clearing first means that, after a failed read, the scenes not reached stay null
                // and show "?" instead of values from an earlier read.
                Array.Clear(scenes, 0, scenes.Length);
                for (int scene = 1; scene <= 8; scene++)
                {
                    Link.SendSysEx(Link.SysEx.BuildScene(scene - 1));
                    // Gives the unit time to load the scene before its block list is requested;
                    // too short a wait can return the previous scene's states.
                    Thread.Sleep(delay);
                    scenes[scene - 1] = Link.GetBlocks(out e);
                    // The first failure stops the loop and its message becomes the final status;
                    // the scenes already read are still shown.
                    if (scenes[scene - 1] == null) { err = e; break; }
                    // A for-loop variable is shared across iterations, so a per-iteration copy
                    // keeps the later BeginInvoke from showing a scene number that has already
                    // changed.
                    int shown = scene;
                    BeginInvoke((Action)(delegate { labelStatus.Text = "Reading scene " + shown + " of 8..."; }));
                }
                // Restores the starting scene only when a positive scene number was reported, and
                // updates CurrentScene so the header marking follows.
                if (originalScene > 0)
                {
                    Link.SendSysEx(Link.SysEx.BuildScene(originalScene - 1));
                    Thread.Sleep(delay);
                    Link.CurrentScene = originalScene;
                }
                readPreset = Link.CurrentPreset;
            }, delegate {
                buttonRead.Enabled = true;
                // Runs after the worker has finished, so the scenes array is complete when the
                // grid is rebuilt from it.
                Fill();
                labelStatus.Text = err ?? "Read all 8 scenes. Click a cell to change it.";
                Link.ScheduleRefresh(100);
            });
        }

        /// <summary>Block names from the first readable scene, sorted by name.</summary>
        void Fill()
        {
            grid.Rows.Clear();
            rowsBlockIds = new List<int>();
            // Row set comes from one scene only; a block missing from that scene gets no row even
            // if other scenes list it.
            List<AxeFxBlockState> any = scenes.FirstOrDefault(delegate(List<AxeFxBlockState> x) { return x != null; });
            if (any == null) return;
            // Only blocks that can be bypassed get a row; a block without Info is kept. Rows are
            // sorted by block name.
            foreach (AxeFxBlockState block in any.Where(delegate(AxeFxBlockState x) { return x.Info == null || x.Info.CanBypass; })
                                                 .OrderBy(delegate(AxeFxBlockState x) { return x.Name; }))
            {
                int row = grid.Rows.Add(block.Name);
                rowsBlockIds.Add(block.Id);
                for (int scene = 0; scene < 8; scene++) SetCell(row, scene);
            }
        }

        void SetCell(int row, int scene0)
        {
            int id = rowsBlockIds[row];
            DataGridViewCell cell = grid.Rows[row].Cells[scene0 + 1];
            // Looks the block up by id in that scene's list; both a scene that was not read and a
            // block absent from it end as "?".
            AxeFxBlockState state = scenes[scene0] != null
                                    ? scenes[scene0].FirstOrDefault(delegate(AxeFxBlockState x) { return x.Id == id; })
                                    : null;
            if (state == null)
            {
                cell.Value = "?";
                cell.Style.BackColor = Color.White;
                return;
            }
            bool xy = state.Info != null && state.Info.XY;
            // X/Y is appended only for blocks whose Info says they have it, e.g. "ON   X" or "off
            // Y".
            cell.Value = (state.Engaged ? "ON" : "off") + (xy ? (state.IsX ? "   X" : "   Y") : "");
            cell.Style.BackColor = state.Engaged ? Color.FromArgb(150, 220, 160) : Color.FromArgb(225, 226, 230);
            cell.Style.ForeColor = state.Engaged ? Color.FromArgb(10, 70, 20) : Color.Gray;
            cell.Style.Font = state.Engaged ? Ui.Bold : Ui.Normal;
        }

        void Grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Ignores the header row, the block-name column and any row without a recorded id.
            if (e.RowIndex < 0 || e.ColumnIndex < 1 || e.RowIndex >= rowsBlockIds.Count) return;
            if (!Link.IsConnected) { labelStatus.Text = "Connect first."; return; }
            if (PresetScanner.Running) { labelStatus.Text = "Presets are being read - wait for it to finish."; return; }
            int scene = e.ColumnIndex;                  // 1..8
            int id = rowsBlockIds[e.RowIndex];
            AxeFxBlockState state = scenes[scene - 1] != null
                                    ? scenes[scene - 1].FirstOrDefault(delegate(AxeFxBlockState x) { return x.Id == id; })
                                    : null;
            // A "?" cell has no known state to flip, so the click does nothing.
            if (state == null) return;
            bool toggleXY = e.Button == MouseButtons.Right;
            if (toggleXY && (state.Info == null || !state.Info.XY)) { labelStatus.Text = state.Name + " has no X/Y."; return; }
            int delay = (int)delayBox.Value;
            string err = null;
            Link.RunBackground(delegate {
                // Sends the scene change and waits only when the unit is not already in that
                // scene; afterwards the unit stays in the clicked scene.
                if (Link.CurrentScene != scene)
                {
                    Link.SendSysEx(Link.SysEx.BuildScene(scene - 1));
                    Thread.Sleep(delay);
                    Link.CurrentScene = scene;
                }
                // Flips from the cached state: an engaged block gets bypass value 1, a bypassed
                // one 0, and X/Y is sent from its current IsX.
                if (toggleXY) err = Link.SendSysEx(Link.SysEx.BuildXY(id, state.IsX, true));
                else err = Link.SendSysEx(Link.SysEx.BuildParameter(id, AxeFxSysEx.BypassParameterId, state.Engaged ? 1 : 0, true));
                // Waits before re-reading, longer after an X/Y switch than after a bypass change.
                Thread.Sleep(toggleXY ? 400 : 150);
                string e2;
                List<AxeFxBlockState> now = Link.GetBlocks(out e2);
                // On a failed re-read the old list is kept, and the send error, if any, is
                // reported before the read error.
                if (now != null) scenes[scene - 1] = now; else err = err ?? e2;
            }, delegate {
                // Only the clicked scene's column is redrawn, because only that scene's list was
                // replaced.
                for (int row = 0; row < grid.Rows.Count && row < rowsBlockIds.Count; row++) SetCell(row, scene - 1);
                HighlightScene();
                labelStatus.Text = err ?? (state.Name + (toggleXY ? " X/Y" : "") + " changed in scene " + scene
                                            + ". STORE the preset on the unit to keep it.");
                Link.ScheduleRefresh(100);
            });
        }
    }
}
