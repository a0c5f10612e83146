/*
 * Edits one song: its name, library preset, optional tempo, stage banner, notes and an ordered
 * list of sections, each naming a scene and optionally its own preset. The constructor fills the
 * controls from a copy of the given song, or from a new one when none is given. Nothing is written
 * back until OK: Accept validates the grid, builds a new Song and exposes it as Result. The
 * sections grid keeps its three columns as display text, which SceneOf and PresetOf parse back to
 * numbers. The Try buttons send the choices straight to the unit through host.Link.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Create / edit a song: the preset (library nr), optional tempo, and its sections - each one a
    /// scene, with an optional override that switches to another preset first.
    /// </summary>
    public class FormSongEditor : Form
    {
        readonly IAxeFxHost host;
        /// <summary>
        /// Stays null unless Accept completes, so a caller can tell cancel from OK by this value as
        /// well as by DialogResult.
        /// </summary>
        public Song Result { get; private set; }

        readonly TextBox nameBox = new TextBox();
        readonly NumericUpDown presetBox;
        readonly CheckBox tempoCheck = new CheckBox();
        readonly NumericUpDown tempoBox;
        readonly Label presetName = new Label();
        readonly TextBox notesBox = new TextBox();
        readonly TextBox bannerBox = new TextBox();
        readonly DataGridView sections = new DataGridView();
        readonly Label labelStatus = new Label();

        public FormSongEditor(IAxeFxHost host, Song song)
        {
            this.host = host;
            // The given song is only read from here; a null song gives a new Song's defaults and
            // the "New Song" title.
            Song work = (song ?? new Song()).Clone();
            Ui.DialogDefaults(this, song == null ? "New Song" : "Edit Song", 620, 560, false);

            Ui.Label(this, "Song name:", 12, 15, Ui.Bold);
            nameBox.Location = new Point(110, 12);
            nameBox.Size = new Size(380, 21);
            nameBox.Text = work.Name;
            Controls.Add(nameBox);

            Ui.Label(this, "Preset:", 12, 47, Ui.Bold);
            // Limited to 0 through PresetCount - 1, the same range Accept's error message states
            // for section presets.
            presetBox = Ui.Number(this, 110, 44, 70, 0, host.Link.PresetCount - 1, work.Preset);
            presetName.Location = new Point(190, 47);
            presetName.Size = new Size(300, 18);
            Controls.Add(presetName);
            presetBox.ValueChanged += delegate { ShowPresetName(); };
            Ui.Button(this, "Use Current Preset + Scene", 400, 76, 208, delegate { UseCurrent(); });
            Ui.Button(this, "Try It", 500, 43, 108, delegate {
                string err = host.Link.SelectPreset((int)presetBox.Value);
                labelStatus.Text = err ?? ("Preset " + presetBox.Value + " loaded.");
            });

            tempoCheck.Text = "Set the tempo to";
            tempoCheck.Location = new Point(12, 80);
            tempoCheck.AutoSize = true;
            // A tempo of 0 means "don't set a tempo"; Accept writes 0 back when the box is
            // unchecked.
            tempoCheck.Checked = work.Tempo > 0;
            Controls.Add(tempoCheck);
            // Shows 120 BPM as a starting value when the song has no tempo, without enabling it.
            tempoBox = Ui.Number(this, 130, 78, 60, 30, 250, work.Tempo > 0 ? work.Tempo : 120);
            Ui.Label(this, "BPM", 196, 81);

            // A big warning that shows when the song is loaded - drop tunings, capo, 12-string...
            Ui.Label(this, "Stage banner:", 232, 81);
            bannerBox.Location = new Point(312, 78);
            bannerBox.Size = new Size(82, 21);
            bannerBox.MaxLength = 24;
            bannerBox.Text = work.Banner ?? "";
            Controls.Add(bannerBox);
            new ToolTip().SetToolTip(bannerBox, "A warning shown big on the Stage Monitor when the song loads - e.g. DROP D, CAPO 2, 12-STRING. Leave blank for none.");

            // Sections.
            Ui.Label(this, "Sections - each loads a scene (and, optionally, its own preset). The first section loads with the song:", 12, 114, Ui.Bold);
            sections.Location = new Point(12, 134);
            sections.Size = new Size(470, 220);
            sections.AllowUserToAddRows = false;
            sections.AllowUserToResizeRows = false;
            sections.RowHeadersVisible = false;
            sections.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            sections.MultiSelect = false;
            sections.BackgroundColor = Color.White;
            sections.EditMode = DataGridViewEditMode.EditOnEnter;
            sections.Columns.Add("name", "Section");
            DataGridViewComboBoxColumn sceneCombo = new DataGridViewComboBoxColumn();
            sceneCombo.Name = "scene";
            sceneCombo.HeaderText = "Scene";
            sceneCombo.FlatStyle = FlatStyle.Flat;
            for (int scene = 1; scene <= 8; scene++) sceneCombo.Items.Add("Scene " + scene);
            sections.Columns.Add(sceneCombo);
            sections.Columns.Add("preset", "Own preset (blank = song's)");
            sections.Columns[0].Width = 200;
            sections.Columns[1].Width = 100;
            sections.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Hides the grid's error dialog, for example when a scene cell's value is not one of
            // the combo items.
            sections.DataError += delegate(object o, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            Controls.Add(sections);
            foreach (SongSection section in work.Sections)
                sections.Rows.Add(section.Name, "Scene " + Math.Max(1, Math.Min(8, section.Scene)),
                                  section.Preset >= 0 ? section.Preset.ToString() : "");
            // A song always starts with at least one section, the first one loaded with the song.
            if (sections.Rows.Count == 0) sections.Rows.Add("Main", "Scene 1", "");

            Ui.Button(this, "Add Section", 492, 134, 116, delegate {
                string[] names = { "Intro", "Verse", "Chorus", "Bridge", "Solo", "Outro" };
                int count = sections.Rows.Count;
                // Name and scene follow the row count: with 2 rows the new one is "Chorus" on
                // scene 3; with 6 rows it is "Section 7" on scene 7; from 8 rows on, the scene
                // stays at 8.
                sections.Rows.Add(count < names.Length ? names[count] : "Section " + (count + 1),
                                  "Scene " + Math.Min(8, count + 1), "");
            });
            Ui.Button(this, "Remove", 492, 164, 116, delegate {
                // Never removes the last remaining row.
                if (sections.SelectedRows.Count > 0 && sections.Rows.Count > 1)
                    sections.Rows.RemoveAt(sections.SelectedRows[0].Index);
            });
            Ui.Button(this, "Move Up", 492, 194, 116, delegate { MoveSection(-1); });
            Ui.Button(this, "Move Down", 492, 224, 116, delegate { MoveSection(1); });
            Ui.Button(this, "Try Scene", 492, 264, 116, delegate {
                if (sections.SelectedRows.Count == 0) return;
                DataGridViewRow row = sections.SelectedRows[0];
                int scene = SceneOf(row);
                int preset = PresetOf(row);
                string err = null;
                // Changes preset only for a section with a valid own preset that is not already
                // loaded, then pauses 120 ms before selecting the scene.
                if (preset >= 0 && preset != host.Link.CurrentPreset)
                {
                    err = host.Link.SelectPreset(preset);
                    Thread.Sleep(120);
                }
                // The scene is sent only if the preset change, when one was needed, reported no
                // error.
                if (err == null) err = host.Link.SelectScene(scene);
                labelStatus.Text = err ?? (preset >= 0 ? "Preset " + preset + ", scene " + scene + " selected." : "Scene " + scene + " selected.");
            });

            Ui.Label(this, "Notes (shown while performing - key, capo, lyrics cue...):", 12, 364, Ui.Bold);
            notesBox.Location = new Point(12, 384);
            notesBox.Size = new Size(596, 90);
            notesBox.Multiline = true;
            notesBox.ScrollBars = ScrollBars.Vertical;
            notesBox.Text = work.Notes ?? "";
            Controls.Add(notesBox);

            labelStatus.Location = new Point(12, 482);
            labelStatus.Size = new Size(596, 34);
            labelStatus.ForeColor = Ui.Message;
            Controls.Add(labelStatus);

            Button okButton = Ui.Button(this, "OK", 360, 524, 120, delegate { Accept(); });
            Button cancel = Ui.Button(this, "Cancel", 488, 524, 120, delegate { DialogResult = DialogResult.Cancel; Close(); });
            AcceptButton = null;
            CancelButton = cancel;
            ButtonStyler.ApplyToTextButtons(this);
            ShowPresetName();
        }

        static int SceneOf(DataGridViewRow row)
        {
            // Parses the combo text back: "Scene 5" gives 5; an empty cell counts as "Scene 1",
            // and unreadable text also gives 1.
            string text = Convert.ToString(row.Cells[1].Value ?? "Scene 1");
            int scene;
            return int.TryParse(text.Replace("Scene", "").Trim(), out scene) ? Math.Max(1, Math.Min(8, scene)) : 1;
        }

        int PresetOf(DataGridViewRow row)
        {
            string text = Convert.ToString(row.Cells[2].Value ?? "").Trim();
            int preset;
            // Returns -1 for blank, non-numeric or out-of-range text, e.g. "-3"; -1 is how a
            // section says "use the song's preset".
            return int.TryParse(text, out preset) && preset >= 0 && preset < host.Link.PresetCount ? preset : -1;
        }

        void MoveSection(int delta)
        {
            if (sections.SelectedRows.Count == 0) return;
            int from = sections.SelectedRows[0].Index;
            int to = from + delta;
            if (to < 0 || to >= sections.Rows.Count) return;
            // Swaps the three cell values between the two rows instead of moving row objects, then
            // moves the selection so repeated clicks keep moving the same section.
            for (int column = 0; column < 3; column++)
            {
                object value = sections.Rows[from].Cells[column].Value;
                sections.Rows[from].Cells[column].Value = sections.Rows[to].Cells[column].Value;
                sections.Rows[to].Cells[column].Value = value;
            }
            sections.ClearSelection();
            sections.Rows[to].Selected = true;
        }

        void ShowPresetName()
        {
            int preset = (int)presetBox.Value;
            CachedPreset found = host.Cache.Find(preset);
            // Name comes from the preset cache first, then from the live link if it is the current
            // preset; otherwise only bank and PC are shown.
            string name = found != null ? found.Name : preset == host.Link.CurrentPreset ? host.Link.CurrentPresetName : "";
            presetName.Text = "Bank " + AxeFxData.BankLetter(preset) + " / PC " + AxeFxData.ProgramOf(preset)
                              + (string.IsNullOrEmpty(name) ? "" : "   \"" + name + "\"");
        }

        void UseCurrent()
        {
            AxeFxLink link = host.Link;
            if (link.CurrentPreset < 0) { labelStatus.Text = "The current preset isn't known - connect (or load a preset) first."; return; }
            presetBox.Value = link.CurrentPreset;
            // Replaces the song name only when it is blank or still the default "New Song".
            if (nameBox.Text.Trim().Length == 0 || nameBox.Text == "New Song") nameBox.Text = link.CurrentPresetName;
            if (link.CurrentScene > 0 && sections.Rows.Count > 0)
            {
                // Puts the current scene on the selected section, or on the first section when
                // none is selected.
                DataGridViewRow row = sections.SelectedRows.Count > 0 ? sections.SelectedRows[0] : sections.Rows[0];
                row.Cells[1].Value = "Scene " + link.CurrentScene;
            }
            labelStatus.Text = "Preset " + link.CurrentPreset + (link.CurrentScene > 0 ? ", scene " + link.CurrentScene : "") + " filled in.";
        }

        void Accept()
        {
            // Commits an edit still in progress; with EditOnEnter, a cell being typed in would
            // otherwise not be read below.
            sections.EndEdit();
            Song song = new Song();
            song.Name = nameBox.Text.Trim().Length > 0 ? nameBox.Text.Trim() : "Song";
            song.Preset = (int)presetBox.Value;
            song.Tempo = tempoCheck.Checked ? (int)tempoBox.Value : 0;
            song.Notes = notesBox.Text;
            song.Banner = bannerBox.Text.Trim();
            foreach (DataGridViewRow row in sections.Rows)
            {
                string name = Convert.ToString(row.Cells[0].Value ?? "").Trim();
                string presetText = Convert.ToString(row.Cells[2].Value ?? "").Trim();
                // Blank preset text is allowed, but non-blank text that PresetOf rejects stops the
                // save and keeps the dialog open with a message.
                if (presetText.Length > 0 && PresetOf(row) < 0)
                {
                    labelStatus.Text = "Section \"" + name + "\": the preset must be 0-" + (host.Link.PresetCount - 1) + " (or blank for the song's preset).";
                    return;
                }
                SongSection section = new SongSection();
                section.Name = name.Length > 0 ? name : "Section";
                section.Scene = SceneOf(row);
                section.Preset = PresetOf(row);
                song.Sections.Add(section);
            }
            // Fallback so the saved song always has a section.
            if (song.Sections.Count == 0) song.Sections.Add(new SongSection { Name = "Main", Scene = 1 });
            Result = song;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
