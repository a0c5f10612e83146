using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// A preset library the Axe-Fx II doesn't have: names searchable and
    /// sortable, click a row to put a preset on the unit, and - with
    /// "Resync All" - read every preset's name, amps, cab, drive and blocks
    /// from the unit so the Workbench works from what's actually stored there.
    /// </summary>
    public class FormPresets : Form
    {
        /// <summary>
        /// Goes through host on every use instead of keeping its own copy of the link.
        /// </summary>
        private AxeFxLink Link { get { return host.Link; } }

        private readonly IAxeFxHost host;
        private readonly Label banner = new Label();
        private readonly TextBox searchBox = new TextBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label labelStatus = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly CheckBox typesBox = new CheckBox();
        private readonly CheckBox muteBox = new CheckBox();
        private readonly NumericUpDown fromBox, toBox, delayBox, restoreBox;
        private readonly CheckBox showUnread = new CheckBox();
        private readonly ComboBox setlistBox = new ComboBox();
        private readonly Button buttonAll, buttonSelected, buttonRange, buttonCancel;
        /// <summary>The preset numbers currently shown, in grid row order.</summary>
        private List<int> shown = new List<int>();
        private PresetScanner scanner;
        public const string FactoryNotice =
            "These are the default presets provided in the Axe-Fx II XL / XL+. " +
            "Your Axe is likely different and you likely need to 'Resync All'.";
        /// <summary>
        /// Static, so the factory notice appears at most once per process, across every FormPresets
        /// opened.
        /// </summary>
        private static bool factoryNoticeShown;

        public FormPresets(IAxeFxHost host)
        {
            this.host = host;
            Ui.DialogDefaults(this, "Presets - local preset list", 1100, 720, sizable: true);
            MinimumSize = new Size(940, 520);
            ShowInTaskbar = true;

            banner.Location = new Point(12, 10);
            banner.Size = new Size(1076, 46);
            banner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            banner.BackColor = Color.FromArgb(255, 240, 190);
            banner.ForeColor = Color.FromArgb(100, 64, 0);
            banner.Padding = new Padding(8, 4, 8, 4);
            banner.Font = new Font("Microsoft Sans Serif", 9.0f);
            Controls.Add(banner);

            Ui.Label(this, "Search:", 12, 69, Ui.Bold);
            searchBox.Location = new Point(70, 66);
            searchBox.Size = new Size(320, 21);
            // Every keystroke rebuilds the whole grid from the cache.
            searchBox.TextChanged += (s, e) => Fill();
            searchBox.KeyDown += (s, e) =>
            {
                // Return loads the first selected preset, or the first shown one. SuppressKeyPress
                // keeps the key from also reaching the text box.
                if (e.KeyCode == Keys.Return) { LoadSelected(); e.SuppressKeyPress = true; }
            };
            Controls.Add(searchBox);
            Ui.Button(this, "Clear", 396, 65, 70, (s, e) => { searchBox.Text = ""; searchBox.Focus(); });
            showUnread.Text = "Show presets not read yet";
            showUnread.Location = new Point(480, 68);
            showUnread.AutoSize = true;
            showUnread.CheckedChanged += (s, e) => Fill();
            Controls.Add(showUnread);
            Ui.Label(this, "All words must match - e.g.  plexi pit   or   recto dly2", 680, 69, null, Color.Gray);

            grid.Location = new Point(12, 94);
            grid.Size = new Size(1076, 430);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.BackgroundColor = Color.White;
            grid.Columns.Add("num", "#");
            grid.Columns.Add("bank", "Bank/PC");
            grid.Columns.Add("name", "Preset Name");
            grid.Columns.Add("amp1", "Amp 1");
            grid.Columns.Add("amp2", "Amp 2");
            grid.Columns.Add("cab1", "Cab 1");
            grid.Columns.Add("drv1", "Drive 1");
            grid.Columns.Add("blocks", "Blocks");
            grid.Columns.Add("read", "Last read");
            // A width of 0 leaves that column unsized. The Blocks column (index 7) instead fills
            // the remaining width, set below.
            int[] widths = { 45, 62, 180, 130, 110, 130, 100, 0, 110 };
            for (int i = 0; i < widths.Length; i++) if (widths[i] > 0) grid.Columns[i].Width = widths[i];
            grid.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;
            // RowIndex is -1 for the header row, so double-clicking a header loads nothing.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) LoadSelected(); };
            Controls.Add(grid);

            var gr = Ui.Group(this, "Resync with the Axe-Fx II (reads presets from the unit)", 12, 530, 1076, 86);
            gr.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            buttonAll = Ui.Button(gr, "Resync All", 10, 22, 120, (s, e) => ResyncAll(false), 24);
            buttonSelected = Ui.Button(gr, "Resync Selected", 138, 22, 130, (s, e) => ResyncSelected(), 24);
            buttonRange = Ui.Button(gr, "Resync Range", 276, 22, 120, (s, e) => ResyncRange(), 24);
            Ui.Label(gr, "from", 402, 27);
            // The upper bound comes from Link.PresetCount at construction time.
            fromBox = Ui.Number(gr, 432, 24, 56, 0, Link.PresetCount - 1, 0);
            Ui.Label(gr, "to", 492, 27);
            // Defaults to 127, or to the last preset when the unit has fewer than 128.
            toBox = Ui.Number(gr, 510, 24, 56, 0, Link.PresetCount - 1, Math.Min(127, Link.PresetCount - 1));
            buttonCancel = Ui.Button(gr, "Cancel", 580, 22, 100, (s, e) =>
            {
                // Cancelling only sets a flag. The scanner stops between presets, so the button is
                // disabled to show the request was taken.
                if (scanner != null) scanner.Cancel = true;
                buttonCancel.Enabled = false; labelStatus.Text = "Stopping after this preset...";
            }, 24);
            buttonCancel.Enabled = false;
            progress.Location = new Point(690, 25);
            progress.Size = new Size(376, 18);
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gr.Controls.Add(progress);
            typesBox.Text = "Read amp / cab / drive types";
            typesBox.Checked = true;
            typesBox.Location = new Point(10, 56);
            typesBox.AutoSize = true;
            gr.Controls.Add(typesBox);
            muteBox.Text = "Mute Output 1 while reading, then set OUT 1 VOLUME to";
            muteBox.Checked = true;
            muteBox.Location = new Point(210, 56);
            muteBox.AutoSize = true;
            gr.Controls.Add(muteBox);
            // 0-127 is the MIDI CC value range for the volume sent after reading.
            restoreBox = Ui.Number(gr, 556, 54, 56, 0, 127, 127);
            Ui.Label(gr, "Wait after loading (ms):", 630, 57);
            // The scanner waits this long after each preset change before reading. The range is
            // 150-3000 ms, default 450.
            delayBox = Ui.Number(gr, 762, 54, 64, 150, 3000, 450);
            Ui.NormalFonts(gr);

            labelStatus.Location = new Point(12, 622);
            labelStatus.Size = new Size(1076, 20);
            labelStatus.ForeColor = Ui.Message;
            labelStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(labelStatus);

            var load = Ui.Button(this, "Load Selected", 12, 652, 130, (s, e) => LoadSelected());
            load.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            var addLabel = Ui.Label(this, "Add selected to setlist:", 160, 657);
            addLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            setlistBox.DropDownStyle = ComboBoxStyle.DropDownList;
            setlistBox.Location = new Point(290, 653);
            setlistBox.Size = new Size(220, 21);
            setlistBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(setlistBox);
            var add = Ui.Button(this, "Add as Songs", 518, 652, 130, (s, e) => AddToSetlist());
            add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            var close = Ui.Button(this, "Close", 968, 652, 120, (s, e) => Close());
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);

            // Refreshes setlists and the grid whenever the window gets focus. This is skipped
            // while a scan runs, so the progress text in labelStatus is not replaced.
            Activated += (s, e) => { FillSetlists(); if (scanner == null) Fill(); };
            FormClosing += (s, e) =>
            {
                // Closing is refused while a scan runs, because the scan's completion step still
                // fills this form's grid and status line.
                if (scanner != null) { e.Cancel = true; labelStatus.Text = "Presets are being read - press Cancel first."; }
            };
            FillSetlists();
            Fill();
            Shown += (s, e) =>
            {
                // A factory preset list (not read from this unit) - say so once.
                if (host.Cache.IsFactory && !factoryNoticeShown)
                {
                    // Set before the dialog is shown, so a second Shown event cannot show it
                    // again.
                    factoryNoticeShown = true;
                    MessageBox.Show(this, FactoryNotice, "Presets",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
        }

        /// <summary>Say what the list is: a local snapshot, possibly out of sync.</summary>
        private void UpdateBanner()
        {
            PresetCache c = host.Cache;
            if (c.IsFactory)
            {
                banner.Text = FactoryNotice + "  " +
                    "Presets the Workbench loads are updated automatically; Resync All replaces the whole list.";
                banner.BackColor = Color.FromArgb(255, 222, 200);
                return;
            }
            banner.BackColor = Color.FromArgb(255, 240, 190);
            if (c.Presets.Count == 0)
                banner.Text = "The local preset list is empty. Press Resync All to read your presets (about " +
                    "15-25 minutes). The list is stored on this computer, separate from Axe-Edit.";
            else
            {
                // Max throws on an empty sequence; the Count == 0 branch above keeps it from
                // running empty. A Scanned of DateTime.MinValue means never read from the unit, so
                // "last read" appears only if at least one preset was read.
                DateTime last = c.Presets.Max(p => p.Scanned);
                banner.Text = "LOCAL preset list - " + c.Presets.Count + " of " + Link.PresetCount + " presets" +
                    (last > DateTime.MinValue ? ", last read " + last.ToString("d MMM yyyy, HH:mm") : "") +
                    ". It is stored on this computer, separately from Axe-Edit, and may be out of sync with the " +
                    "Axe-Fx II if presets were changed in Axe-Edit or on the front panel. Resync as needed " +
                    "(presets the Workbench loads are updated automatically).";
            }
        }

        private void FillSetlists()
        {
            // Keeps the user's chosen index across refreshes. Otherwise it falls back to the
            // active setlist, clamped: with 3 setlists and ActiveSetlist 5, index 2.
            int sel = setlistBox.SelectedIndex;
            setlistBox.Items.Clear();
            foreach (Setlist sl in host.Setlists.Setlists) setlistBox.Items.Add(sl.Name);
            if (setlistBox.Items.Count > 0)
                setlistBox.SelectedIndex = sel >= 0 && sel < setlistBox.Items.Count ? sel
                    : Math.Max(0, Math.Min(host.Setlists.ActiveSetlist, setlistBox.Items.Count - 1));
        }

        // ---------- rebuild the grid ----------

        private void Fill()
        {
            UpdateBanner();
            // The search words are lowercased, but Contains below is case-sensitive. SearchText
            // must therefore return lowercase text for the search to ignore case.
            string[] words = searchBox.Text.ToLowerInvariant().Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Starts a new list instead of clearing the old one, so it is rebuilt in step with the
            // grid rows added below.
            shown = new List<int>();
            grid.SuspendLayout();
            grid.Rows.Clear();
            for (int n = 0; n < Link.PresetCount; n++)
            {
                CachedPreset p = host.Cache.Find(n);
                // Unread presets appear only with the checkbox on. Their search text is e.g. "12
                // (not read)", so they match by number or by "not"/"read".
                if (p == null && !showUnread.Checked) continue;
                string text = p != null ? p.SearchText() : n + " (not read)";
                // All() on no words is true, so an empty search shows every row.
                if (!words.All(w => text.Contains(w))) continue;
                int row = p != null
                    ? grid.Rows.Add(n, AxeFxData.BankLetter(n) + " " + AxeFxData.ProgramOf(n),
                        p.Name, p.Amp1, p.Amp2, p.Cab1, p.Drive1, p.Blocks,
                        p.Scanned > DateTime.MinValue ? p.Scanned.ToString("yyyy-MM-dd HH:mm") : "factory default")
                    : grid.Rows.Add(n, AxeFxData.BankLetter(n) + " " + AxeFxData.ProgramOf(n), "(not read)", "", "", "", "", "", "");
                if (p == null) grid.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
                shown.Add(n);
            }
            grid.ResumeLayout();
            if (scanner == null) labelStatus.Text = host.Cache.Presets.Count == 0
                ? "Nothing read yet - press Resync All." 
                : shown.Count + " preset" + (shown.Count == 1 ? "" : "s") + " shown. Double-click to load one on the Axe-Fx II.";
        }

        /// <summary>The preset numbers of the selected rows, in ascending order.</summary>
        private List<int> Selected()
        {
            var list = new List<int>();
            foreach (DataGridViewRow row in grid.SelectedRows)
                if (row.Index >= 0 && row.Index < shown.Count) list.Add(shown[row.Index]);
            // Sorted, so loading takes the lowest-numbered preset and songs are added in preset
            // order.
            list.Sort();
            return list;
        }

        private void LoadSelected()
        {
            List<int> sel = Selected();
            // Nothing selected falls back to the first shown row. An empty grid gives -1 and does
            // nothing.
            int n = sel.Count > 0 ? sel[0] : shown.Count > 0 ? shown[0] : -1;
            if (n < 0) return;
            string error = Link.SelectPreset(n);
            // The change is verified only when SelectPreset reported no error.
            if (error == null) Link.VerifyPresetChange(n);
            CachedPreset p = host.Cache.Find(n);
            labelStatus.Text = error ?? ("Loaded " + n + (p != null ? ": " + p.Name : "") + ".");
        }

        // ---------- setlists ----------

        private void AddToSetlist()
        {
            var presets = Selected();
            if (presets.Count == 0) { labelStatus.Text = "Select one or more presets first."; return; }
            if (host.Setlists.Setlists.Count == 0 || setlistBox.SelectedIndex < 0)
            {
                labelStatus.Text = "Create and name a setlist first (Setlists > New Setlist).";
                return;
            }
            Setlist sl = host.Setlists.Setlists[setlistBox.SelectedIndex];
            foreach (int n in presets)
            {
                CachedPreset p = host.Cache.Find(n);
                // Appends without checking for duplicates. Adding the same preset twice creates
                // two songs.
                sl.Songs.Add(new Song
                {
                    Name = p != null && p.Name.Length > 0 ? p.Name : "Preset " + n,
                    Preset = n,
                    Sections = new List<SongSection> { new SongSection { Name = "Main", Scene = 1 } }
                });
            }
            // The songs are already in the setlist in memory, even when saving returns an error.
            string error = host.SaveSetlists();
            labelStatus.Text = error ?? ("Added " + presets.Count + " song" + (presets.Count == 1 ? "" : "s") +
                " to \"" + sl.Name + "\".");
        }

        // ---------- resync ----------

        /// <param name="confirmed">Skip the "this takes 15-25 minutes" dialog (used
        /// when the intro window has already asked).</param>
        public void ResyncAll(bool confirmed = false)
        {
            if (!Ready()) return;
            if (!confirmed)
            {
                using (var intro = new FormPresetsIntro(Link.PresetCount,
                    AxeFxSysEx.ModelName(Link.SysEx.Model), host.Cache.Presets.Count == 0))
                {
                    if (intro.ShowDialog(this) != DialogResult.OK) return;
                }
            }
            Run(Enumerable.Range(0, Link.PresetCount).ToList());
        }

        private void ResyncSelected()
        {
            if (!Ready()) return;
            List<int> sel = Selected();
            if (sel.Count == 0) { labelStatus.Text = "Select the presets to re-read first (Ctrl / Shift + click for several)."; return; }
            // Up to 20 presets run without asking. The estimate is 1500 ms per preset in whole
            // minutes, never below 1: 100 presets is 150000 / 60000 = 2 min.
            if (sel.Count <= 20
                || MessageBox.Show(this, "Re-read " + sel.Count + " presets (about " + Math.Max(1, sel.Count * 1500 / 60000) + " min)?\n\nEach one is loaded on the Axe-Fx II - STORE unsaved changes first.",
                    "Resync Selected", MessageBoxButtons.OKCancel) == DialogResult.OK)
                Run(sel);
        }

        private void ResyncRange()
        {
            if (!Ready()) return;
            // Accepts the ends in either order: from 50, to 10 reads 10-50, 41 presets.
            int from = (int)Math.Min(fromBox.Value, toBox.Value), to = (int)Math.Max(fromBox.Value, toBox.Value);
            if (MessageBox.Show(this, "Re-read presets " + from + "-" + to + " (" + (to - from + 1) + " presets, about " +
                    Math.Max(1, (to - from + 1) * 1500 / 60000) + " min)?\n\nEach one is loaded on the Axe-Fx II - STORE unsaved changes first.",
                "Resync Range", MessageBoxButtons.OKCancel) == DialogResult.OK)
                Run(Enumerable.Range(from, to - from + 1).ToList());
        }

        private bool Ready()
        {
            if (!Link.IsConnected) { labelStatus.Text = "Connect first (MIDI In + Out, Connect in the main window)."; return false; }
            // This is only an early message. Run's TryStart is what actually claims the scanner.
            if (PresetScanner.Running) { labelStatus.Text = "Presets are already being read."; return false; }
            return true;
        }

        /// <summary>
        /// Read the given presets in the background, showing progress and the
        /// time left; when done the host applies the result and the list is
        /// rebuilt.
        /// </summary>
        private void Run(List<int> presets)
        {
            if (!PresetScanner.TryStart()) { labelStatus.Text = "Presets are already being read."; return; }
            scanner = new PresetScanner(Link) { DelayMs = (int)delayBox.Value, ReadTypes = typesBox.Checked,
                MuteOutput = muteBox.Checked, RestoreVolume = (int)restoreBox.Value };
            // A local copy for the callbacks, so they keep this scanner after the field is set to
            // null.
            var sc = scanner;
            SetScanning(true, presets.Count);
            DateTime started = DateTime.Now;
            Link.RunBackground(() => sc.Run(presets,
                (done, total, n, name) =>
                {
                    // Runs on the scan thread. Time left = elapsed / done × remaining: 100 presets
                    // with 10 done in 20 s gives 2 s × 90 = 3 min. Max(1, done) avoids dividing by
                    // zero.
                    TimeSpan left = TimeSpan.FromTicks((DateTime.Now - started).Ticks / Math.Max(1, done) * (total - done));
                    // BeginInvoke moves the control updates onto the form's thread.
                    BeginInvoke((Action)(() =>
                    {
                        // Clamped because ProgressBar throws when Value exceeds Maximum.
                        progress.Value = Math.Min(progress.Maximum, done);
                        labelStatus.Text = "Reading " + done + " of " + total + "  -  " + n + ": " + name +
                            "     about " + PresetScanner.FormatMinutes(left) + " left";
                    }));
                }),
            () =>
            {
                // scanner stays set until FinishScan returns, so Activated does not rebuild the
                // grid and closing stays blocked meanwhile.
                string result = host.FinishScan(sc, this);
                scanner = null;
                SetScanning(false, 0);
                Fill();
                labelStatus.Text = result;
                Link.ScheduleRefresh(300);
            });
        }

        private void SetScanning(bool on, int total)
        {
            host.SetBusy(on);
            buttonAll.Enabled = buttonSelected.Enabled = buttonRange.Enabled = !on;
            buttonCancel.Enabled = on;
            // Maximum is kept at least 1, also when resetting after a scan with a total of 0.
            progress.Maximum = Math.Max(1, total);
            progress.Value = 0;
        }
    }
}
